/*
 * Connects to the service's hub as a frontend would, then checks each command's answer together
 * with the files the service writes into the data folder and the state kept by the docker and
 * systemctl stubs. Every command here answers with a string. Auth commands answer with
 * KeycloakLoginResult JSON, and many others with a SUCCESS:, FAILED: or ERROR: prefix. Two tests
 * build KeycloakAuthService or HubManagerService directly instead of going through the hub.
 */
using System.Text.Json;
using MelviFen.Service.Services;
using MelviFen.Shared;
using MelviFen.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelviFen.Tests;

/// <summary>
/// The service's local hub, driven as a frontend drives it, with the stand-ins behind it.
/// </summary>
[Collection("service")]
public class ServiceHubTests(ServiceFixture fixture)
{
    /// <summary>
    /// Login takes the credentials as encrypted by LoginDataProtector, not as plain text, and
    /// answers with a JSON string.
    /// </summary>
    private async Task<KeycloakLoginResult> LoginAsync(HubConnection hub, string email, string password) =>
        JsonSerializer.Deserialize<KeycloakLoginResult>(
            await hub.InvokeAsync<string>("Login", LoginDataProtector.Encrypt(email, password)))!;

    private static async Task<KeycloakLoginResult> AuthAsync(HubConnection hub, string command) =>
        JsonSerializer.Deserialize<KeycloakLoginResult>(await hub.InvokeAsync<string>(command))!;

    [Fact]
    public async Task Starts_AnswersPing_AndLogsToServiceLog()
    {
        await using var hub = await fixture.ConnectAsync();

        Assert.Equal("Pong", await hub.InvokeAsync<string>("Ping"));
        // The service writes its log to service.log in the shared data folder.
        Assert.Contains("KeycloakAuthService started", File.ReadAllText(Path.Combine(fixture.DataPath, "service.log")));
    }

    [Fact]
    public async Task Login_RefreshAndLogout_PushTheRefreshedToken()
    {
        await using var hub = await fixture.ConnectAsync();
        var refreshed = new TaskCompletionSource<string>();
        // The handler is registered before Login so the TokenRefreshed push sent during
        // RefreshToken cannot be missed. TrySetResult keeps only the first token it receives.
        hub.On<string>("TokenRefreshed", token => refreshed.TrySetResult(token));

        var login = await LoginAsync(hub, "alice@example.com", "alice-password");
        Assert.True(login.Success, login.Error);
        Assert.True((await AuthAsync(hub, "CheckAuthStatus")).Success);

        var refresh = await AuthAsync(hub, "RefreshToken");
        Assert.True(refresh.Success);
        Assert.NotEqual(login.AccessToken, refresh.AccessToken);
        Assert.Equal(refresh.AccessToken, await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        // Logout takes an empty string argument here. Afterwards the session must be gone, both in
        // memory and as keycloak_session.dat.
        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("Logout", ""));
        Assert.False((await AuthAsync(hub, "CheckAuthStatus")).Success);
        Assert.False(File.Exists(Path.Combine(fixture.DataPath, "keycloak_session.dat")));
    }

    [Fact]
    public async Task Refresh_KeepsTheSession_WhenKeycloakCannotBeReached()
    {
        // Signing in with this instance saves a session that the second instance restores below.
        var online = new KeycloakAuthService(NullLogger<KeycloakAuthService>.Instance, fixture.StandInUrl, "melvifen", "melvifen-deployer");
        Assert.True((await online.LoginAsync("alice@example.com", "alice-password")).Success);

        // This points at a port that was free when checked, so nothing answers there.
        var offline = new KeycloakAuthService(NullLogger<KeycloakAuthService>.Instance,
            $"http://127.0.0.1:{ServiceFixture.FreePort()}", "melvifen", "melvifen-deployer");
        Assert.True(await offline.TryRestoreSessionAsync());
        // The refresh fails against the unreachable server, yet the restored session stays
        // authenticated.
        Assert.False(await offline.RefreshTokenAsync());
        Assert.True(offline.IsAuthenticated);
    }

    [Fact]
    public async Task Login_IsRefused_ForAWrongPasswordOrUnreadableLoginData()
    {
        await using var hub = await fixture.ConnectAsync();

        var wrong = await LoginAsync(hub, "alice@example.com", "not-her-password");
        Assert.False(wrong.Success);
        Assert.Contains("Unauthorized", wrong.Error);

        // Text that LoginDataProtector cannot decrypt is rejected with the fixed error "Invalid
        // login data".
        var unreadable = JsonSerializer.Deserialize<KeycloakLoginResult>(await hub.InvokeAsync<string>("Login", "not encrypted"))!;
        Assert.False(unreadable.Success);
        Assert.Equal("Invalid login data", unreadable.Error);
    }

    [Fact]
    public async Task Gpu_IsReportedWithoutNvidiaRuntime_AndTheGpuTestFails()
    {
        await using var hub = await fixture.ConnectAsync();

        var info = JsonSerializer.Deserialize<GpuInfo>(await hub.InvokeAsync<string>("GetGpuInfo"))!;
        // Matches a Linux host with the docker stub on PATH, which reports no nvidia runtime, so
        // TestGpu fails.
        Assert.True(info.IsLinux);
        Assert.True(info.DockerInstalled);
        Assert.False(info.DockerHasNvidiaRuntime);
        Assert.StartsWith("FAILED:", await hub.InvokeAsync<string>("TestGpu"));
    }

    [Fact]
    public async Task Configuration_IsWrittenToAppSettings_AndReadBack()
    {
        await using var hub = await fixture.ConnectAsync();
        var nodeId = Guid.NewGuid().ToString();

        // Configure takes partial Settings JSON. Only DeployVersion is given, yet the NodeId set
        // just before it must still be present when checked below.
        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("ConfigureWithDeploymentIntent", nodeId));
        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("Configure", """{"DeployVersion":"2.1.0"}"""));
        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("EnableAutoUpdate"));

        var settings = JsonDocument.Parse(fixture.ReadSettingsFile()).RootElement.GetProperty("Settings");
        Assert.Equal(nodeId, settings.GetProperty("NodeId").GetString());
        Assert.Equal("2.1.0", settings.GetProperty("DeployVersion").GetString());
        Assert.True(settings.GetProperty("EnableAutoUpdate").GetBoolean());

        // GetConfiguration returns the settings as JSON with PascalCase names, unlike the
        // camelCase PortalResult the portal receives.
        var configuration = JsonDocument.Parse(await hub.InvokeAsync<string>("GetConfiguration")).RootElement;
        Assert.Equal(nodeId, configuration.GetProperty("NodeId").GetString());
        Assert.True(configuration.GetProperty("EnableAutoUpdate").GetBoolean());
        Assert.Equal("2.1.0", configuration.GetProperty("DeployVersion").GetString());

        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("DisableAutoUpdate"));
        // This substring check relies on the file being written indented, with a space after each
        // colon.
        Assert.Contains("\"EnableAutoUpdate\": false", fixture.ReadSettingsFile());
    }

    [Fact]
    public async Task Configuration_RefusesANodeIdThatIsNotAGuid_OrJsonThatIsNotSettings()
    {
        await using var hub = await fixture.ConnectAsync();
        var before = fixture.ReadSettingsFile();

        // A node id that is not a GUID and text that is not JSON each give ERROR:. The settings
        // file must stay exactly as it was.
        Assert.StartsWith("ERROR:", await hub.InvokeAsync<string>("ConfigureWithDeploymentIntent", "node-1"));
        Assert.StartsWith("ERROR:", await hub.InvokeAsync<string>("Configure", "{not json"));
        Assert.Equal(before, fixture.ReadSettingsFile());
    }

    [Fact]
    public async Task Engine_IsStartedReportedLoggedAndRemoved_ThroughDocker()
    {
        await using var hub = await fixture.ConnectAsync();

        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("InstallEngine"));
        Assert.Equal("True", await hub.InvokeAsync<string>("IsEngineInstalled"));
        Assert.Equal("SUCCESS:running", await hub.InvokeAsync<string>("GetEngineInstallationStatus"));

        // With the first time set a minute back, the logs contain the engine's output. With only
        // the second time set an hour back, the answer is the bare SUCCESS: prefix with no lines.
        var logs = await hub.InvokeAsync<string>("GetEngineLogs", DateTime.UtcNow.AddMinutes(-1), null);
        Assert.Contains("engine setting DockerContainerName", logs);
        Assert.Equal("SUCCESS:", await hub.InvokeAsync<string>("GetEngineLogs", null, DateTime.UtcNow.AddHours(-1)));

        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("UninstallEngine"));
        Assert.Equal("False", await hub.InvokeAsync<string>("IsEngineInstalled"));
    }

    [Fact]
    public async Task Engine_CommandsWithoutAContainer_Fail()
    {
        await using var hub = await fixture.ConnectAsync();
        // Uninstalling first leaves no engine container, whatever earlier tests in the collection
        // did; this answer is ignored.
        await hub.InvokeAsync<string>("UninstallEngine");

        Assert.StartsWith("FAILED:", await hub.InvokeAsync<string>("UninstallEngine"));
        Assert.StartsWith("FAILED:", await hub.InvokeAsync<string>("GetEngineInstallationStatus"));
        Assert.StartsWith("FAILED:", await hub.InvokeAsync<string>("GetEngineLogs", null, null));
    }

    [Fact]
    public async Task BackgroundService_IsInstalledStoppedAndRemoved_ThroughSystemd()
    {
        await using var hub = await fixture.ConnectAsync();

        // "Not Available" means no unit is installed. After InstallBackgroundService writes
        // melvifen.service into the data folder, the systemctl stub reports Running, and after
        // ShutdownBackgroundService it reports Stopped.
        Assert.Equal("Not Available", await hub.InvokeAsync<string>("CheckServiceStatus"));
        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("InstallBackgroundService"));
        Assert.Contains("ExecStart=", File.ReadAllText(Path.Combine(fixture.DataPath, "melvifen.service")));
        Assert.Equal("Running", await hub.InvokeAsync<string>("CheckServiceStatus"));

        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("ShutdownBackgroundService"));
        Assert.Equal("Stopped", await hub.InvokeAsync<string>("CheckServiceStatus"));

        Assert.StartsWith("SUCCESS:", await hub.InvokeAsync<string>("UninstallBackgroundService"));
        Assert.Equal("Not Available", await hub.InvokeAsync<string>("CheckServiceStatus"));
        // A second uninstall finds no unit and fails.
        Assert.StartsWith("FAILED:", await hub.InvokeAsync<string>("UninstallBackgroundService"));
    }

    [Fact]
    public void ClientRegistry_KeepsEachConnectionsNode()
    {
        var auth = new KeycloakAuthService(NullLogger<KeycloakAuthService>.Instance, fixture.StandInUrl, "melvifen", "melvifen-deployer");
        // Only the logger and the auth service are real objects; the registry calls below never
        // touch the null arguments.
        IHubManagerService registry = new HubManagerService(NullLogger<HubManagerService>.Instance, null!, auth, null!, null!, null!, null!);
        var node = Guid.NewGuid();

        registry.AddClient("connection-1", node);
        registry.AddClient("connection-2", Guid.NewGuid());
        Assert.Equal("connection-1", registry.GetNodeConnectionId(node));

        registry.RemoveClientByConnectionId("connection-1");
        // Looking up a node whose connection was removed gives an empty string, not null.
        Assert.Equal("", registry.GetNodeConnectionId(node));

        registry.AddClient("connection-3", node);
        // Removing by node id clears the mapping the same way removing by connection id does.
        registry.RemoveClientByNodeId(node);
        Assert.Equal("", registry.GetNodeConnectionId(node));
    }
}
