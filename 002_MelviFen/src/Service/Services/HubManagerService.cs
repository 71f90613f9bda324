/*
 * Carries out each local hub command and answers with a string. Most answers carry a SUCCESS:,
 * FAILED: or ERROR: prefix; sign-in, GPU and settings queries answer with JSON instead.
 * Operating-system and container work launches sc.exe, systemctl or docker through RunAsync, and
 * Result turns that run's exit code and output into the prefixed answer. Settings changes go
 * through a PortalSignals instance created per call. Auth calls go to the shared
 * KeycloakAuthService, whose token events are rebroadcast to every hub client. A concurrent map
 * tracks hub connections by node id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using MelviFen.Service.Hubs;
using MelviFen.Service.Models;
using MelviFen.Service.Signals;
using MelviFen.Shared;
using MelviFen.Shared.Models;
using MelviFen.Shared.Settings;
using MelviFen.Shared.Utilities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace MelviFen.Service.Services;

/// <summary>
/// Carries out the local hub's commands: sign-in, GPU, node settings, the engine container and the OS service.
/// </summary>
public class HubManagerService : IHubManagerService
{
    private const string WindowsServiceName = "MelviFen";
    /// <summary>
    /// The unit file is written under the data folder with this name, and systemctl also refers to
    /// the unit by it.
    /// </summary>
    private const string LinuxUnitName = "melvifen.service";

    private readonly ILogger<HubManagerService> _logger;
    private readonly IOptionsMonitor<Settings> _settings;
    private readonly KeycloakAuthService _authService;
    private readonly GpuService _gpuService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHostApplicationLifetime _lifetime;
    /// <summary>
    /// Maps connection id to node id. Several connections may share a node id, and Guid.Empty marks
    /// connections that sent none.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _clients = new();
    private readonly string _unitFile = Path.Combine(Utilities.GetApplicationBasePath(), LinuxUnitName);

    public HubManagerService(
        ILogger<HubManagerService> logger,
        IOptionsMonitor<Settings> settings,
        KeycloakAuthService authService,
        GpuService gpuService,
        IHubContext<MelviFenHub> hubContext,
        IServiceScopeFactory scopeFactory,
        IHostApplicationLifetime lifetime)
    {
        _logger = logger;
        _settings = settings;
        _authService = authService;
        _gpuService = gpuService;
        _scopeFactory = scopeFactory;
        _lifetime = lifetime;

        // Subscribed once, as this class is registered as a singleton. The sends are not awaited,
        // so a failed push is not seen here.
        _authService.OnTokenRefreshed += (_, token) => hubContext.Clients.All.SendAsync("TokenRefreshed", token);
        _authService.OnAuthenticationFailed += (_, message) => hubContext.Clients.All.SendAsync("AuthenticationFailed", message);
    }

    /// <summary>
    /// Assignment overwrites, so adding the same connection id again replaces its node id.
    /// </summary>
    public void AddClient(string connectionId, Guid nodeId) => _clients[connectionId] = nodeId;

    public void RemoveClientByConnectionId(string connectionId) => _clients.TryRemove(connectionId, out _);

    public void RemoveClientByNodeId(Guid nodeId)
    {
        // ConcurrentDictionary allows removal while it is being enumerated, so every connection
        // with that node id is dropped in one pass.
        foreach (var client in _clients.Where(c => c.Value == nodeId))
            _clients.TryRemove(client.Key, out _);
    }

    /// <summary>
    /// A missing node gives the default pair, whose null Key becomes an empty string. If a node has
    /// several connections, which one is returned is not defined.
    /// </summary>
    public string GetNodeConnectionId(Guid nodeId) =>
        _clients.FirstOrDefault(c => c.Value == nodeId).Key ?? string.Empty;

    public async Task<string> TestGpu()
    {
        // Moves the synchronous check to the thread pool so the hub call does not hold its thread
        // while it runs.
        var available = await Task.Run(() => _gpuService.DockerGpuSanityCheck());
        return available
            ? "SUCCESS:The GPU is available to Docker containers"
            : "FAILED:The GPU is not available to Docker containers";
    }

    public Task<string> GetGpuInfo() => Task.Run(() => JsonSerializer.Serialize(_gpuService.GetGpuInfo()));

    public async Task<string> Login(string encryptedLoginData)
    {
        string email, password;
        try
        {
            (email, password) = LoginDataProtector.Decrypt(encryptedLoginData);
        }
        catch (Exception ex)
        {
            // Bad Base64, too-short input or a failed padding check ends up here. The answer uses
            // the same JSON shape as a failed sign-in.
            _logger.LogWarning(ex, "Login data could not be decrypted");
            return JsonSerializer.Serialize(new KeycloakLoginResult { Success = false, Error = "Invalid login data" });
        }

        var result = await _authService.LoginAsync(email, password);
        _logger.LogInformation("Login for {Email}: {Success}", email, result.Success);
        return JsonSerializer.Serialize(result);
    }

    public async Task<string> RefreshToken() => AuthResult(await _authService.RefreshTokenAsync());

    public async Task<string> Logout(string encryptedLogoutData)
    {
        await _authService.LogoutAsync();
        return "SUCCESS:Logged out";
    }

    public async Task<string> CheckAuthStatus() => AuthResult(!string.IsNullOrEmpty(await _authService.GetTokenAsync()));

    public async Task<string> RestoreSession() => AuthResult(await _authService.TryRestoreSessionAsync());

    /// <summary>
    /// Builds the KeycloakLoginResult JSON that the frontend's InvokeAuthAsync expects. A failure
    /// carries no tokens, so the frontend's AccessToken is cleared.
    /// </summary>
    private string AuthResult(bool success)
    {
        var (accessToken, refreshToken) = _authService.GetCurrentTokenInfo();
        return JsonSerializer.Serialize(success
            ? new KeycloakLoginResult { Success = true, AccessToken = accessToken, RefreshToken = refreshToken }
            : new KeycloakLoginResult { Success = false, Error = "Not authenticated" });
    }

    public Task<string> Ping() => Task.FromResult("Pong");

    public Task<string> Shutdown()
    {
        _logger.LogInformation("Shutdown requested over the hub");
        // Let the answer reach the caller before the host stops
        _ = Task.Delay(500).ContinueWith(_ => _lifetime.StopApplication());
        return Task.FromResult("SUCCESS:Shutting down");
    }

    /// <summary>
    /// Any platform other than Windows is assumed to use systemd.
    /// </summary>
    public async Task<string> ShutdownBackgroundService() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? Result(await RunAsync("sc.exe", "stop", WindowsServiceName), "Background service stopped")
        : Result(await RunAsync("systemctl", "stop", LinuxUnitName), "Background service stopped");

    public async Task<string> InstallBackgroundService()
    {
        // The installed service runs this same executable, so the path must stay valid after
        // installation.
        var executable = Environment.ProcessPath!;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // sc.exe expects the value after "binPath=" and "start=" as a separate word, which
            // passing them as separate arguments gives. The quotes keep a path containing spaces
            // whole.
            var create = await RunAsync("sc.exe", "create", WindowsServiceName, "binPath=", $"\"{executable}\"", "start=", "auto");
            // Result is called with an empty success message only on this failure path, so the
            // answer is the FAILED: text.
            if (create.ExitCode != 0)
                return Result(create, "");
            return Result(await RunAsync("sc.exe", "start", WindowsServiceName), "Background service installed and started");
        }

        // Type=notify matches the host's AddSystemd registration. The current base path is passed
        // in MELVIFEN_DATA_PATH. The raw string's common indentation is stripped, so the file
        // starts at [Unit].
        await File.WriteAllTextAsync(_unitFile, $"""
            [Unit]
            Description=MelviFen node deployer
            After=network-online.target

            [Service]
            Type=notify
            ExecStart={executable}
            Environment=MELVIFEN_DATA_PATH={Utilities.GetApplicationBasePath()}
            Restart=on-failure

            [Install]
            WantedBy=multi-user.target

            """);
        // Enabling by full path links the unit file into systemd, and --now starts it immediately.
        return Result(await RunAsync("systemctl", "enable", "--now", _unitFile), "Background service installed and started");
    }

    public async Task<string> UninstallBackgroundService()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The stop result is ignored, so delete is attempted even when the service was not
            // running.
            await RunAsync("sc.exe", "stop", WindowsServiceName);
            return Result(await RunAsync("sc.exe", "delete", WindowsServiceName), "Background service removed");
        }

        // Disable runs while the unit file still exists, and daemon-reload afterwards makes
        // systemd drop the deleted unit. Only the disable result decides the answer.
        var disable = await RunAsync("systemctl", "disable", "--now", LinuxUnitName);
        File.Delete(_unitFile);
        await RunAsync("systemctl", "daemon-reload");
        return Result(disable, "Background service removed");
    }

    public async Task<string> CheckServiceStatus()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var query = await RunAsync("sc.exe", "query", WindowsServiceName);
            if (query.ExitCode != 0)
                return "Not Available";
            // sc.exe query prints the state as text, so the presence of "RUNNING" decides. Any
            // other state reads as Stopped.
            return query.Output.Contains("RUNNING") ? "Running" : "Stopped";
        }

        // Without the unit file written by InstallBackgroundService, the service is reported
        // missing without asking systemctl.
        if (!File.Exists(_unitFile))
            return "Not Available";
        var active = await RunAsync("systemctl", "is-active", LinuxUnitName);
        // is-active prints "active" for a running unit. "inactive", "failed" and other states all
        // read as Stopped.
        return active.Output.Trim() == "active" ? "Running" : "Stopped";
    }

    public async Task<string> InstallEngine()
    {
        try
        {
            var settings = _settings.CurrentValue;
            // Example: with DeployVersion empty, DockerImageRegistry "repo/" and DockerImageName
            // "engine", the image is repo/engine:latest. The trailing slash is trimmed so it is
            // not doubled.
            var tag = string.IsNullOrWhiteSpace(settings.DeployVersion) ? "latest" : settings.DeployVersion;
            var image = string.IsNullOrWhiteSpace(settings.DockerImageRegistry)
                ? $"{settings.DockerImageName}:{tag}"
                : $"{settings.DockerImageRegistry.TrimEnd('/')}/{settings.DockerImageName}:{tag}";

            _logger.LogInformation("Starting engine container {Container} from {Image}", settings.DockerContainerName, image);
            var pull = await RunAsync("docker", "pull", image);
            // A failed pull returns before the existing container is removed, so the old engine
            // keeps running.
            if (pull.ExitCode != 0)
                return Result(pull, "");

            // Force-removes any previous container of that name. A failure here, for example when
            // none exists, is ignored.
            await RunAsync("docker", "rm", "-f", settings.DockerContainerName);

            var arguments = new List<string> { "run", "-d", "--name", settings.DockerContainerName };
            // GPU access is requested only when the GPU info reports the NVIDIA Docker runtime.
            if (_gpuService.GetGpuInfo().DockerHasNvidiaRuntime)
                arguments.AddRange(["--gpus", "all"]);
            // Each public Settings property with a non-empty value is passed into the container as
            // an environment variable named after the property. The invariant culture keeps
            // numbers and dates the same on every host locale. Example: DeployVersion "1.2"
            // becomes -e DeployVersion=1.2, and a true boolean becomes True.
            foreach (var property in typeof(Settings).GetProperties())
            {
                var value = Convert.ToString(property.GetValue(settings), CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(value))
                    arguments.AddRange(["-e", $"{property.Name}={value}"]);
            }
            arguments.Add(image);

            // docker run -d returns once the container has started, so success means it started,
            // not that the engine inside is healthy.
            return Result(await RunAsync("docker", [.. arguments]), $"The node engine runs in container {settings.DockerContainerName}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "InstallEngine failed");
            return $"ERROR:{ex.Message}";
        }
    }

    public async Task<string> GetEngineInstallationStatus()
    {
        // The template prints the container's state, such as running or exited. A missing
        // container makes docker fail, which Result reports as FAILED:.
        var inspect = await RunAsync("docker", "inspect", "-f", "{{.State.Status}}", _settings.CurrentValue.DockerContainerName);
        return Result(inspect, inspect.Output.Trim());
    }

    public async Task<string> IsEngineInstalled()
    {
        var inspect = await RunAsync("docker", "inspect", "-f", "{{.State.Running}}", _settings.CurrentValue.DockerContainerName);
        // Any docker failure, including no such container, counts as not installed. The answer is
        // "True" or "False".
        return (inspect.ExitCode == 0 && inspect.Output.Trim() == "true").ToString();
    }

    public async Task<string> UninstallEngine() =>
        Result(await RunAsync("docker", "rm", "-f", _settings.CurrentValue.DockerContainerName), "The node engine was removed");

    public async Task<string> GetEngineLogs(DateTime? startDateTime = null, DateTime? endDateTime = null)
    {
        var arguments = new List<string> { "logs" };
        if (startDateTime.HasValue)
            arguments.AddRange(["--since", startDateTime.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")]);
        if (endDateTime.HasValue)
            arguments.AddRange(["--until", endDateTime.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")]);
        arguments.Add(_settings.CurrentValue.DockerContainerName);

        var logs = await RunAsync("docker", [.. arguments]);
        // Returns stdout followed by stderr, because docker logs replays the container's two
        // streams separately.
        return Result(logs, logs.Output + logs.Error);
    }

    public async Task<string> Configure(string configurationJson)
    {
        UpdateSettingsDto? update;
        try
        {
            update = JsonSerializer.Deserialize<UpdateSettingsDto>(configurationJson);
        }
        catch (JsonException ex)
        {
            return $"ERROR:Invalid configuration: {ex.Message}";
        }
        // The JSON literal null deserializes to null and is refused like malformed JSON.
        return update == null ? "ERROR:Invalid configuration" : await UpdateSettings(update);
    }

    public async Task<string> ConfigureWithDeploymentIntent(string nodeIdStr)
    {
        if (!Guid.TryParse(nodeIdStr, out var nodeId))
            return $"ERROR:Invalid node id: {nodeIdStr}";
        // The parsed Guid is stored in canonical form. Example: braced or uppercase input is
        // written as lowercase hyphenated digits.
        return await UpdateSettings(new UpdateSettingsDto { NodeId = nodeId.ToString() });
    }

    public Task<string> EnableAutoUpdate() => UpdateSettings(new UpdateSettingsDto { EnableAutoUpdate = true });

    public Task<string> DisableAutoUpdate() => UpdateSettings(new UpdateSettingsDto { EnableAutoUpdate = false });

    public string GetConfiguration() => JsonSerializer.Serialize(_settings.CurrentValue);

    /// <summary>
    /// Writes settings through the one writer of the Settings section, PortalSignals.UpdateNodeDeployerSettings
    /// </summary>
    private async Task<string> UpdateSettings(UpdateSettingsDto update)
    {
        // PortalSignals is registered as scoped, so each update gets its own scope, which is
        // disposed when the call ends.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var result = await scope.ServiceProvider.GetRequiredService<PortalSignals>().UpdateNodeDeployerSettings(update);
        return result.Success ? "SUCCESS:Configuration saved" : $"FAILED:{result.Error}";
    }

    /// <summary>
    /// The error text comes before the output, and both are trimmed together. Example: exit code 1
    /// with the error "no such container" gives "FAILED:no such container".
    /// </summary>
    private static string Result((int ExitCode, string Output, string Error) run, string successMessage) =>
        run.ExitCode == 0 ? $"SUCCESS:{successMessage}" : $"FAILED:{(run.Error + run.Output).Trim()}";

    /// <summary>
    /// Does not throw. A process that cannot be started yields exit code -1 with the exception
    /// message as its error text, which Result turns into FAILED:.
    /// </summary>
    private async Task<(int ExitCode, string Output, string Error)> RunAsync(string fileName, params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo)!;
            // Both streams are read while waiting for exit, so a child that fills one pipe cannot
            // stall before it exits.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Only the first argument, such as pull or run, is logged.
            _logger.LogInformation("{Command} {Arguments} exited with {ExitCode}", fileName, arguments.FirstOrDefault(), process.ExitCode);
            return (process.ExitCode, await output, await error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not run {Command}", fileName);
            return (-1, "", ex.Message);
        }
    }
}
