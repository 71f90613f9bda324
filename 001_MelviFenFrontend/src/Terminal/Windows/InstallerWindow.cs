/*
 * Shows a start screen that asks the backend, through the SignalR frontend service, whether the
 * engine is installed, and lets the user start it if it is not. The constructor lays out the
 * labels and button and launches a background status check. An installed engine sends the user
 * straight to the dashboard; otherwise the start button is enabled. Pressing the button disables
 * it, runs a spinner and calls InstallEngine on a worker task, then posts the outcome back to the
 * UI thread. Background work changes views only through Application.Invoke, and the spinner is
 * stopped before the button is re-enabled or the view is swapped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Gui.App;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using ButtonView = Terminal.Gui.Views.Button;
using LabelView = Terminal.Gui.Views.Label;
using MessageBoxView = Terminal.Gui.Views.MessageBox;
using WindowView = Terminal.Gui.Views.Window;

namespace MelviFen.Frontend.Terminal.Windows;

public class InstallerWindow : WindowView
{
    private readonly SignalRFrontendService _signalRService;
    private readonly DashboardWindow _dashboardWindow;
    private LabelView _statusLabel;
    private LabelView _spinnerLabel;
    private ButtonView _installButton;
    /// <summary>
    /// Null whenever no spinner is running; StartSpinner replaces it, and StopSpinner cancels,
    /// disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _spinnerCancellationTokenSource;

    public InstallerWindow(SignalRFrontendService signalRService, DashboardWindow dashboardWindow)
    {
        _signalRService = signalRService;
        _dashboardWindow = dashboardWindow;
        Title = "MelviFen - Engine Starter";

        var description = new LabelView
        {
            Text = "Start the Node Engine on this machine.",
            X = Pos.Center(),
            Y = Pos.Center() - 3,
            CanFocus = false
        };

        _statusLabel = new LabelView
        {
            Text = "Checking engine status...",
            X = Pos.Center(),
            Y = Pos.Center() - 2,
            CanFocus = false
        };

        _spinnerLabel = new LabelView
        {
            Text = "",
            X = Pos.Center(),
            Y = Pos.Center() - 1,
            CanFocus = false
        };

        // Starts disabled so no start can be requested until the initial status check below has
        // finished, whether that check succeeded or failed.
        _installButton = new ButtonView
        {
            Text = "Start Node Engine",
            X = Pos.Center(),
            Y = Pos.Center() + 1,
            IsDefault = true,
            Enabled = false
        };

        _installButton.Accepting += (s, e) =>
        {
            // Marks the accept event as handled. The button is disabled at once so a second press
            // cannot start a second install while this one runs.
            e.Handled = true;
            Program.SendButtonPress("Start Node Engine (InstallerWindow)");
            _installButton.Enabled = false;
            _installButton.Text = "Starting...";
            _statusLabel.Text = "Starting engine. This might take some time...";
            
            StartSpinner();

            // The install call runs off the UI thread so the spinner keeps turning; nothing in
            // this task touches views except through Application.Invoke.
            Task.Run(async () =>
            {
                try
                {
                    var response = await _signalRService.InstallEngine();

                    string title;
                    string message;
                    bool success;

                    // The reply is a prefixed string. For example, "SUCCESS:Engine ready" gives
                    // the title "Node Engine Started", the message "Engine ready" and success
                    // true. "FAILED:" and "ERROR:" replies keep the text after the prefix and
                    // count as failure.
                    if (response != null && response.StartsWith("SUCCESS:"))
                    {
                        title = "Node Engine Started";
                        message = response.Substring("SUCCESS:".Length);
                        success = true;
                    }
                    else if (response != null && response.StartsWith("FAILED:"))
                    {
                        title = "Failed to Start Node Engine";
                        message = response.Substring("FAILED:".Length);
                        success = false;
                    }
                    else if (response != null && response.StartsWith("ERROR:"))
                    {
                        title = "Node Engine Start Error";
                        message = response.Substring("ERROR:".Length);
                        success = false;
                    }
                    else
                    {
                        // Any other reply is shown whole. Success here uses a case-insensitive
                        // match, so "success, restarted" counts as success even though it missed
                        // the case-sensitive "SUCCESS:" branch; null shows "Unknown response" as a
                        // failure.
                        title = "Node Engine Start Result";
                        message = response ?? "Unknown response";
                        success = response != null && response.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase);
                    }

                    Application.Invoke(() =>
                    {
                        // The spinner is stopped and the button restored before any dialog opens,
                        // and the button comes back on both outcomes so the user can retry.
                        StopSpinner();
                        _installButton.Text = "Start Node Engine";
                        _installButton.Enabled = true;

                        _statusLabel.Text = success
                            ? "Engine started successfully."
                            : "Engine start did not complete.";

                        // The success dialog is modal, so the switch to the dashboard happens only
                        // after the user closes it.
                        if (success)
                        {
                            MessageBoxView.Query(App, title, message, "Ok");
                            NavigateToDashboard();
                        }
                        else
                        {
                            MessageBoxView.ErrorQuery(App, title, message, "Ok");
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An exception from the service call restores the button the same way a failed
                    // reply does, and shows the exception message in both the status label and an
                    // error dialog.
                    Application.Invoke(() =>
                    {
                        StopSpinner();
                        _installButton.Text = "Start Node Engine";
                        _installButton.Enabled = true;
                        _statusLabel.Text = $"Error: {ex.Message}";

                        MessageBoxView.ErrorQuery(App, "Start Node Engine Error", ex.Message, "Ok");
                    });
                }
            });
        };

        Add(description, _statusLabel, _spinnerLabel, _installButton);

        // Started from the constructor, so it can finish before or after the window is shown; its
        // result decides between redirecting and enabling the start button.
        Task.Run(async () =>
        {
            try
            {
                var installed = await _signalRService.IsEngineInstalled();

                Application.Invoke(() =>
                {
                    if (installed)
                    {
                        _statusLabel.Text = "Engine already running/installed. Redirecting...";
                        NavigateToDashboard();
                    }
                    else
                    {
                        _statusLabel.Text = "Engine not running/installed.";
                        _installButton.Enabled = true;
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed check still enables the button, leaving the choice to the user, with
                // the error in the status label.
                Application.Invoke(() =>
                {
                    _statusLabel.Text = $"Status check failed: {ex.Message}";
                    _installButton.Enabled = true;
                });
            }
        });
    }

    private void StartSpinner()
    {
        // Any earlier spinner is stopped first so only one animation loop owns the label and the
        // token source field.
        StopSpinner();
        _spinnerCancellationTokenSource = new CancellationTokenSource();
        var token = _spinnerCancellationTokenSource.Token;

        // Each loop turn posts one frame to the UI thread and then waits 200 ms. Cancelling the
        // token makes the delay throw, which ends the task instead of waiting out the interval.
        Task.Run(async () =>
        {
            var spinnerChars = new[] { "|", "/", "-", "\\" };
            int index = 0;
            while (!token.IsCancellationRequested)
            {
                Application.Invoke(() =>
                {
                    // The token is checked again inside the callback so a frame queued just before
                    // StopSpinner does not overwrite the cleared label. The index goes 0,1,2,3,0,
                    // so the frames cycle through |, /, - and \.
                    if (_spinnerLabel != null && !token.IsCancellationRequested)
                    {
                        _spinnerLabel.Text = spinnerChars[index];
                        index = (index + 1) % spinnerChars.Length;
                    }
                });
                await Task.Delay(200, token);
            }
        }, token);
    }

    private void StopSpinner()
    {
        _spinnerCancellationTokenSource?.Cancel();
        _spinnerCancellationTokenSource?.Dispose();
        _spinnerCancellationTokenSource = null;
        
        // The label is cleared through Application.Invoke, so it runs on the UI thread like the
        // animation frames.
        Application.Invoke(() =>
        {
            if (_spinnerLabel != null)
            {
                _spinnerLabel.Text = "";
            }
        });
    }

    private void NavigateToDashboard()
    {
        // Swaps this window for the dashboard inside the same parent view. When the window has no
        // SuperView yet, both calls are skipped, and only the spinner is stopped.
        StopSpinner();
        var parent = SuperView;
        parent?.Remove(this);
        parent?.Add(_dashboardWindow);
    }
}
