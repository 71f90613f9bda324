/*
 * Keeps this node connected to the portal's SignalR deployer hub and answers the calls the portal
 * makes on it. StartAsync launches a background loop that checks every ten seconds for a
 * configured NodeId and connects once one exists. After the first successful connection the loop
 * ends, and SignalR's automatic reconnect takes over. Each incoming hub method goes through
 * HandleMessageAsync, which resolves PortalSignals from a fresh DI scope, runs the call and turns
 * any exception into a failed PortalResult. StopAsync ends the loop, waits for it, then stops and
 * disposes the connection.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using MelviFen.Service.Models;
using MelviFen.Service.Signals;
using MelviFen.Shared.Models;
using MelviFen.Shared.Settings;

namespace MelviFen.Service.Services;

public class PortalSignalRService : IHostedService, IDisposable
{
    private readonly ILogger<PortalSignalRService> _logger;
    private HubConnection? _hubConnection;
    /// <summary>
    /// Guards ConnectToHubAsync against overlapping attempts; it is reset in a finally block, so a
    /// failed attempt does not block later ones.
    /// </summary>
    private bool _isConnecting;
    private IOptionsMonitor<Settings> _settings;
    private readonly KeycloakAuthService _authService;
    private PeriodicTimer? _nodeIdCheckTimer;
    private IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// The service owns this token rather than using StartAsync's token, because that one only
    /// covers startup while the loop must run until StopAsync.
    /// </summary>
    private readonly CancellationTokenSource _stoppingCts = new();
    private Task? _connectLoop;

    public PortalSignalRService(
        ILogger<PortalSignalRService> logger,
        IOptionsMonitor<Settings> settings,
        KeycloakAuthService authService,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _settings = settings;
        _authService = authService;
        _scopeFactory = scopeFactory;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _nodeIdCheckTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));

        // The loop is stored but not awaited, so host startup is not held up waiting for a NodeId
        // or a reachable portal.
        _connectLoop = WaitForNodeIdAndConnectAsync(_stoppingCts.Token);
    }

    private async Task WaitForNodeIdAndConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _nodeIdCheckTimer!.WaitForNextTickAsync(cancellationToken))
            {
                // CurrentValue is read on every tick, so a NodeId that appears in the monitored
                // settings after startup is picked up on the next tick.
                if (!string.IsNullOrWhiteSpace(_settings.CurrentValue.NodeId))
                {
                    if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                    {
                        // A failed attempt is logged inside ConnectToHubAsync and leaves the
                        // connection unconnected, so the next tick retries. For example, failures
                        // at 10 s and 20 s lead to a third try at 30 s.
                        await ConnectToHubAsync(cancellationToken);
                    }

                    if (_hubConnection?.State == HubConnectionState.Connected)
                    {
                        // Once connected, the loop's job is done; later drops are handled by
                        // WithAutomaticReconnect, which in SignalR only covers connections that
                        // started successfully.
                        _nodeIdCheckTimer.Dispose();
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in WaitForNodeIdAndConnectAsync");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Disposing the timer makes a pending WaitForNextTickAsync return false, and cancelling
        // the token stops an in-progress connect. Awaiting the loop, which catches its own
        // exceptions, ensures no new connection is built after the teardown below.
        _nodeIdCheckTimer?.Dispose();
        _stoppingCts.Cancel();
        if (_connectLoop != null) await _connectLoop;

        if (_hubConnection == null) return;

        try
        {
            await _hubConnection.StopAsync(cancellationToken);
            await _hubConnection.DisposeAsync();
            _hubConnection = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop and dispose SignalR connection");
        }
    }

    private async Task ConnectToHubAsync(CancellationToken cancellationToken)
    {
        if (_isConnecting) return;
        _isConnecting = true;

        try
        {
            // Any earlier connection is disposed first, so its events and handlers do not linger
            // beside the new one.
            if (_hubConnection != null) await _hubConnection.DisposeAsync();
            _hubConnection = null;

            var hubUrl = $"{_settings.CurrentValue.PortalBaseUrl}/signalr/deployer-hub";

            _hubConnection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    // The NodeId header identifies this node to the hub. The token provider is
                    // called by the client when it connects and reconnects, so a token is fetched
                    // from the auth service each time.
                    options.Headers.Add("NodeId", _settings.CurrentValue.NodeId);
                    options.AccessTokenProvider = async () => await _authService.GetTokenAsync();
                })
                .WithAutomaticReconnect(new InfiniteRetryPolicy()) // HubConnection scheduled reconnection mechanism
                .Build();

            // Events and handlers are attached before StartAsync, so a hub call arriving right
            // after the connection opens is not missed.
            _hubConnection.Reconnecting += OnReconnecting;
            _hubConnection.Reconnected += OnReconnected;
            _hubConnection.Closed += OnClosed;

            RegisterSignalHandlers(_hubConnection);

            await _hubConnection.StartAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to SignalR hub");
        }
        finally
        {
            _isConnecting = false;
        }
    }

    private Task OnReconnecting(Exception? ex)
    {
        return Task.CompletedTask;
    }

    private Task OnReconnected(string? connectionId)
    {
        return Task.CompletedTask;
    }

    private Task OnClosed(Exception? ex)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps each hub method name the portal invokes to the matching PortalSignals call, and the
    /// PortalResult returned becomes the invocation's result.
    /// </summary>
    private void RegisterSignalHandlers(HubConnection connection)
    {
        // GetLogs //
        connection.On<PortalResult<string>>("GetLogs", async () =>
        {
            return await HandleMessageAsync<PortalSignals, string>("Received GetLogs", handler => handler.GetLogsAsync());
        });

        // UpdateDeployerSettings
        connection.On<UpdateSettingsDto, PortalResult<UpdateSettingsDto>>("UpdateNodeDeployerSettings", async (updateSettingsDto) =>
        {
            return await HandleMessageAsync<PortalSignals, UpdateSettingsDto>("Received UpdateNodeDeployerSettings",
                handler => handler.UpdateNodeDeployerSettings(updateSettingsDto));
        });

        // GetDeployerSettings
        connection.On<PortalResult<UpdateSettingsDto>>("GetNodeDeployerSettings", async () =>
        {
            return await HandleMessageAsync<PortalSignals, UpdateSettingsDto>("ReceivedGetNodeDeployerSettings",
                handler => handler.GetNodeDeployerSettings());
        });

        // CheckServiceStatus //
        connection.On<PortalResult<string>>("CheckServiceStatus", async () =>
        {
            return await HandleMessageAsync<PortalSignals, string>("Received CheckServiceStatus", handler => handler.CheckServiceStatus());
        });

        // InstallEngine //
        connection.On<PortalResult<string>>("InstallEngine", async () =>
        {
            return await HandleMessageAsync<PortalSignals, string>("Received InstallEngine", handler => handler.InstallEngine());
        });

        // UninstallEngine //
        connection.On<PortalResult<string>>("UninstallEngine", async () =>
        {
            return await HandleMessageAsync<PortalSignals, string>("Received UninstallEngine", handler => handler.UninstallEngine());
        });

        // GetEngineInstallationStatus //
        connection.On<PortalResult<string>>("GetEngineInstallationStatus", async () =>
        {
            return await HandleMessageAsync<PortalSignals, string>("Received GetEngineInstallationStatus", handler => handler.GetEngineInstallationStatus());
        });

        // GetEngineLogs //
        connection.On<DateTime?, DateTime?, PortalResult<string>>("GetEngineLogs",
            async (DateTime? startDateTime, DateTime? endDateTime) =>
            {
                return await HandleMessageAsync<PortalSignals, string>(
                    $"Received GetEngineLogs with startDateTime: {startDateTime}, endDateTime: {endDateTime}",
                    handler => handler.GetEngineLogs(startDateTime,  endDateTime));
            });
    }

    /// <summary>
    /// Uses a new async DI scope per message, so the handler's scoped dependencies are fresh for
    /// each call and are disposed when it ends. Any exception is logged with the same message and
    /// returned as PortalResult.Fail with its text instead of being thrown to SignalR.
    /// </summary>
    private async Task<PortalResult> HandleMessageAsync<THandler, T>(string logMessage,
        Func<THandler, Task<PortalResult>> action)
    {
        try
        {
            _logger.LogInformation("{LogMessage}", logMessage);
            await using var scope = _scopeFactory.CreateAsyncScope();
            var handler = scope.ServiceProvider.GetRequiredService<THandler>();
            return await action(handler);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogMessage} failed", logMessage);
            return PortalResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Same flow as the overload above, for handlers returning PortalResult&lt;T&gt;, so a failure
    /// still has the typed result shape.
    /// </summary>
    private async Task<PortalResult<T>> HandleMessageAsync<THandler, T>(string logMessage,
        Func<THandler, Task<PortalResult<T>>> action)
    {
        try
        {
            _logger.LogInformation("{LogMessage}", logMessage);
            await using var scope = _scopeFactory.CreateAsyncScope();
            var handler = scope.ServiceProvider.GetRequiredService<THandler>();
            return await action(handler);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogMessage} failed", logMessage);
            return PortalResult<T>.Fail(ex.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            _hubConnection?.StopAsync().GetAwaiter().GetResult();
            _hubConnection?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _hubConnection = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing SignalR connection");
        }
    }
}
/// <summary>
/// Reconnect policy: it never returns null, so SignalR never gives up, and each attempt waits one
/// minute. For example, after a drop the tries come about 1, 2 and 3 minutes later, and so on.
/// </summary>
public class InfiniteRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromMinutes(1);
    }
}
