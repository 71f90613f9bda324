/*
 * Data shapes for portal replies: PortalResponse<T> carries a call's id, a success flag, optional
 * error text and parameters, and a typed payload, while NodeVersionDto describes one node version
 * record.
 */
using System.Text.Json.Serialization;
using MelviFen.Shared.Models;

namespace MelviFen.Frontend.Models;

public class PortalResponse<T>
{
    public Guid Id { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<object>? Params { get; set; }
    public T? SuccessObject { get; set; }
}

public class NodeVersionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string VersionTag { get; set; } = "";
    public bool Available { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string RepoTag { get; set; } = "";
}
