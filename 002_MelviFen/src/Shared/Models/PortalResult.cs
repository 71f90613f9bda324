namespace MelviFen.Shared.Models;

/// <summary>
/// The answer the portal receives for a command it sent to the node.
/// </summary>
public class PortalResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    public static PortalResult Ok() => new() { Success = true };
    public static PortalResult Fail(string message) => new() { Success = false, Error = message };
}

public class PortalResult<T>
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public T? Value { get; set; }

    public static PortalResult<T> Ok(T value) => new() { Success = true, Value = value };
    public static PortalResult<T> Fail(string message) => new() { Success = false, Error = message };
}
