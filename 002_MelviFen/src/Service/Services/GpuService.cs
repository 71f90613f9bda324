/*
 * Builds a GpuInfo snapshot of the host's graphics hardware, Docker GPU readiness and process
 * privileges by probing the operating system. GetGpuInfo is the entry point for the snapshot. It
 * seeds defaults, then takes a Linux path that reads sysfs and runs nvidia-smi, or a Windows path
 * that queries WMI. After that it asks the docker command line whether Docker is installed and has
 * an NVIDIA runtime, and finally fills the privilege and Windows build fields. Each probe catches
 * its own exceptions and reports false, null or placeholder text, so a missing tool or file blanks
 * one field instead of failing the whole call. DockerGpuSanityCheck is a separate public probe
 * that pulls and runs a CUDA container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelviFen.Shared.Models;

namespace MelviFen.Service.Services;

/// <summary>
/// Holds no instance state, so every call re-probes the system and starts fresh child processes,
/// and nothing is cached between calls.
/// </summary>
public class GpuService
{
    /// <summary>
    /// Returns the effective user id from the C library. It is only reached after IsRunningAsRoot
    /// has confirmed Linux. If the library cannot be loaded, the call throws and that method falls
    /// back to comparing the user name.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    /// <summary>
    /// Fields are filled in a fixed order: platform flags and defaults, vendor detection, Docker,
    /// privileges, then Windows version. Fields a branch never touches keep the defaults set here.
    /// For example, a Linux host that is not a VM and has no NVIDIA device reports "Not detected"
    /// and "Unknown", and AllGpus stays empty on Linux because only the Windows path fills it.
    /// </summary>
    public GpuInfo GetGpuInfo()
    {
        var info = new GpuInfo
        {
            IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux),
            IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            HasNvidiaGpu = false,
            GpuModel = "Not detected",
            GpuVendor = "Unknown",
            AllGpus = []
        };

        // Detect GPU based on OS
        if (info.IsLinux)
        {
            DetectLinuxGpu(info);
        }
        else if (info.IsWindows)
        {
            DetectWindowsGpu(info);
        }
        else
        {
            info.GpuModel = "GPU detection only available on Linux and Windows";
        }

        // Check Docker after GPU detection
        info.DockerInstalled = IsDockerInstalled();
        // The runtime probe runs only when `docker version` exited with code 0; otherwise
        // DockerHasNvidiaRuntime keeps whatever default GpuInfo gives it.
        if (info.DockerInstalled)
        {
            info.DockerHasNvidiaRuntime = DockerHasNvidiaRuntime();
        }

        // Set permission flags
        info.IsRunningAsRoot = IsRunningAsRoot();
        // Each check tests the platform itself, so on Linux the administrator flag is always
        // false, and on Windows the root flag is always false.
        info.IsRunningAsAdministrator = IsRunningAsAdministrator();

        // Get Windows version info if on Windows
        if (info.IsWindows && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Runs last and only on Windows; elsewhere WindowsVersionInfo keeps the model's
            // default.
            info.WindowsVersionInfo = GetWindowsVersionInfo();
        }

        return info;
    }

    /// <summary>
    /// VM detection runs first and regardless of the GPU outcome. It only changes the output when
    /// no NVIDIA device is found, in which case vendor becomes "VM" and the model text explains
    /// missing passthrough. A non-VM host without NVIDIA keeps the defaults set in GetGpuInfo.
    /// </summary>
    private void DetectLinuxGpu(GpuInfo info)
    {
        // Check if running in a VM
        info.IsRunningInVM = IsRunningInVirtualMachine();

        // Check for NVIDIA GPU via sysfs
        info.HasNvidiaGpu = HasNvidiaGpuLinux();

        // Fallback: if sysfs detection fails, try nvidia-smi
        if (!info.HasNvidiaGpu)
        {
            // nvidia-smi counts as proof only when it exits with 0 and prints "NVIDIA". This
            // covers hosts where the sysfs tree is absent, unreadable, or lists no matching
            // device.
            info.HasNvidiaGpu = TryDetectGpuViaNvidiaSmiLinux();
        }

        if (info.HasNvidiaGpu)
        {
            info.GpuVendor = "NVIDIA";
            // Model, driver and CUDA are probed independently, so any of the last two may be null
            // while the others are set. The model is never null because GetNvidiaGpuModelLinux
            // falls back to a fixed label.
            info.GpuModel = GetNvidiaGpuModelLinux();
            info.DriverVersion = GetNvidiaDriverVersionLinux();
            info.CudaVersion = GetCudaVersionLinux();
        }
        else
        {
            if (info.IsRunningInVM)
            {
                info.GpuVendor = "VM";
                info.GpuModel = "GPU passthrough not set up for this VM";
            }
        }
    }

    /// <summary>
    /// Vendor priority is NVIDIA, then AMD or Radeon, then Intel, then the first name listed. For
    /// example, WMI names ["Intel(R) UHD Graphics 630", "NVIDIA GeForce RTX 3060"] give vendor
    /// NVIDIA and model "NVIDIA GeForce RTX 3060", while AllGpus keeps both. An empty WMI result
    /// leaves all defaults. Any exception replaces only the model text, so vendor stays "Unknown"
    /// unless it was set before the throw.
    /// </summary>
    private void DetectWindowsGpu(GpuInfo info)
    {
        // Only execute Windows-specific code if running on Windows
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            // Use WMI to detect all GPUs
            var gpus = GetWindowsGpusViaWmi();
            if (gpus.Any())
            {
                info.AllGpus = gpus;
                // This joined list is only provisional. Every branch below overwrites GpuModel
                // with the single matched or first name.
                info.GpuModel = string.Join(", ", gpus);

                // Vendor detection
                var nvidiaGpu = gpus.FirstOrDefault(g => g.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
                if (nvidiaGpu != null)
                {
                    info.HasNvidiaGpu = true;
                    info.GpuVendor = "NVIDIA";
                    info.GpuModel = nvidiaGpu;
                    info.DriverVersion = GetWindowsDriverVersion();
                    info.CudaVersion = TryGetCudaVersionViaNvidiaSmi();
                }
                else
                {
                    // Both lookups run up front. AMD wins when both an AMD or Radeon name and an
                    // Intel name are present, because it is tested first.
                    var amdGpu = gpus.FirstOrDefault(g => g.Contains("AMD", StringComparison.OrdinalIgnoreCase) || g.Contains("Radeon", StringComparison.OrdinalIgnoreCase));
                    var intelGpu = gpus.FirstOrDefault(g => g.Contains("Intel", StringComparison.OrdinalIgnoreCase));
                    if (amdGpu != null)
                    {
                        info.GpuVendor = "AMD";
                        info.GpuModel = amdGpu;
                    }
                    else if (intelGpu != null)
                    {
                        info.GpuVendor = "Intel";
                        info.GpuModel = intelGpu;
                    }
                    else
                    {
                        info.GpuVendor = "Other";
                        info.GpuModel = gpus.First();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            info.GpuModel = $"Detection failed: {ex.Message}";
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private List<string> GetWindowsGpusViaWmi()
    {
        var gpus = new List<string>();
        // Reads the Name of each Win32_VideoController instance. Null or blank names are dropped,
        // so the list can be shorter than the number of adapters. The searcher is disposed when
        // the method returns.
        using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
        foreach (var obj in searcher.Get())
        {
            var name = obj["Name"]?.ToString();
            if (!string.IsNullOrWhiteSpace(name)) gpus.Add(name);
        }
        return gpus;
    }

    /// <summary>
    /// Walks every PCI device directory and returns true at the first device whose vendor file
    /// matches and whose class starts with a display-controller prefix. StartsWith is used because
    /// the class file holds a longer code that begins with those four hex digits. An exception
    /// anywhere in the scan stops it and reports false, even if a later device would match; the
    /// nvidia-smi fallback then decides.
    /// </summary>
    private bool HasNvidiaGpuLinux()
    {
        try
        {
            // Method 1: Check /sys/bus/pci/devices
            string pciPath = "/sys/bus/pci/devices";
            if (Directory.Exists(pciPath))
            {
                var deviceDirs = Directory.GetDirectories(pciPath);
                foreach (var device in deviceDirs)
                {
                    string vendorFile = Path.Combine(device, "vendor");
                    string classFile = Path.Combine(device, "class");
                    if (File.Exists(vendorFile) && File.Exists(classFile))
                    {
                        string vendor = File.ReadAllText(vendorFile).Trim();
                        string deviceClass = File.ReadAllText(classFile).Trim();
                        // NVIDIA vendor ID is 0x10de, and GPU class is 0x0300 (VGA controller) or 0x0302 (3D controller)
                        if (vendor == "0x10de" && (deviceClass.StartsWith("0x0300") || deviceClass.StartsWith("0x0302")))
                            return true;
                    }
                }
            }
        }
        catch (Exception)
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Repeats the sysfs scan from HasNvidiaGpuLinux, but returns a label for the first matching
    /// device, including its raw device id when the device file exists. Because the scan returns
    /// early on a match, the nvidia-smi name query only runs when sysfs found nothing or threw.
    /// That is the case where detection itself came from the nvidia-smi fallback.
    /// </summary>
    private string GetNvidiaGpuModelLinux()
    {
        try
        {
            // Method 1: Check /sys/bus/pci/devices for device model
            string pciPath = "/sys/bus/pci/devices";
            if (Directory.Exists(pciPath))
            {
                var deviceDirs = Directory.GetDirectories(pciPath);
                foreach (var device in deviceDirs)
                {
                    string vendorFile = Path.Combine(device, "vendor");
                    string classFile = Path.Combine(device, "class");
                    string deviceIdFile = Path.Combine(device, "device");
                    if (File.Exists(vendorFile) && File.Exists(classFile))
                    {
                        string vendor = File.ReadAllText(vendorFile).Trim();
                        string deviceClass = File.ReadAllText(classFile).Trim();
                        if (vendor == "0x10de" && (deviceClass.StartsWith("0x0300") || deviceClass.StartsWith("0x0302")))
                        {
                            // Try to get device name from device ID
                            if (File.Exists(deviceIdFile))
                            {
                                string deviceId = File.ReadAllText(deviceIdFile).Trim();
                                return $"NVIDIA GPU (Device ID: {deviceId})";
                            }
                            return "NVIDIA GPU";
                        }
                    }
                }
            }
        }
        catch { }

        // Fallback: Try nvidia-smi if available
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=name --format=csv,noheader",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Standard output is read to its end before WaitForExit, so the child cannot stall on
            // a full pipe. With csv and noheader, nvidia-smi prints one name per GPU line, so on a
            // multi-GPU host the returned string holds all the names separated by line breaks.
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                {
                    return output;
                }
            }
        }
        catch { }

        return "NVIDIA GPU (model unknown)";
    }

    /// <summary>
    /// Reads the NVIDIA kernel driver's version file and returns the first dotted number, with two
    /// or more parts, that follows "NVIDIA " and a space. The lazy match skips non-numeric words in
    /// between. It returns null when the file is missing, unreadable, or has no such number.
    /// </summary>
    private string? GetNvidiaDriverVersionLinux()
    {
        try
        {
            string driverPath = "/proc/driver/nvidia/version";
            if (File.Exists(driverPath))
            {
                string content = File.ReadAllText(driverPath);
                var match = Regex.Match(content, @"NVIDIA .*? (\d+\.\d+(\.\d+)*)");
                if (match.Success)
                    return match.Groups[1].Value;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs plain nvidia-smi and takes the "CUDA Version:" value from its summary, keeping only
    /// major.minor. For example, "CUDA Version: 12.4" yields "12.4". WaitAny returns once either
    /// the read or the exit finishes, but outputTask.Result then blocks until stdout is fully read.
    /// The token can only interrupt the wait; GetGpuInfo passes none, so no time limit applies.
    /// </summary>
    private string? GetCudaVersionLinux(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // Read output with timeout
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                // Wait for either the output to be read or timeout
                Task.WaitAny(new[] { outputTask, processTask }, cancellationToken);

                string output = outputTask.Result;
                var match = Regex.Match(output, @"CUDA Version:\s*([0-9]+\.[0-9]+)");
                return match.Success ? match.Groups[1].Value : null;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// WaitAll is used here because ExitCode is read afterwards, and reading it requires the
    /// process to have exited. Cancellation before or during the wait yields false, as does a start
    /// failure or any other exception.
    /// </summary>
    private bool TryDetectGpuViaNvidiaSmiLinux(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // Read output with timeout
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                // Wait for the output to be read and the process to exit, or cancellation
                Task.WaitAll(new[] { outputTask, processTask }, cancellationToken);

                string output = outputTask.Result;
                if (process.ExitCode == 0 && output.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Parses both "Driver Version:" and "CUDA Version:" from nvidia-smi's summary but returns only
    /// the driver value. If only CUDA matched, the method returns null right there and never
    /// reaches WMI. The WMI fallback runs only when neither value matched, the process did not
    /// start, or a non-cancellation exception was thrown. In that fallback, the first NVIDIA
    /// controller with a non-blank DriverVersion is used.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? GetWindowsDriverVersion(CancellationToken cancellationToken = default)
    {
        // Try NVIDIA driver version/CUDA
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // Read output with timeout
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                // Wait for either the output to be read or timeout
                Task.WaitAny(new[] { outputTask, processTask }, cancellationToken);

                string output = outputTask.Result;
                // Example nvidia-smi output: Driver Version: 546.33  CUDA Version: 12.3
                var driverMatch = Regex.Match(output, @"Driver Version:\s*([0-9.]+)");
                var cudaMatch = Regex.Match(output, @"CUDA Version:\s*([0-9.]+)");
                string? driverVersion = driverMatch.Success ? driverMatch.Groups[1].Value : null;
                string? cudaVersion = cudaMatch.Success ? cudaMatch.Groups[1].Value : null;
                if (driverVersion != null || cudaVersion != null) 
                    return driverVersion; // prefer driver version
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch { }

        // Fallback: WMI
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT DriverVersion FROM Win32_VideoController WHERE Name LIKE '%NVIDIA%'");
            foreach (var obj in searcher.Get())
            {
                var version = obj["DriverVersion"]?.ToString();
                if (!string.IsNullOrWhiteSpace(version))
                {
                    var normalized = NormalizeNvidiaDriverVersion(version);
                    // Shows both forms when normalization changed the value. For example,
                    // "32.0.15.6094" becomes "32.0.15.6094 / 560.94", while an unparseable value
                    // is returned alone.
                    return normalized != version ? $"{version} / {normalized}" : version;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Converts a raw WMI driver version string with four segments starting with "32"
    /// into a shorter display form built from its last two segments.
    /// </summary>
    private string NormalizeNvidiaDriverVersion(string raw)
    {
        var parts = raw.Split('.');
        if (parts.Length == 4 && parts[0] == "32")
        {
            var majorPart = parts[2];
            var minorPart = parts[3];
            if (minorPart.Length >= 2)
            {
                var digits = $"{majorPart}{minorPart.PadLeft(4, '0')}";
                var major = digits[^5..^2];
                var minor = digits[^2..];
                return $"{major}.{minor}";
            }
        }
        return raw; // couldn't parse — return as-is
    }

    /// <summary>
    /// Same parsing and waiting as GetCudaVersionLinux, but it launches nvidia-smi.exe. It is
    /// called only on the Windows NVIDIA path, so CUDA can still be reported even when the driver
    /// version came from WMI.
    /// </summary>
    private string? TryGetCudaVersionViaNvidiaSmi(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi.exe",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                // Read output with timeout
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                // Wait for either the output to be read or timeout
                Task.WaitAny(new[] { outputTask, processTask }, cancellationToken);

                string output = outputTask.Result;
                var match = Regex.Match(output, @"CUDA Version:\s*([0-9]+\.[0-9]+)");
                return match.Success ? match.Groups[1].Value : null;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Exit code 0 from `docker version` is the only signal used. Failing to start the command, for
    /// example when it is not on the PATH, throws and is caught, giving false. A linked source adds
    /// a five-second limit on top of the caller's token.
    /// </summary>
    private bool IsDockerInstalled(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Use docker.exe instead of docker on Windows
            string dockerCommand = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "docker.exe" : "docker";
            var startInfo = new ProcessStartInfo
            {
                FileName = dockerCommand,
                Arguments = "version",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5 second timeout

                try
                {
                    // Standard output is redirected but never read here; the result depends solely
                    // on the exit code. In the cancellation branch below, the docker process is
                    // killed before false is returned.
                    process.WaitForExitAsync(timeoutCts.Token).Wait(timeoutCts.Token);
                    return process.ExitCode == 0;
                }
                catch (OperationCanceledException)
                {
                    process.Kill();
                    return false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Asks docker for its runtime map in JSON form. It returns true when the text contains
    /// "nvidia" anywhere, ignoring case. The five-second limit covers only the WaitAny call; the
    /// outputTask.Result read that follows waits without a limit.
    /// </summary>
    private bool DockerHasNvidiaRuntime(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Use docker.exe instead of docker on Windows
            string dockerCommand = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "docker.exe" : "docker";
            var startInfo = new ProcessStartInfo
            {
                FileName = dockerCommand,
                Arguments = "info --format '{{json .Runtimes}}'",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(5)); // 5 second timeout

                var outputTask = process.StandardOutput.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                try
                {
                    Task.WaitAny(new[] { outputTask, processTask }, timeoutCts.Token);

                    string output = outputTask.Result;
                    return output.Contains("nvidia", StringComparison.OrdinalIgnoreCase);
                }
                catch (OperationCanceledException)
                {
                    // Killing the process on timeout stops a hung docker client from outliving
                    // this call.
                    process.Kill();
                    return false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Works in two stages. First it pulls the CUDA base image under a five-minute limit, ignoring
    /// the pull's exit code. Then it runs nvidia-smi in a throwaway container with all GPUs under a
    /// two-minute limit. It returns true only if the container exits with 0 and stdout contains the
    /// "NVIDIA-SMI" banner. A pull timeout returns false without running the container. Unlike the
    /// other Docker probes, this one always launches "docker", whatever the platform. It blocks the
    /// calling thread.
    /// </summary>
    public bool DockerGpuSanityCheck(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Pull the base image first,
            // then proceed to check for nvidia-smi inside a container below
            var pullStartInfo = new ProcessStartInfo
            {
                FileName = "docker",
                Arguments = "pull nvidia/cuda:12.6.0-base-ubuntu24.04",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var pullProcess = Process.Start(pullStartInfo))
            {
                if (pullProcess != null)
                {
                    using var pullTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    pullTimeoutCts.CancelAfter(TimeSpan.FromMinutes(5)); // 5 minute timeout for docker pull

                    try
                    {
                        // Waiting for the pull matters: the run step depends on the image being
                        // present locally. A failed pull is tolerated so that an image already in
                        // the local cache can still be used.
                        pullProcess.WaitForExitAsync(pullTimeoutCts.Token).Wait(pullTimeoutCts.Token);
                        // Don't fail if pull fails - it might already exist or there might be network issues
                    }
                    catch (OperationCanceledException)
                    {
                        pullProcess.Kill();
                        return false;
                    }
                }
            }

            // Check if nvidia-smi works in a Docker container with GPU
            var startInfo = new ProcessStartInfo
            {
                FileName = "docker",
                Arguments = "run --rm --gpus all nvidia/cuda:12.6.0-base-ubuntu24.04 nvidia-smi",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(2)); // 2 minute timeout

                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                var processTask = process.WaitForExitAsync();

                try
                {
                    // Standard output and standard error are drained concurrently so that neither
                    // pipe can fill and stall the container. WaitAll is required because ExitCode
                    // can only be read after the process exits.
                    Task.WaitAll(new[] { outputTask, errorTask, processTask }, timeoutCts.Token);

                    // Check both exit code and output contains nvidia info
                    string output = outputTask.Result;
                    return process.ExitCode == 0 && output.Contains("NVIDIA-SMI", StringComparison.OrdinalIgnoreCase);
                }
                catch (OperationCanceledException)
                {
                    process.Kill();
                    return false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Checks four sources in order and returns true at the first hit: the DMI product name, the
    /// DMI system vendor, a "hypervisor" flag in /proc/cpuinfo, and then systemd-detect-virt. DMI
    /// strings are lower-cased before matching, so vendor case does not matter. Missing files are
    /// skipped. Any exception ends the checks with false.
    /// </summary>
    private bool IsRunningInVirtualMachine()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return false;

        try
        {
            // Check DMI information for virtualization indicators
            string dmiPath = "/sys/class/dmi/id/product_name";
            if (File.Exists(dmiPath))
            {
                string product = File.ReadAllText(dmiPath).Trim().ToLower();
                if (product.Contains("virtualbox") || product.Contains("vmware") ||
                    product.Contains("kvm") || product.Contains("qemu") ||
                    product.Contains("virtual machine"))
                {
                    return true;
                }
            }

            // Check the system vendor
            string sysVendorPath = "/sys/class/dmi/id/sys_vendor";
            if (File.Exists(sysVendorPath))
            {
                string vendor = File.ReadAllText(sysVendorPath).Trim().ToLower();
                if (vendor.Contains("vmware") || vendor.Contains("virtualbox") ||
                    vendor.Contains("qemu") || vendor.Contains("microsoft corporation"))
                {
                    return true;
                }
            }

            // Check for virtualization flags in /proc/cpuinfo
            string cpuInfoPath = "/proc/cpuinfo";
            if (File.Exists(cpuInfoPath))
            {
                string cpuInfo = File.ReadAllText(cpuInfoPath);
                if (cpuInfo.Contains("hypervisor", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Check systemd-detect-virt if available
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "systemd-detect-virt",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // Any non-blank output other than "none" counts as virtualized. If the tool is
                    // not installed, the start throws and the inner catch swallows it, leaving
                    // false.
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    if (output != "none" && !string.IsNullOrWhiteSpace(output))
                    {
                        return true;
                    }
                }
            }
            catch { }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Compares the effective user id with 0, so a process started through sudo counts as root. The
    /// name comparison is only the fallback for when the native call fails.
    /// </summary>
    private bool IsRunningAsRoot()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return false;

        // Use UID 0 check instead of environment variables
        // Try using P/Invoke to geteuid() first (most accurate)
        try
        {
            uint uid = geteuid();
            return uid == 0;
        }
        catch
        {
            // Fallback: compare the current user name
            try
            {
                return Environment.UserName.Equals("root", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Tests the current Windows token for the built-in Administrators role. Any failure reports
    /// false. Outside Windows it returns false without touching WindowsIdentity.
    /// </summary>
    private bool IsRunningAsAdministrator()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Classifies only by Environment.OSVersion build number. Traced: build 22631 gives Windows 11
    /// with WSL; 19045 gives Windows 10 with WSL; 18363 gives Windows 10 without WSL; 9600 gives
    /// the generic label. BuildNumber is set before classification, so it survives unless reading
    /// the version itself throws, in which case the name becomes "Unknown Windows Version".
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsVersionInfo GetWindowsVersionInfo()
    {
        var info = new WindowsVersionInfo();
        
        try
        {
            var version = Environment.OSVersion.Version;
            info.BuildNumber = version.Build;
            
            // Windows 11: Build 22000+
            if (version.Build >= 22000)
            {
                info.IsWindows11 = true;
                info.SupportsWSL = true;
                info.VersionName = "Windows 11";
            }
            // Windows 10: Build 10240+ 
            else if (version.Build >= 19044) // Windows 10 21H2
            {
                info.IsWindows10 = true;
                info.SupportsWSL = true;
                info.VersionName = $"Windows 10 (Build {version.Build})";
            }
            else if (version.Build >= 10240) // Windows 10 before 21H2
            {
                info.IsWindows10 = true;
                info.SupportsWSL = false; // WSL requires 21H2+
                info.VersionName = $"Windows 10 (Build {version.Build} - WSL requires 21H2+)";
            }
            else
            {
                info.VersionName = $"Windows (Build {version.Build})";
                info.SupportsWSL = false;
            }
        }
        catch
        {
            info.VersionName = "Unknown Windows Version";
            info.SupportsWSL = false;
        }
        
        return info;
    }
}
