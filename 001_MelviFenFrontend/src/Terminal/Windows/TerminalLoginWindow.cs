/*
 * Builds a terminal login form that sends the typed email and password to the SignalR service. On
 * success it asks for the node configuration and swaps itself out of its parent view for the node
 * selection, installer or dashboard window. Every UI change after an awaited call is posted back
 * through Application.Invoke. The constructor subscribes two service events and Dispose removes
 * them, so the window has to be disposed once it leaves the view tree; both navigation branches do
 * this right after removing it.
 */
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;

namespace MelviFen.Frontend.Terminal.Windows;

public class TerminalLoginWindow : Window
{
    private readonly SignalRFrontendService _signalRService;
    private readonly NodeSelectionWindow _nodeSelectionWindow;
    private readonly InstallerWindow _installerWindow;
    private readonly DashboardWindow _dashboardWindow;
    /// <summary>
    /// Holds the address of the last successful login; it is assigned only on the success path, so
    /// it stays null until then.
    /// </summary>
    public static string Email { get; set; } = null!;

    // Event handler references for cleanup
    private readonly EventHandler<string> _tokenRefreshedHandler;
    /// <summary>
    /// Both handlers are kept in fields so Dispose can detach the very same delegate instances; a
    /// new lambda would not match and would leave the window subscribed.
    /// </summary>
    private readonly EventHandler<string> _authFailedHandler;

    public TerminalLoginWindow(SignalRFrontendService signalRService, NodeSelectionWindow nodeSelectionWindow,
        DashboardWindow dashboardWindow, InstallerWindow installerWindow)
    {
        _signalRService = signalRService;
        _nodeSelectionWindow = nodeSelectionWindow;
        _dashboardWindow = dashboardWindow;
        _installerWindow = installerWindow;

        // Subscribe to events with stored references
        _tokenRefreshedHandler = (sender, token) =>
        {
            AppLogger.LogInfo("Token refreshed successfully");
        };
        _signalRService.OnTokenRefreshed += _tokenRefreshedHandler;

        _authFailedHandler = (sender, message) =>
        {
            // Posts the dialog to the UI loop so it works whichever thread raises the event.
            Application.Invoke(() =>
            {
                MessageBox.ErrorQuery(App, "Authentication Error", message, ["Ok"]);
            });
        };
        _signalRService.OnAuthenticationFailed += _authFailedHandler;

        // Shows whichever key is first bound to the Quit command, so the hint follows the current
        // key bindings.
        Title = $"MelviFen Terminal ({Application.KeyBindings.GetFirstFromCommands(Command.Quit)} to quit)";

        // Create labels
        var lblEmail = new Label
        {
            Text = "  Email:",
            X = Pos.Center() - 10,
            Y = Pos.Center() - 2,
            CanFocus = false
        };

        // Create text fields
        var emailText = new TextField
        {
            X = Pos.Right(lblEmail) + 1,
            Y = Pos.Top(lblEmail),
            Width = 20
        };

        // The email label is "  Email:" (8 chars) at center-10 and ends at center-2; this 9-char
        // label starts one column further left, at center-11, so it also ends at center-2 and both
        // fields line up.
        var lblPassword = new Label
        {
            Text = "Password:",
            X = Pos.Left(lblEmail) - 1,
            Y = Pos.Bottom(lblEmail) + 1,
            CanFocus = false
        };

        // Secret masks the typed characters; the field shares the email field's X so the two
        // inputs form one column.
        var passwordText = new TextField
        {
            Secret = true,
            X = Pos.Left(emailText),
            Y = Pos.Top(lblPassword),
            Width = 20
        };

        // Create Button
        var btnLogin = new Button 
        {
            Text = "Login",
            Y = Pos.Bottom(lblPassword) + 1,
            X = Pos.Center(),
            IsDefault = true
        };

        btnLogin.Accepting += (s, e) =>
        {
            // Marks the accept as handled so the default button's Enter press is not processed
            // further.
            e.Handled = true;
            Program.SendButtonPress("Login (Terminal Mode)");
            
            // Disabling blocks a second login while one is in flight; the button is re-enabled on
            // both the result path and the exception path.
            btnLogin.Enabled = false;
            btnLogin.Text = "Logging in...";

            // Both values are read on the UI thread before Task.Run, so the background task never
            // touches the text fields; a null Text becomes an empty string.
            var email = emailText.Text ?? "";
            var password = passwordText.Text ?? "";
            
            // Perform login
            Task.Run(async () =>
            {
                try
                {
                    // Exceptions thrown by the login call land in the catch below, which restores
                    // the button and shows the message.
                    var result = await _signalRService.LoginAsync(email, password);
                    
                    Application.Invoke(() =>
                    {
                        btnLogin.Enabled = true;
                        btnLogin.Text = "Login";
                        
                        if (result.Success)
                        {
                            Program.SendAction("Login Success (Terminal Mode)");
                            Email = email;
                            
                            // Check configuration and navigate
                            Task.Run(async () =>
                            {
                                AppLogger.LogInfo("Checking node configuration after login...");
                                // Declared outside the try so the value stays usable after the
                                // catch has returned early.
                                NodeConfiguration? config;
                                try
                                {
                                    config = await _signalRService.GetConfiguration();
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.LogError($"Node configuration check failed: {ex.Message}");
                                    // On failure the login window stays in place, and the button
                                    // has already been re-enabled above.
                                    Application.Invoke(() => MessageBox.ErrorQuery(App, "Error", $"An unexpected error occurred:\n{ex.Message}", ["Ok"]));
                                    return;
                                }
                                
                                Application.Invoke(() =>
                                {
                                    // A node counts as configured only when NodeId is non-empty
                                    // and differs from "00000000-0000-0000-0000-000000000000", the
                                    // Guid.Empty text.
                                    if (config != null && !string.IsNullOrEmpty(config.NodeId) && config.NodeId != Guid.Empty.ToString())
                                    {
                                        AppLogger.LogInfo($"Node already configured with NodeId: {config.NodeId}, skipping selection");
                                        // Navigate to next window
                                        var parent = SuperView;
                                        // SuperView is captured before Remove because it no longer
                                        // refers to the old parent afterwards; Dispose then
                                        // detaches the two service handlers.
                                        parent?.Remove(this);
                                        Dispose();

                                        // Go to installer/dashboard directly
                                        Task.Run(async () =>
                                        {
                                            // This window is gone: where the check fails, the engine starter still leads on
                                            var installed = false;
                                            try
                                            {
                                                // installed starts false, so a thrown check leaves
                                                // it false and the installer window is the one
                                                // added.
                                                installed = await _signalRService.IsEngineInstalled();
                                            }
                                            catch (Exception ex)
                                            {
                                                AppLogger.LogError($"Engine installation check failed: {ex.Message}");
                                            }
                                            Application.Invoke(() =>
                                            {
                                                // With no parent there is nowhere to place the next
                                                // window, so nothing is shown.
                                                if (parent == null) return;
                                                if (!installed)
                                                    parent.Add(_installerWindow);
                                                else
                                                    parent.Add(_dashboardWindow);
                                            });
                                        });
                                    }
                                    else
                                    {
                                        AppLogger.LogInfo("Node not configured, showing node selection");
                                        // Navigate to node selection
                                        var parent = SuperView;
                                        parent?.Remove(this);
                                        Dispose();

                                        // The selection window is reloaded before it is added to
                                        // the parent that held the login form.
                                        _nodeSelectionWindow.Reload();

                                        parent?.Add(_nodeSelectionWindow);
                                    }
                                });
                            });
                        }
                        else
                        {
                            // With Error null and Details "timeout" the text becomes "Login
                            // failed\n\nDetails: timeout"; an empty Details adds nothing.
                            var errorMessage = result.Error ?? "Login failed";
                            if (!string.IsNullOrEmpty(result.Details))
                            {
                                errorMessage += $"\n\nDetails: {result.Details}";
                            }
                            MessageBox.ErrorQuery(App, "Login Failed", errorMessage, ["Ok"]);
                            // The reported action falls back to "Unknown error", unlike the
                            // dialog, which falls back to "Login failed".
                            Program.SendAction($"Login Failed: {result.Error ?? "Unknown error"}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Reached when the login call throws; the button state is restored on the UI
                    // loop, just as on the normal result path.
                    Program.SendAction($"Login Exception: {ex.Message}");
                    Application.Invoke(() =>
                    {
                        btnLogin.Enabled = true;
                        btnLogin.Text = "Login";
                        MessageBox.ErrorQuery(App, "Error", $"An unexpected error occurred:\n{ex.Message}", ["Ok"]);
                    });
                }
            });
        };

        Add(lblEmail, emailText, lblPassword, passwordText, btnLogin);
        
        // Set initial focus
        emailText.SetFocus();
    }

    protected override void Dispose(bool disposing)
    {
        // Handlers are detached only on an explicit dispose, because the service object outlives
        // this window.
        if (disposing)
        {
            // Unsubscribe from events to prevent memory leaks
            _signalRService.OnTokenRefreshed -= _tokenRefreshedHandler;
            _signalRService.OnAuthenticationFailed -= _authFailedHandler;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs the same configuration check and navigation as the inline flow after login, but
    /// exceptions from GetConfiguration or IsEngineInstalled propagate out of the tasks instead of
    /// being logged or shown.
    /// </summary>
    private async Task CheckConfigurationAndNavigate()
    {
        AppLogger.LogInfo("Checking node configuration after login...");
        var config = await _signalRService.GetConfiguration();
        
        Application.Invoke(() =>
        {
            // Uses the same configured-node test as the login handler: a non-empty NodeId that is
            // not the all-zero Guid text.
            if (config != null && !string.IsNullOrEmpty(config.NodeId) && config.NodeId != Guid.Empty.ToString())
            {
                AppLogger.LogInfo($"Node already configured with NodeId: {config.NodeId}, skipping selection");
                // Navigate to next window
                var parent = SuperView;
                // The parent is captured before removal so the background check can still add the
                // next window to it.
                parent?.Remove(this);
                Dispose();

                // Go to installer/dashboard directly
                Task.Run(async () => 
                {
                    var installed = await _signalRService.IsEngineInstalled();
                    Application.Invoke(() =>
                    {
                        // If the window had no parent, nothing is added.
                        if (parent == null) return;
                        if (!installed)
                            parent.Add(_installerWindow);
                        else
                            parent.Add(_dashboardWindow);
                    });
                });
            }
            else
            {
                AppLogger.LogInfo("Node not configured, showing node selection");
                // Navigate to node selection
                var parent = SuperView;
                parent?.Remove(this);
                Dispose();

                // The selection window is reloaded before being placed where the login form was.
                _nodeSelectionWindow.Reload();

                parent?.Add(_nodeSelectionWindow);
            }
        });
    }
}
