/*
 * Exposes the background service's commands to SignalR clients. Each hub method passes its
 * arguments to IHubManagerService and returns that service's answer unchanged. Connect and
 * disconnect events keep the manager's map from connection ids to node ids up to date, so a node's
 * connection can be found by node id.
 */
using MelviFen.Service.Services;
using Microsoft.AspNetCore.SignalR;

namespace MelviFen.Service.Hubs;

/// <summary>
/// The local hub the frontend talks to: each method is the IHubManagerService command of the same name.
/// </summary>
public class MelviFenHub : Hub
{
    private readonly IHubManagerService _hubManagerService;

    public MelviFenHub(IHubManagerService hubManagerService)
    {
        _hubManagerService = hubManagerService;
    }

    public override Task OnConnectedAsync()
    {
        // A missing or unparsable NodeId header, or no HTTP context, registers the client under
        // Guid.Empty. The frontend's connection sends no such header, so it is stored under
        // Guid.Empty.
        var nodeIdHeader = Context.GetHttpContext()?.Request.Headers["NodeId"].ToString();
        _hubManagerService.AddClient(Context.ConnectionId, Guid.TryParse(nodeIdHeader, out var nodeId) ? nodeId : Guid.Empty);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Removes only this connection's entry. Other connections registered under the same node
        // id stay.
        _hubManagerService.RemoveClientByConnectionId(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Method names are the command strings clients invoke, so renaming one breaks calls such as
    /// the frontend's "Login" or "GetConfiguration".
    /// </summary>
    public Task<string> TestGpu() => _hubManagerService.TestGpu();
    public Task<string> GetGpuInfo() => _hubManagerService.GetGpuInfo();
    public Task<string> Login(string encryptedLoginData) => _hubManagerService.Login(encryptedLoginData);
    public Task<string> RefreshToken() => _hubManagerService.RefreshToken();
    public Task<string> Logout(string encryptedLogoutData) => _hubManagerService.Logout(encryptedLogoutData);
    public Task<string> CheckAuthStatus() => _hubManagerService.CheckAuthStatus();
    public Task<string> RestoreSession() => _hubManagerService.RestoreSession();
    public Task<string> Ping() => _hubManagerService.Ping();
    public Task<string> Shutdown() => _hubManagerService.Shutdown();
    public Task<string> ShutdownBackgroundService() => _hubManagerService.ShutdownBackgroundService();
    public Task<string> InstallBackgroundService() => _hubManagerService.InstallBackgroundService();
    public Task<string> UninstallBackgroundService() => _hubManagerService.UninstallBackgroundService();
    public Task<string> CheckServiceStatus() => _hubManagerService.CheckServiceStatus();
    public Task<string> InstallEngine() => _hubManagerService.InstallEngine();
    public Task<string> GetEngineInstallationStatus() => _hubManagerService.GetEngineInstallationStatus();
    public Task<string> IsEngineInstalled() => _hubManagerService.IsEngineInstalled();
    public Task<string> UninstallEngine() => _hubManagerService.UninstallEngine();
    public Task<string> GetEngineLogs(DateTime? startDateTime, DateTime? endDateTime) => _hubManagerService.GetEngineLogs(startDateTime, endDateTime);
    public Task<string> Configure(string configurationJson) => _hubManagerService.Configure(configurationJson);
    public Task<string> ConfigureWithDeploymentIntent(string nodeIdStr) => _hubManagerService.ConfigureWithDeploymentIntent(nodeIdStr);
    public Task<string> EnableAutoUpdate() => _hubManagerService.EnableAutoUpdate();
    public Task<string> DisableAutoUpdate() => _hubManagerService.DisableAutoUpdate();
    /// <summary>
    /// The one synchronous method: the settings JSON is returned directly rather than as a task.
    /// </summary>
    public string GetConfiguration() => _hubManagerService.GetConfiguration();
}
