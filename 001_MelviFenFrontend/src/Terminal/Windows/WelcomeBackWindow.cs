/*
 * Shows a welcome screen with an animated "Loading" label, then after two seconds replaces itself
 * in its parent view with the next window. One timer redraws the dots every 500 ms, and a one-shot
 * timer fetches the node configuration through the SignalR service. A configured node goes on to
 * an engine-installed check that picks the dashboard or installer window; any other node gets the
 * node selection window. The timers run callbacks off the UI thread, so every view change goes
 * through Application.Invoke.
 */
using Microsoft.Extensions.DependencyInjection;
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using Terminal.Gui.App;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace MelviFen.Frontend.Terminal.Windows;

public class WelcomeBackWindow : Window
{
    /// <summary>
    /// Resolves the next window only at transition time, so that window is not built until it is
    /// needed.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly SignalRFrontendService _signalRService;
    private readonly Label _welcomeLabel;
    private readonly Label _loadingLabel;
    private readonly Timer _loadingTimer;
    private readonly Timer _transitionTimer;
    /// <summary>
    /// Only the loading timer callback changes this value.
    /// </summary>
    private int _loadingDots = 0;

    public WelcomeBackWindow(
        IServiceProvider serviceProvider,
        SignalRFrontendService signalRService)
    {
        _serviceProvider = serviceProvider;
        _signalRService = signalRService;

        Title = "MelviFen";

        // Welcome message
        _welcomeLabel = new Label
        {
            Text = "Welcome Back!",
            X = Pos.Center(),
            Y = Pos.Center() - 2,
            CanFocus = false
        };

        // Loading indicator
        _loadingLabel = new Label
        {
            Text = "Loading",
            X = Pos.Center(),
            Y = Pos.Center(),
            CanFocus = false
        };

        Add(_welcomeLabel, _loadingLabel);

        // Animate loading dots
        _loadingTimer = new Timer(_ =>
        {
            // Cycles 0, 1, 2, 3, 0, so the label reads "Loading", "Loading.", "Loading..",
            // "Loading..." and then starts over.
            _loadingDots = (_loadingDots + 1) % 4;
            var dots = new string('.', _loadingDots);
            Application.Invoke(() =>
            {
                _loadingLabel.Text = $"Loading{dots}";
            });
        }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(500));

        // Check config and transition after 2 seconds
        _transitionTimer = new Timer(_ =>
        {
            // Fires once, 2000 ms after construction, because its period is Infinite; the async
            // work keeps the awaited calls off the timer callback.
            Task.Run(async () =>
            {
                AppLogger.LogInfo("Checking node configuration...");
                var config = await _signalRService.GetConfiguration();
                
                Application.Invoke(() =>
                {
                    // Treats the node as configured only when a config came back with a NodeId
                    // that is non-empty and not the text of Guid.Empty.
                    if (config != null && !string.IsNullOrEmpty(config.NodeId) && config.NodeId != Guid.Empty.ToString())
                    {
                        AppLogger.LogInfo($"Node already configured with NodeId: {config.NodeId}, checking engine installation state");
                        // Check if engine is installed and route to appropriate window
                        Task.Run(async () =>
                        {
                            var installed = await _signalRService.IsEngineInstalled();
                            Application.Invoke(() =>
                            {
                                // Captures SuperView before Remove so the replacement can still be
                                // added to the same parent; with no parent, the next window is
                                // resolved but never shown.
                                var parent = SuperView;
                                parent?.Remove(this);
                                // Disposing the window also disposes both timers through the
                                // override below, which ends the dot animation.
                                Dispose();

                                if (installed)
                                {
                                    var dashboardWindow = _serviceProvider.GetRequiredService<DashboardWindow>();
                                    parent?.Add(dashboardWindow);
                                }
                                else
                                {
                                    var installerWindow = _serviceProvider.GetRequiredService<InstallerWindow>();
                                    parent?.Add(installerWindow);
                                }
                            });
                        });
                    }
                    else
                    {
                        AppLogger.LogInfo("Node not configured, showing node selection");
                        // Go to node selection
                        var nodeSelectionWindow = _serviceProvider.GetRequiredService<NodeSelectionWindow>();
                        var parent = SuperView;
                        parent?.Remove(this);
                        Dispose();
                        // Reloads the selection window before attaching it, because the same
                        // resolved instance may be shown again.
                        nodeSelectionWindow.Reload();
                        parent?.Add(nodeSelectionWindow);
                    }
                });
            });
        }, null, 2000, System.Threading.Timeout.Infinite);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the timers only on an explicit Dispose, not during finalization, which stops
        // further ticks from calling back into a removed window.
        if (disposing)
        {
            _loadingTimer?.Dispose();
            _transitionTimer?.Dispose();
        }
        base.Dispose(disposing);
    }
}
