using MelviFen.Frontend.Services;
using MelviFen.Shared.Settings;
using Microsoft.Extensions.Options;

namespace MelviFen.Tests;

/// <summary>
/// The frontend's SignalRFrontendService against the running service, as the windows call it.
/// </summary>
[Collection("service")]
public class FrontendServiceTests(ServiceFixture fixture)
{
    private async Task<SignalRFrontendService> StartFrontendAsync()
    {
        var frontend = new SignalRFrontendService(Options.Create(new Settings { SignalRHubUrl = fixture.HubUrl }));
        await frontend.StartAsync(CancellationToken.None);
        Assert.True(await frontend.WaitForConnectionReadyAsync(TimeSpan.FromSeconds(10)));
        return frontend;
    }

    [Fact]
    public async Task Login_SignsInWithTheRightPasswordOnly()
    {
        var frontend = await StartFrontendAsync();

        var wrong = await frontend.LoginAsync("alice@example.com", "wrong-password");
        Assert.False(wrong.Success);
        Assert.False(frontend.IsAuthenticated);

        var right = await frontend.LoginAsync("alice@example.com", "alice-password");
        Assert.True(right.Success);
        Assert.True(frontend.IsAuthenticated);
        Assert.False(string.IsNullOrEmpty(frontend.AccessToken));
        Assert.True(await frontend.CheckAuthStatusAsync());
        await frontend.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task ShutdownCommand_StopsTheService_AndTheSessionIsRestoredAfterARestart()
    {
        var frontend = await StartFrontendAsync();
        Assert.True((await frontend.LoginAsync("bob@example.com", "bob-password")).Success);

        await frontend.SendShutdownCommandAsync();
        Assert.True(await fixture.ServiceExitedAsync());
        await frontend.StopAsync(CancellationToken.None);

        await fixture.StartServiceAsync();
        var restarted = await StartFrontendAsync();
        Assert.True(await restarted.TryRestoreSessionAsync());
        Assert.False(string.IsNullOrEmpty(restarted.AccessToken));
        await restarted.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task NodeSelection_ConfiguresTheNode_ThenTheEngineStarts()
    {
        var frontend = await StartFrontendAsync();
        var nodeId = Guid.NewGuid().ToString();

        Assert.False(await frontend.ConfigureWithDeploymentIntentAsync("not-a-node-id"));
        Assert.True(await frontend.ConfigureWithDeploymentIntentAsync(nodeId));
        Assert.Equal(nodeId, (await frontend.GetConfiguration())!.NodeId);

        Assert.StartsWith("SUCCESS:", await frontend.InstallEngine());
        Assert.True(await frontend.IsEngineInstalled());
        var status = await frontend.CheckServiceStatus();
        Assert.Equal(ServiceStatusType.NotRunning, status.Status);
        Assert.Equal("Not Available", status.Details);
        await frontend.StopAsync(CancellationToken.None);
    }
}
