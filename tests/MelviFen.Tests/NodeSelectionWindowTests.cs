/*
 * Runs the node selection window inside a Terminal.Gui application on the ANSI driver, lets a
 * background task pick a node the way a user would, then checks the list and the configured node.
 * Application.Run blocks this thread, so the driver task does all of its interaction through
 * Application.Invoke and ends the run in its finally block.
 */
using MelviFen.Frontend.Terminal.Windows;
using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.Views;

namespace MelviFen.Tests;

/// <summary>
/// NodeSelectionWindow run by Terminal.Gui's ANSI driver without a terminal, against the portal stand-in and the service.
/// </summary>
[Collection("service")]
public class NodeSelectionWindowTests(ServiceFixture fixture)
{
    [Fact]
    public async Task ListsOnlyRegisteredNodes_AndSelectNodeConfiguresTheChosenOne()
    {
        var frontend = await fixture.StartFrontendAsync();
        Assert.True((await frontend.LoginAsync("alice@example.com", "alice-password")).Success);

        Application.Init("ansi");
        var dashboard = new DashboardWindow(frontend);
        var window = new NodeSelectionWindow(frontend, dashboard, new InstallerWindow(frontend, dashboard), fixture.FrontendSettings);
        var nodes = window.SubViews.OfType<ListView>().Single();
        // Adding the window to a plain top Window gives it a SuperView. The driver task waits for
        // that SuperView to become null, which shows the window has closed.
        var top = new Window();
        top.Add(window);
        window.Reload();

        var driver = Task.Run(async () =>
        {
            try
            {
                // Polls up to 100 × 100 ms until Reload has filled the list with the signed-in
                // user's two nodes.
                for (var i = 0; i < 100 && nodes.Source?.Count != 2; i++)
                    await Task.Delay(100);
                Application.Invoke(() =>
                {
                    // Runs on the application's main loop: index 1 selects the second node, and
                    // the window's single Button is accepted as if it were pressed.
                    nodes.SelectedItem = 1;
                    window.SubViews.OfType<Button>().Single().InvokeCommand(Command.Accept);
                });
                for (var i = 0; i < 100 && window.SuperView != null; i++)
                    await Task.Delay(100);
            }
            finally
            {
                // This runs even when a step fails, so Application.Run always returns and the test
                // cannot hang.
                Application.Invoke(() => Application.RequestStop());
            }
        });
        Application.Run(top);
        Application.Shutdown();
        await driver;

        Assert.Equal(2, nodes.Source!.Count);
        Assert.Null(window.SuperView);
        // The id expected for the item at index 1 of the signed-in user's node list.
        Assert.Equal("9c2e8a47-61b3-4f0d-a5c8-2e7b4d9f1a02", (await frontend.GetConfiguration())!.NodeId);
        await frontend.StopAsync(CancellationToken.None);
    }
}
