/*
 * Lets a signed-in user pick one of their registered nodes, then routes to the dashboard or to the
 * engine starter. Reload resets the screen and calls LoadNodesAsync. That method waits for
 * authentication, fetches the user's nodes from the portal with a bearer token, keeps those whose
 * status id is 1 and fills the list. The select button maps the highlighted row to the same index
 * in the filtered list and asks the SignalR service to configure that node. On success it replaces
 * this window with the dashboard when the engine is installed, or with InstallerWindow otherwise.
 * Background results reach the views only through Application.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Terminal.Gui.App;
using Terminal.Gui.ViewBase;
using Terminal.Gui.Views;
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using MelviFen.Shared.Settings;
using ButtonView = Terminal.Gui.Views.Button;
using LabelView = Terminal.Gui.Views.Label;
using WindowView = Terminal.Gui.Views.Window;

namespace MelviFen.Frontend.Terminal.Windows;

public class NodeSelectionWindow : WindowView
{
    private readonly SignalRFrontendService _signalRService;
    private readonly DashboardWindow _dashboardWindow;
    private readonly InstallerWindow _installerWindow;
    /// <summary>
    /// Created by this window and used only for the node list request in LoadNodesAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly Settings _settings;
    private ListView _nodeListView;
    private LabelView _statusLabel;
    private ButtonView _selectButton;
    /// <summary>
    /// Filtered nodes in the same order as the list rows, so a row index is also an index here. It
    /// stays empty until a load succeeds, and each successful load replaces it whole.
    /// </summary>
    private List<NodeDetailsDto> _nodes = new List<NodeDetailsDto>();

    public NodeSelectionWindow(
        SignalRFrontendService signalRService,
        DashboardWindow dashboardWindow,
        InstallerWindow installerWindow,
        IOptions<Settings> settings)
    {
        _signalRService = signalRService;
        _dashboardWindow = dashboardWindow;
        _installerWindow = installerWindow;
        _httpClient = new HttpClient();
        _settings = settings.Value;

        Title = "MelviFen - Node Selection";

        // Make window full screen
        X = 0;
        Y = 0;
        Width = Dim.Fill();
        Height = Dim.Fill();

        InitializeComponents();
    }

    private void InitializeComponents()
    {
        var titleLabel = new LabelView
        {
            Text = "Which node do you want to install?",
            X = Pos.Center(),
            Y = Pos.Center() - 4,
            CanFocus = false
        };

        _statusLabel = new LabelView
        {
            Text = "Loading your nodes...",
            X = Pos.Center(),
            Y = Pos.Center() - 2,
            CanFocus = false
        };

        // Center the node list
        _nodeListView = new ListView();
        _nodeListView.X = Pos.Center();
        _nodeListView.Y = Pos.Center() + 1;
        // Fixed at 60 columns by 4 rows, however many nodes load.
        _nodeListView.Width = 60;
        _nodeListView.Height = 4;

        // Kept in a local so the handler can restore the original caption after showing
        // "Configuring...".
        var buttonText = "Select Node";
        _selectButton = new ButtonView
        {
            Text = buttonText,
            X = Pos.Center(),
            Y = Pos.Center() + 3,
            IsDefault = true,
            Enabled = false
        };

        // Use Accepting event instead of Action for proper button press handling
        _selectButton.Accepting += (s, e) =>
        {
            AppLogger.LogInfo("Select button clicked!");
            AppLogger.LogInfo($"ComboBox SelectedItem: {_nodeListView.SelectedItem}");
            AppLogger.LogInfo($"Nodes count: {_nodes.Count}");
            
            e.Handled = true;
            
            // SelectedItem is nullable; with no selection the comparison is false and the warning
            // branch logs instead. With 3 nodes, only rows 0 to 2 pass, and they index straight
            // into _nodes.
            if (_nodeListView.SelectedItem >= 0 && _nodeListView.SelectedItem < _nodes.Count)
            {
                var selectedNode = _nodes[_nodeListView.SelectedItem.Value];
                AppLogger.LogInfo($"Node selected via button: {selectedNode.Name} (Id: {selectedNode.Id})");

                // Disable button while processing
                _selectButton.Enabled = false;
                // Disabled during the call so repeated presses cannot configure the node twice.
                _selectButton.Text = "Configuring...";

                // Call API to configure with deployment intent
                Task.Run(async () =>
                {
                    // The node id is sent in its GUID string form. Only a true result moves on;
                    // false leaves this window in place with an error message.
                    var success = await _signalRService.ConfigureWithDeploymentIntentAsync(selectedNode.Id.ToString());

                    // Update UI on main thread
                    Application.Invoke(() =>
                    {
                        // The button is restored on both outcomes before branching.
                        _selectButton.Enabled = true;
                        _selectButton.Text = buttonText;

                        if (success)
                        {
                            // Remove NodeSelectionWindow first, then add DashboardWindow or InstallerWindow
                            var parent = this.SuperView;
                            parent?.Remove(this);
                            // Check engine installed to decide target
                            Task.Run(async () =>
                            {
                                // An installed engine leads to the dashboard, and any other answer
                                // leads to the installer window.
                                var installed = await _signalRService.IsEngineInstalled();
                                Application.Invoke(() =>
                                {
                                    parent?.Add(installed ? _dashboardWindow : _installerWindow);
                                });
                            });
                        }
                        else
                        {
                            _statusLabel.Text = "Failed to configure node. Please try again.";
                            _statusLabel.X = Pos.Center();
                        }
                    });
                });
            }
            else
            {
                AppLogger.LogWarning($"Invalid selection: SelectedItem={_nodeListView.SelectedItem}, Count={_nodes.Count}");
            }
        };

        Add(titleLabel, _statusLabel, _nodeListView, _selectButton);
    }

    /// <summary>
    /// Resets the screen to its loading state and starts a fresh fetch. The reset is posted to the
    /// UI thread, while LoadNodesAsync is called directly and runs on the calling thread up to its
    /// first await.
    /// </summary>
    public void Reload()
    {
        // Ensure UI updates happen on the main thread
        Application.Invoke(() =>
        {
            if (_statusLabel != null)
            {
                _statusLabel.Text = "Loading your nodes...";
                _statusLabel.X = Pos.Center();
            }
            if (_selectButton != null)
            {
                _selectButton.Enabled = false;
            }
            if (_nodeListView != null)
            {
                // An empty source clears rows from an earlier load, so the old list is not shown
                // while the new one is pending.
                _nodeListView.SetSource(new ObservableCollection<string>(new List<string>()));
            }
        });
        
        LoadNodesAsync();
    }

    private async Task LoadNodesAsync()
    {
        try
        {
            AppLogger.LogInfo("Loading user-owned nodes...");
            
            // Wait a bit for authentication to complete if needed
            // Retry up to 10 times with 200ms delay (total up to 2 seconds)
            for (int i = 0; i < 10; i++)
            {
                if (_signalRService.IsAuthenticated && !string.IsNullOrEmpty(_signalRService.AccessToken))
                {
                    break;
                }
                await Task.Delay(200);
            }
            
            // TrimEnd removes trailing slashes, so a base ending in "/" still yields a single
            // slash before "node/user-owned".
            string url = _settings.PortalBaseUrl.TrimEnd('/') + "/node/user-owned";
            AppLogger.LogInfo($"Fetching nodes from: {url}");

            // Ensure we have an access token before making the request
            if (!_signalRService.IsAuthenticated || string.IsNullOrEmpty(_signalRService.AccessToken))
            {
                // First tries to restore a saved session, and asks for an auth status check only
                // if that fails. The condition is then tested again, and the load stops with an
                // error label if the service is still not authenticated.
                var recovered = await _signalRService.TryRestoreSessionAsync();
                if (!recovered)
                {
                    await _signalRService.CheckAuthStatusAsync();
                }

                if (!_signalRService.IsAuthenticated || string.IsNullOrEmpty(_signalRService.AccessToken))
                {
                    Application.Invoke(() =>
                    {
                        _statusLabel.Text = "Error: Not authenticated. Please login again.";
                    });
                    AppLogger.LogError("Cannot load nodes - not authenticated");
                    return;
                }
            }

            // The token is attached to this request message rather than to the client's default
            // headers.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _signalRService.AccessToken);

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();

            AppLogger.LogInfo($"Response Status: {response.StatusCode}");
            AppLogger.LogInfo($"Response Body: {responseContent}");

            if (response.IsSuccessStatusCode)
            {
                // Case-insensitive matching lets camelCase JSON properties bind to these
                // PascalCase DTOs. A malformed body throws and is handled by the catch below.
                var wrapper = JsonSerializer.Deserialize<ApiResponseWrapper<List<NodeDetailsDto>>>(
                    responseContent,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // Only a wrapper flagged Success with a non-null payload counts. Success false or
                // a missing SuccessObject shows the unsuccessful-response error.
                if (wrapper?.Success == true && wrapper.SuccessObject != null)
                {
                    List<NodeDetailsDto> allNodes = wrapper.SuccessObject;
                    AppLogger.LogInfo($"Loaded {allNodes.Count} total nodes");

                    // Filter nodes where Status.Id = 1 (registered nodes)
                    _nodes = allNodes.Where(n => n.Status?.Id == 1).ToList();
                    AppLogger.LogInfo($"Filtered to {_nodes.Count} registered nodes (Status.Id = 1)");

                    // Use Application.Invoke to ensure UI updates happen on the main thread
                    Application.Invoke(() =>
                    {
                        if (_nodes.Count > 0)
                        {
                            // Row text is "<id>  -  <name>", built in _nodes order, so row i names
                            // _nodes[i].
                            var nodeNames = _nodes.Select(n => $"{n.Id}  -  {n.Name}").ToList();

                            _nodeListView.SetSource(new ObservableCollection<string>(nodeNames));
                            _selectButton.Enabled = true;

                            _statusLabel.Text = $"Found {_nodes.Count} registered node(s). Select one to continue:";
                            
                            // Center the status label
                            _statusLabel.X = Pos.Center();
                        }
                        else
                        {
                            // An empty filtered list keeps the button disabled, so no selection
                            // can be submitted.
                            _statusLabel.Text = "No registered nodes found for your account.";

                            // Center the simplified message
                            _statusLabel.X = Pos.Center();
                            _selectButton.Enabled = false;
                        }
                    });
                }
                else
                {
                    Application.Invoke(() =>
                    {
                        _statusLabel.Text = "Error: API returned unsuccessful response";
                        _statusLabel.X = Pos.Center();
                    });
                    AppLogger.LogError("API returned unsuccessful response");
                }
            }
            else
            {
                // A non-success HTTP status shows its code in the label and logs the response
                // body.
                Application.Invoke(() =>
                {
                    _statusLabel.Text = $"Error: Failed to load nodes ({response.StatusCode})";
                    _statusLabel.X = Pos.Center();
                });
                AppLogger.LogError($"Failed to load nodes: {response.StatusCode} - {responseContent}");
            }
        }
        catch (Exception ex)
        {
            // Network, deserialization and other exceptions all end here; the list and button keep
            // the state Reload gave them.
            Application.Invoke(() =>
            {
                _statusLabel.Text = $"Error loading nodes: {ex.Message}";
                _statusLabel.X = Pos.Center();
            });
            AppLogger.LogError($"Exception loading nodes: {ex.Message}");
        }
    }
}

// DTOs for deserializing the /node/user-owned response (standard wrapper)
public class ApiResponseWrapper<T>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Success and SuccessObject are the only members read here; Id, Error and Params are bound but
    /// not used.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<object>? Params { get; set; }
    public T? SuccessObject { get; set; }
}

public class NodeDetailsDto
{
    /// <summary>
    /// Id is shown in the rows and sent for configuration, Name is shown next to it, and Status.Id
    /// decides whether the node is listed.
    /// </summary>
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Name { get; set; } = "";
    public string PublicUrl { get; set; } = "";
    public UserDto? User { get; set; }
    public EnumerationDto? Status { get; set; }
    public NodeVersionDto? NodeVersion { get; set; }
    public bool IsUploadApprovalRequired { get; set; }
}

public class UserDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}

public class EnumerationDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public class NodeVersionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string VersionTag { get; set; } = "";
    public string RepoTag { get; set; } = "";
    public bool Available { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class NodeConfigurationDto
{
    public Guid NodeId { get; set; }
    public string ComputeFingerpintEndpoint { get; set; } = "";
    public string NodeKeycloackClientSecret { get; set; } = "";
    public string MinioPassword { get; set; } = "";
    public string BrokerClientPassword { get; set; } = "";
    public string ServiceProvider { get; set; } = "";
    public string GitlabExperimentsPath { get; set; } = "";
    public string GitlabAccessTokenForDvc { get; set; } = "";
    public string GitlabOAuthToken { get; set; } = "";
    public string SentryDns { get; set; } = "";
    public string SentryEnvironment { get; set; } = "";
    public string Timezone { get; set; } = "";
}
