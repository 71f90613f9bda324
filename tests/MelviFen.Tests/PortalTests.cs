using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace MelviFen.Tests;

/// <summary>
/// The portal's commands, sent to the running service through the portal stand-in's command call.
/// </summary>
[Collection("service")]
public class PortalTests(ServiceFixture fixture)
{
    private readonly HttpClient _http = new();

    private async Task<string> ConnectedNodeAsync()
    {
        // Configuring a new GUID node id is what gets the service to connect to the portal hub.
        // This local connection is disposed as soon as the call returns.
        await using (var hub = await fixture.ConnectAsync())
            await hub.InvokeAsync<string>("ConfigureWithDeploymentIntent", Guid.NewGuid().ToString());

        for (var i = 0; i < 150; i++, await Task.Delay(200))
        {
            var nodes = await _http.GetFromJsonAsync<string[]>($"{fixture.StandInUrl}/nodes");
            if (nodes!.Length > 0)
                return nodes[0];
        }
        throw new TimeoutException("The node did not connect to the portal stand-in");
    }

    private async Task<JsonElement> SendAsync(string nodeId, string command, params object?[] arguments)
    {
        var response = await _http.PostAsJsonAsync($"{fixture.StandInUrl}/nodes/{nodeId}/{command}", arguments);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The PortalResult arrives with camelCase names (success, value). The whole JSON text is
        // used as the failure message.
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("value");
    }

    [Fact]
    public async Task GetLogs_ZipsTheLogsAndSettings()
    {
        File.WriteAllText(Path.Combine(fixture.DataPath, "frontend.log"), "frontend started");
        var node = await ConnectedNodeAsync();

        // GetLogs returns the zip archive as a base64 string.
        var zip = Convert.FromBase64String((await SendAsync(node, "GetLogs")).GetString()!);

        using var archive = new ZipArchive(new MemoryStream(zip));
        // The archive must hold exactly these three files, compared after sorting by name. The
        // frontend.log written above makes sure that entry exists.
        Assert.Equal(["appsettings.json", "frontend.log", "service.log"], archive.Entries.Select(e => e.Name).Order());
    }

    [Fact]
    public async Task UpdateNodeDeployerSettings_IsSavedAndComesBackFromGetNodeDeployerSettings()
    {
        var node = await ConnectedNodeAsync();

        var updated = await SendAsync(node, "UpdateNodeDeployerSettings", new { DeployVersion = "3.0.0", DebugMode = true });
        Assert.Equal("3.0.0", updated.GetProperty("deployVersion").GetString());
        // This substring check relies on the service writing the file indented, with a space after
        // each colon.
        Assert.Contains("\"DeployVersion\": \"3.0.0\"", fixture.ReadSettingsFile());

        var settings = await SendAsync(node, "GetNodeDeployerSettings");
        Assert.Equal("3.0.0", settings.GetProperty("deployVersion").GetString());
        Assert.True(settings.GetProperty("debugMode").GetBoolean());
    }

    [Fact]
    public async Task EngineCommands_StartReportLogAndRemoveTheEngine()
    {
        var node = await ConnectedNodeAsync();

        Assert.StartsWith("SUCCESS:", (await SendAsync(node, "InstallEngine")).GetString());
        Assert.Equal("SUCCESS:running", (await SendAsync(node, "GetEngineInstallationStatus")).GetString());
        // The two nulls fill GetEngineLogs' two time parameters as JSON nulls. ServiceHubTests
        // passes DateTimes in the same positions.
        Assert.Contains("engine ready", (await SendAsync(node, "GetEngineLogs", null, null)).GetString());
        Assert.StartsWith("SUCCESS:", (await SendAsync(node, "UninstallEngine")).GetString());
        Assert.StartsWith("FAILED:", (await SendAsync(node, "GetEngineInstallationStatus")).GetString());
    }

    [Fact]
    public async Task CheckServiceStatus_AnswersFromTheNode()
    {
        var node = await ConnectedNodeAsync();

        Assert.Equal("Not Available", (await SendAsync(node, "CheckServiceStatus")).GetString());
    }
}
