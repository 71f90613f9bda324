/*
 * Wraps a SignalR client connection to the background service's hub and turns each hub command
 * into a typed call. StartAsync starts a retry loop in the background that keeps trying to connect
 * until it succeeds, then completes a one-time signal that WaitForConnectionReadyAsync waits on.
 * The three sign-in calls share InvokeAuthAsync, which parses the hub's JSON answer and stores
 * success and token in IsAuthenticated and AccessToken. TokenRefreshed pushes from the hub update
 * those same two properties and are passed on as events. Other commands hand back the hub's string
 * answers, and several of them parse those answers further.
 */
using System.Text.Json;
using MelviFen.Frontend.Logging;
using MelviFen.Shared;
using MelviFen.Shared.Models;
using MelviFen.Shared.Settings;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MelviFen.Frontend.Services;

/// <summary>
/// The frontend's connection to the background service's local hub: every command goes there.
/// </summary>
public class SignalRFrontendService : IHostedService
{
    private readonly HubConnection _connection;
    /// <summary>
    /// Set once, by the first successful connect. RunContinuationsAsynchronously stops
    /// WaitForConnectionReadyAsync's continuation from running inline on the connecting loop.
    /// </summary>
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by StopAsync to end the retry loop. ConnectAsync uses this token, not the one
    /// passed to StartAsync.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    public event EventHandler<string>? OnTokenRefreshed;
    public event EventHandler<string>? OnAuthenticationFailed;

    public bool IsAuthenticated { get; private set; }
    public string? AccessToken { get; private set; }

    public SignalRFrontendService(IOptions<Settings> settings)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(settings.Value.SignalRHubUrl)
            .WithAutomaticReconnect()
            .Build();

        // The hub pushes this when the service refreshes the token. The new token replaces
        // AccessToken and marks the session authenticated before subscribers are told.
        _connection.On<string>("TokenRefreshed", token =>
        {
            AccessToken = token;
            IsAuthenticated = true;
            OnTokenRefreshed?.Invoke(this, token);
        });
        // This handler only logs and forwards the message. IsAuthenticated and AccessToken keep
        // their values until the next sign-in call.
        _connection.On<string>("AuthenticationFailed", message =>
        {
            AppLogger.LogWarning($"Authentication failed: {message}");
            OnAuthenticationFailed?.Invoke(this, message);
        });
    }

    /// <summary>
    /// True where the process lacks the administrator/root rights that installing the OS service needs
    /// </summary>
    public static bool RequiresAdminPrivileges() => !Environment.IsPrivilegedProcess;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Not awaited, so host startup is not held up while the service may still be starting.
        // Callers use WaitForConnectionReadyAsync to learn when the hub can be used.
        _ = ConnectAsync(_stopping.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Connects to the service's hub, waiting for the service where it has not started yet
    /// </summary>
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Retries once a second until connected. Once StopAsync has requested cancellation, the
        // catch filter no longer matches, so the exception escapes and the loop ends.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _connection.StartAsync(cancellationToken);
                AppLogger.LogInfo("Connected to the background service");
                // Releases WaitForConnectionReadyAsync. Later drops and reconnects are handled by
                // WithAutomaticReconnect and do not reset this signal.
                _connected.TrySetResult();
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                AppLogger.LogWarning($"Background service not reachable yet: {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancels first, so a retry loop still waiting in Task.Delay stops before the connection
        // is disposed under it.
        _stopping.Cancel();
        await _connection.DisposeAsync();
    }

    public async Task<bool> WaitForConnectionReadyAsync(TimeSpan timeout)
    {
        // Waits for whichever comes first, but the answer comes from the live connection state. A
        // connection that dropped after its first connect therefore reports false even though the
        // signal is set. Example: with a 5 second timeout and the service down, this returns false
        // after 5 seconds.
        await Task.WhenAny(_connected.Task, Task.Delay(timeout));
        return _connection.State == HubConnectionState.Connected;
    }

    public async Task<KeycloakLoginResult> LoginAsync(string email, string password)
    {
        // Email and password travel to the hub as one encrypted string. The service's Login
        // command decrypts it with the same LoginDataProtector.
        var result = await InvokeAuthAsync("Login", LoginDataProtector.Encrypt(email, password));
        AppLogger.LogInfo($"Login for {email}: {(result.Success ? "signed in" : result.Error)}");
        return result;
    }

    public async Task<bool> TryRestoreSessionAsync() => (await InvokeAuthAsync("RestoreSession")).Success;

    public async Task<bool> CheckAuthStatusAsync() => (await InvokeAuthAsync("CheckAuthStatus")).Success;

    /// <summary>
    /// Shared by Login, RestoreSession and CheckAuthStatus. The hub answers with a serialized
    /// KeycloakLoginResult whose Success and AccessToken overwrite the local state. A failed check
    /// therefore clears AccessToken, because failure results carry no token.
    /// </summary>
    private async Task<KeycloakLoginResult> InvokeAuthAsync(string command, params object[] arguments)
    {
        var json = await _connection.InvokeCoreAsync<string>(command, arguments);
        var result = JsonSerializer.Deserialize<KeycloakLoginResult>(json)!;
        IsAuthenticated = result.Success;
        AccessToken = result.AccessToken;
        return result;
    }

    /// <summary>
    /// Returns null when the hub's JSON is the literal null. Otherwise only the properties whose
    /// names match the service's settings JSON are filled.
    /// </summary>
    public async Task<NodeConfiguration?> GetConfiguration() =>
        JsonSerializer.Deserialize<NodeConfiguration>(await _connection.InvokeAsync<string>("GetConfiguration"));

    public async Task<bool> ConfigureWithDeploymentIntentAsync(string nodeId)
    {
        var response = await _connection.InvokeAsync<string>("ConfigureWithDeploymentIntent", nodeId);
        AppLogger.LogInfo($"Configure node {nodeId}: {response}");
        // The service answers "SUCCESS:Configuration saved", or text starting with FAILED: or
        // ERROR:. Only the prefix is checked.
        return response.StartsWith("SUCCESS:");
    }

    /// <summary>
    /// The hub answers with bool.ToString(), which is "True" or "False", and bool.Parse reads that
    /// back.
    /// </summary>
    public async Task<bool> IsEngineInstalled() => bool.Parse(await _connection.InvokeAsync<string>("IsEngineInstalled"));

    public Task<string> InstallEngine() => _connection.InvokeAsync<string>("InstallEngine");

    public Task<string> GetEngineInstallationStatus() => _connection.InvokeAsync<string>("GetEngineInstallationStatus");

    public Task<string> InstallBackgroundService() => _connection.InvokeAsync<string>("InstallBackgroundService");

    public Task<string> UninstallBackgroundService() => _connection.InvokeAsync<string>("UninstallBackgroundService");

    /// <summary>
    /// Maps the service's text onto three states. Exactly "Running" becomes Running, and other
    /// answers such as "Stopped" or "Not Available" become NotRunning. A call that throws, for
    /// example on a dropped connection, becomes Error with the exception message.
    /// </summary>
    public async Task<ServiceStatusInfo> CheckServiceStatus()
    {
        try
        {
            var status = await _connection.InvokeAsync<string>("CheckServiceStatus");
            return new ServiceStatusInfo
            {
                Status = status == "Running" ? ServiceStatusType.Running : ServiceStatusType.NotRunning,
                Details = status
            };
        }
        catch (Exception ex)
        {
            return new ServiceStatusInfo { Status = ServiceStatusType.Error, Details = ex.Message };
        }
    }

    public async Task SendShutdownCommandAsync()
    {
        // Returns quietly when not connected, so calling this while shutting down, after the
        // service is already gone, does not throw.
        if (_connection.State != HubConnectionState.Connected)
            return;
        var response = await _connection.InvokeAsync<string>("Shutdown");
        AppLogger.LogInfo($"Shutdown command sent: {response}");
    }
}
