/*
 * Plain data classes describing the host's GPU, OS, Docker and privilege state. The GetGpuInfo hub
 * command sends them as JSON. The engine install reads DockerHasNvidiaRuntime to decide whether to
 * request GPU access for the container.
 */
namespace MelviFen.Shared.Models;

public class GpuInfo
{
    public bool IsLinux { get; set; }
    public bool IsWindows { get; set; }
    public bool IsRunningInVM { get; set; }
    public bool HasNvidiaGpu { get; set; }
    public string GpuModel { get; set; } = "";
    public string GpuVendor { get; set; } = "";
    public List<string> AllGpus { get; set; } = [];
    public string? DriverVersion { get; set; }
    public string? CudaVersion { get; set; }
    public bool DockerInstalled { get; set; }
    public bool DockerHasNvidiaRuntime { get; set; }
    public bool IsRunningAsRoot { get; set; }
    public bool IsRunningAsAdministrator { get; set; }
    public WindowsVersionInfo? WindowsVersionInfo { get; set; }
}

public class WindowsVersionInfo
{
    public int BuildNumber { get; set; }
    public bool IsWindows10 { get; set; }
    public bool IsWindows11 { get; set; }
    public bool SupportsWSL { get; set; }
    public string VersionName { get; set; } = "";
}
