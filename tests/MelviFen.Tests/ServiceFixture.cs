using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MelviFen.Frontend.Services;
using MelviFen.Shared.Settings;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;

namespace MelviFen.Tests;

/// <summary>
/// Starts the Keycloak/portal stand-in and the service (with the docker and systemctl stand-ins on PATH)
/// in a temp data folder, as the README starts them.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Takes the build configuration name, such as Debug, from the test binary path
    /// …/bin/&lt;configuration&gt;/net10.0/. It trims the trailing separator and steps up one
    /// directory. BinPath reuses the name so the other projects run from the same configuration.
    /// </summary>
    private static readonly string _configuration =
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)))!;
    public static readonly string RepoRoot = FindRepoRoot();

    private Process? _standIn;
    private Process? _service;

    /// <summary>
    /// Each fixture instance gets its own temp root. The root holds the data folder and the docker
    /// and systemd stub state, and all of it is deleted in DisposeAsync.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("melvifen-tests-").FullName;
    public string DataPath => Path.Combine(Root, "data");
    /// <summary>
    /// FreePort closes its listener before returning, so the port is only known to have been free
    /// when it was checked.
    /// </summary>
    public string HubUrl { get; } = $"http://127.0.0.1:{FreePort()}/hubs/melvifen";
    public string StandInUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(DataPath);
        // The test process's own data folder too (the frontend's log, the registry test)
        Environment.SetEnvironmentVariable("MELVIFEN_DATA_PATH", DataPath);
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(RepoRoot, "002_MelviFen/src/Service/appsettings.json")))!;
        // Only these three keys are changed; every other setting comes from the service project's
        // appsettings.json.
        settings["Settings"]!["SignalRHubUrl"] = HubUrl;
        settings["Settings"]!["PortalBaseUrl"] = StandInUrl;
        settings["Settings"]!["KeycloakServerUrl"] = StandInUrl;
        File.WriteAllText(Path.Combine(DataPath, "appsettings.json"), settings.ToJsonString());

        _standIn = Start("dotnet", BinPath("stubs/KeycloakPortal", "KeycloakPortal.dll"), "--urls", StandInUrl);
        await StartServiceAsync();
    }

    public async Task StartServiceAsync()
    {
        _service = Start(BinPath("002_MelviFen/src/Service", "MelviFen.Service"));
        // Retries up to 100 × 200 ms = 20 s. A refused connection while the process is still
        // starting surfaces as HttpRequestException, and any other exception propagates. The first
        // connection that succeeds is disposed at once.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await using var connection = await ConnectAsync();
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }
        throw new TimeoutException("The service did not start");
    }

    /// <summary>
    /// Gives true if the service exits within 10 s. On timeout the wait is cancelled, which does
    /// not count as completing successfully, so the result is false, and ContinueWith keeps the
    /// cancellation from throwing.
    /// </summary>
    public Task<bool> ServiceExitedAsync() =>
        _service!.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token)
            .ContinueWith(t => t.IsCompletedSuccessfully);

    public async Task<HubConnection> ConnectAsync(Guid? nodeId = null)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(HubUrl, options =>
            {
                // Without a nodeId no NodeId header is sent; tests call it that way to act as a
                // local frontend.
                if (nodeId.HasValue)
                    options.Headers.Add("NodeId", nodeId.Value.ToString());
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>
    /// The frontend's settings as its appsettings.json gives them here: the service's hub and the portal stand-in
    /// </summary>
    public IOptions<Settings> FrontendSettings => Options.Create(new Settings { SignalRHubUrl = HubUrl, PortalBaseUrl = StandInUrl });

    public async Task<SignalRFrontendService> StartFrontendAsync()
    {
        var frontend = new SignalRFrontendService(FrontendSettings);
        await frontend.StartAsync(CancellationToken.None);
        // Fails the calling test if the frontend has not connected to the hub within 10 s.
        Assert.True(await frontend.WaitForConnectionReadyAsync(TimeSpan.FromSeconds(10)));
        return frontend;
    }

    /// <summary>
    /// The terminal frontend program as the README starts it, without a terminal (its screen goes nowhere)
    /// </summary>
    public Process StartFrontendProgram() =>
        Start("sh", "-c", $"exec \"{BinPath("001_MelviFenFrontend/src", "MelviFen.Frontend")}\" < /dev/null > /dev/null");

    /// <summary>
    /// Tests compare this raw text before and after commands, so it is the very file the service
    /// rewrites.
    /// </summary>
    public string ReadSettingsFile() => File.ReadAllText(Path.Combine(DataPath, "appsettings.json"));

    private Process Start(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
        startInfo.Environment["MELVIFEN_DATA_PATH"] = DataPath;
        startInfo.Environment["DOCKER_STUB_STATE"] = Path.Combine(Root, "docker");
        startInfo.Environment["SYSTEMCTL_STUB_STATE"] = Path.Combine(Root, "systemd");
        // The repository's stubs folder is put first on PATH, so docker and systemctl resolve to
        // the stubs there. Each stub keeps its state under the root.
        startInfo.Environment["PATH"] = Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(startInfo)!;
    }

    /// <summary>
    /// For project 002_MelviFen/src/Service built as Debug, this gives
    /// &lt;repo&gt;/002_MelviFen/src/Service/bin/Debug/net10.0/MelviFen.Service.
    /// </summary>
    private static string BinPath(string project, string file) =>
        Path.Combine(RepoRoot, project, "bin", _configuration, "net10.0", file);

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary's folder until it reaches a folder holding MelviFen.sln.
        // If no folder holds it, Parent becomes null and the loop throws NullReferenceException.
        while (!File.Exists(Path.Combine(dir.FullName, "MelviFen.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    public Task DisposeAsync()
    {
        foreach (var process in new[] { _service, _standIn })
        {
            if (process is { HasExited: false })
                process.Kill(entireProcessTree: true);
        }
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every test class in the "service" collection shares one ServiceFixture, and so one service
/// process, and xUnit runs those tests one after another.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
