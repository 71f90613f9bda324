/*
 * Builds a full-screen Terminal.Gui window with four status labels, two OS-service buttons and a
 * read-only log view. Each time the window is attached to a parent, it subscribes to the frontend
 * log and starts a background refresh. The refresh asks the hub for configuration, OS service
 * status and engine status, then writes the labels on the UI loop through Application.Invoke. A
 * button press runs its hub command off the UI thread, logs the answer, shows it in a message box
 * and refreshes again. Detaching or disposing the window drops the log subscription.
 */
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using Terminal.Gui.App;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace MelviFen.Frontend.Terminal.Windows;

/// <summary>
/// Where every screen leads once the engine runs: who is signed in, the node, the OS service and engine
/// statuses, installing or removing the OS service, and the frontend log.
/// </summary>
public class DashboardWindow : Window
{
    private readonly SignalRFrontendService _signalRService;
    private readonly Label _emailLabel;
    private readonly Label _nodeLabel;
    private readonly Label _serviceLabel;
    private readonly Label _engineLabel;
    private readonly TextView _logView;

    public DashboardWindow(SignalRFrontendService signalRService)
    {
        _signalRService = signalRService;
        Title = "MelviFen - Dashboard";
        X = 0;
        Y = 0;
        Width = Dim.Fill();
        Height = Dim.Fill();

        _emailLabel = new Label { X = 1, Y = 1 };
        _nodeLabel = new Label { X = 1, Y = 2 };
        _serviceLabel = new Label { X = 1, Y = 3 };
        _engineLabel = new Label { X = 1, Y = 4 };

        // Installing the OS service needs administrator/root rights
        var hasAdminRights = !SignalRFrontendService.RequiresAdminPrivileges();
        // Both buttons are always created, but they stay disabled without those rights.
        var installButton = new Button { Text = "Install Service", X = 1, Y = 6, Enabled = hasAdminRights };
        var uninstallButton = new Button { Text = "Uninstall Service", X = Pos.Right(installButton) + 2, Y = 6, Enabled = hasAdminRights };
        installButton.Accepting += (s, e) =>
        {
            // Marking the event handled keeps the accept from going on to other views.
            e.Handled = true;
            RunServiceCommand("Install Service", _signalRService.InstallBackgroundService);
        };
        uninstallButton.Accepting += (s, e) =>
        {
            e.Handled = true;
            RunServiceCommand("Uninstall Service", _signalRService.UninstallBackgroundService);
        };

        _logView = new TextView { X = 1, Y = 8, Width = Dim.Fill(1), Height = Dim.Fill(1), ReadOnly = true };

        Add(_emailLabel, _nodeLabel, _serviceLabel, _engineLabel, installButton, uninstallButton, _logView);

        // Statuses are read, and the log followed, while the dashboard is shown
        SuperViewChanged += (_, _) =>
        {
            // Unsubscribing first means there is at most one handler, however often the window is
            // removed and re-added. A window removed from its parent stays unsubscribed.
            AppLogger.LogAdded -= OnLogAdded;
            if (SuperView == null)
                return;
            AppLogger.LogAdded += OnLogAdded;
            ShowLog();
            Refresh();
        };
    }

    /// <summary>
    /// Moves the work onto the UI loop because entries are also logged from background tasks, such
    /// as Refresh's error path. The new entry itself is ignored, and the whole log is reloaded.
    /// </summary>
    private void OnLogAdded(object? sender, string entry) => Application.Invoke(ShowLog);

    private void ShowLog()
    {
        _logView.Text = AppLogger.GetAllLogs();
        // Scrolls to the end so the newest entry is visible.
        _logView.MoveEnd();
    }

    private void Refresh()
    {
        // Runs off the UI thread because the three hub calls go one after another over the
        // connection. A throw from any of them skips the label update and is only logged.
        Task.Run(async () =>
        {
            try
            {
                var config = await _signalRService.GetConfiguration();
                var service = await _signalRService.CheckServiceStatus();
                var engine = await _signalRService.GetEngineInstallationStatus();
                Application.Invoke(() =>
                {
                    // A null login Email is shown as a restored session.
                    _emailLabel.Text = $"Signed in as: {TerminalLoginWindow.Email ?? "(restored session)"}";
                    _nodeLabel.Text = $"Node:         {config?.NodeId}";
                    _serviceLabel.Text = $"OS service:   {service.Status} ({service.Details})";
                    // Example: an answer of "SUCCESS:running" shows "Engine: running". A FAILED:
                    // answer, such as for a missing container, is shown whole in parentheses.
                    _engineLabel.Text = engine.StartsWith("SUCCESS:")
                        ? $"Engine:       {engine["SUCCESS:".Length..]}"
                        : $"Engine:       not running ({engine})";
                });
            }
            catch (Exception ex)
            {
                AppLogger.LogError($"Dashboard refresh failed: {ex.Message}");
            }
        });
    }

    private void RunServiceCommand(string name, Func<Task<string>> command)
    {
        Program.SendButtonPress($"{name} (DashboardWindow)");
        Task.Run(async () =>
        {
            string response;
            try
            {
                response = await command();
            }
            catch (Exception ex)
            {
                // A thrown call is turned into the same ERROR:-prefixed text the service produces,
                // so the log and the message box handle both the same way.
                response = $"ERROR:{ex.Message}";
            }
            AppLogger.LogInfo($"{name}: {response}");
            Application.Invoke(() =>
            {
                MessageBox.Query(App, name, response, "Ok");
                // Refresh runs after the modal box is dismissed, so the labels show the state
                // after the command.
                Refresh();
            });
        });
    }

    protected override void Dispose(bool disposing)
    {
        // Covers disposal without first being detached. Otherwise only the SuperViewChanged
        // handler would remove the log subscription.
        if (disposing)
            AppLogger.LogAdded -= OnLogAdded;
        base.Dispose(disposing);
    }
}
