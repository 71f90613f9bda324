/*
 * Drives SignalRFrontendService, as the windows call it, against the service process that
 * ServiceFixture starts. That process is shared with the other "service" collection tests, so each
 * test starts, signs in and stops its own frontend. One test shuts the service down and restarts
 * it to check that the saved session survives. Another runs the real frontend program and ends it
 * with SIGTERM.
 */
using System.Diagnostics;
using MelviFen.Frontend.Services;

namespace MelviFen.Tests;

/// <summary>
/// The frontend's SignalRFrontendService against the running service, as the windows call it.
/// </summary>
[Collection("service")]
public class FrontendServiceTests(ServiceFixture fixture)
{
    [Fact]
    public async Task Login_SignsInWithTheRightPasswordOnly()
    {
        var frontend = await fixture.StartFrontendAsync();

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
        var frontend = await fixture.StartFrontendAsync();
        // Signing in first leaves a saved session in the data folder, which TryRestoreSessionAsync
        // on the restarted service must find.
        Assert.True((await frontend.LoginAsync("bob@example.com", "bob-password")).Success);

        // As the frontend exits: the shutdown command, then its connection closes (else it reconnects and holds the server open)
        await frontend.SendShutdownCommandAsync();
        await frontend.StopAsync(CancellationToken.None);
        Assert.True(await fixture.ServiceExitedAsync());

        // StartServiceAsync returns only after a hub connection succeeds, so the new frontend can
        // connect at once.
        await fixture.StartServiceAsync();
        var restarted = await fixture.StartFrontendAsync();
        Assert.True(await restarted.TryRestoreSessionAsync());
        Assert.False(string.IsNullOrEmpty(restarted.AccessToken));
        await restarted.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Sigterm_StopsTheTerminalUI_AndTheProgramExits()
    {
        var log = Path.Combine(fixture.DataPath, "frontend.log");
        // Counts occurrences of " screen" in frontend.log. Splitting a text that holds n
        // occurrences gives n+1 pieces, so two logged screens give three pieces and a count of 2.
        int ScreensShown() => File.Exists(log) ? File.ReadAllText(log).Split(" screen").Length - 1 : 0;
        var shown = ScreensShown();
        using var frontend = fixture.StartFrontendProgram();
        // Waits up to 150 × 200 ms = 30 s for a screen line beyond those logged by earlier runs,
        // then one more second before sending the signal.
        for (var i = 0; i < 150 && ScreensShown() == shown; i++)
            await Task.Delay(200);
        await Task.Delay(1000);

        // Sends SIGTERM through the kill command. A graceful exit must finish within 20 s with
        // exit code 0, and if it doesn't the process is killed so it does not outlive the test.
        Process.Start("kill", ["-TERM", frontend.Id.ToString()]).WaitForExit();
        var exited = frontend.WaitForExit(TimeSpan.FromSeconds(20));
        if (!exited)
            frontend.Kill();
        Assert.True(exited);
        Assert.Equal(0, frontend.ExitCode);
        // Its shutdown command may have stopped the service
        if (await fixture.ServiceExitedAsync())
            await fixture.StartServiceAsync();
    }

    [Fact]
    public async Task NodeSelection_ConfiguresTheNode_ThenTheEngineStarts()
    {
        var frontend = await fixture.StartFrontendAsync();
        var nodeId = Guid.NewGuid().ToString();

        // A node id that is not a GUID is refused with false. The GUID that follows is accepted
        // and read back from GetConfiguration.
        Assert.False(await frontend.ConfigureWithDeploymentIntentAsync("not-a-node-id"));
        Assert.True(await frontend.ConfigureWithDeploymentIntentAsync(nodeId));
        Assert.Equal(nodeId, (await frontend.GetConfiguration())!.NodeId);

        // InstallEngine goes through the docker stub that ServiceFixture puts on PATH. No
        // background service was installed, so the status is NotRunning with the details "Not
        // Available".
        Assert.StartsWith("SUCCESS:", await frontend.InstallEngine());
        Assert.True(await frontend.IsEngineInstalled());
        var status = await frontend.CheckServiceStatus();
        Assert.Equal(ServiceStatusType.NotRunning, status.Status);
        Assert.Equal("Not Available", status.Details);
        await frontend.StopAsync(CancellationToken.None);
    }
}
