using Terminal.Gui.App;
using Terminal.Gui.Input;
using Terminal.Gui.Drivers;
using Terminal.Gui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Terminal.Gui.Configuration;
using Velopack;
using MelviFen.Frontend.Logging;
using MelviFen.Frontend.Services;
using MelviFen.Frontend.Terminal.Windows;
using MelviFen.Shared.Settings;
using MelviFen.Shared.Utilities;

namespace MelviFen.Frontend;

class Program
{
    private static IServiceProvider? _serviceProvider;
    // Signal handlers stay registered only while their registrations are alive
    private static readonly List<PosixSignalRegistration> _signalRegistrations = new();

    public static async Task Main(string[] args)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Runs before anything else in Main so Velopack can handle its install and update hook
            // invocations, which may end the process, before the app does any work.
            VelopackApp.Build().Run();
        }
        // Must run before the host is built: appsettings.json is loaded from the application base
        // path with optional: false, so Build throws if no copy ends up there.
        MoveAppSettingsOutside();
        // Registered first so an early Ctrl+C or signal is still caught. Before the service
        // provider is set, GracefulShutdownAsync finds no service, and StopTerminalUI exits the
        // process because the UI is not initialised yet.
        SetupCleanupHandlers();
        CheckAdminPrivileges();
        AppLogger.LogInfo("MelviFen Frontend started.");
        
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;

        // Enable VT sequence processing on Windows Console before Terminal.Gui Init
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ConsoleFix.EnableVirtualTerminal();
        }

        var builder = Host.CreateApplicationBuilder(args);
        Configure(builder);
        // Configure services first
        ConfigureServices(builder.Services);
        // Host logging is silenced so nothing writes to the console underneath the terminal UI.
        // App messages go through AppLogger instead.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.None);
        
        // This file is added after Configure registered the Settings lambda. That still works
        // because the lambda reads builder.Configuration only when the options are first resolved.
        builder.Configuration.SetBasePath(Utilities.GetApplicationBasePath());
        builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
        var host = builder.Build();
        _serviceProvider = host.Services;

        // Start the hosted service in the background
        var hostTask = host.RunAsync();

        // Resolved now: a signal may stop and dispose the host while the UI runs
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

        // Start the terminal UI
        await RunTerminalUI(host.Services);

        // When UI exits, stop the host gracefully (only if not already stopping)
        lifetime.StopApplication();

        // Wait for host to finish shutdown (with timeout)
        await Task.WhenAny(hostTask, Task.Delay(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Move appsettings.json from binary directory to target directory (if it exists).
    /// This allows appsettings.json to persist across deployments and have priority at runtime,
    /// while keeping binary directory clean during deployment.
    /// </summary>
    private static void MoveAppSettingsOutside()
    {
        // Any failure here is only printed and startup continues. The required config load later
        // decides whether the app can start.
        try
        {
            var binDir = AppContext.BaseDirectory;
            var targetDir = Utilities.GetApplicationBasePath();
            var binAppSettings = Path.Combine(binDir, "appsettings.json");
            var targetAppSettings = Path.Combine(targetDir, "appsettings.json");

            // Ensure target directory exists
            Directory.CreateDirectory(targetDir);

            // Check if appsettings.json exists in binary directory
            if (!File.Exists(binAppSettings))
                return;

            // If target already exists, never overwrite it (it's the source of truth)
            if (File.Exists(targetAppSettings))
                return;

            try
            {
                // Move file from binary to target directory (first run only)
                File.Move(binAppSettings, targetAppSettings);
            }
            catch (IOException ex)
            {
                Console.WriteLine($"IO error while moving appsettings.json: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"Permission error while moving appsettings.json: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Unexpected error moving appsettings.json: {ex.Message}");
        }
    }

    /// <summary>
    /// Check if application has admin privileges and log warning if not.
    /// </summary>
    private static void CheckAdminPrivileges()
    {
        // Per the messages below, true means the process is not elevated. Startup continues either
        // way.
        var requiresAdmin = SignalRFrontendService.RequiresAdminPrivileges();
        
        if (requiresAdmin)
        {
            AppLogger.LogWarning("Application requires administrator/root privileges for full functionality.");
            AppLogger.LogWarning("Service installation/uninstallation features will not be available.");
            AppLogger.LogWarning("Please run the application as administrator/root to access all features.");
        }
        else
        {
            AppLogger.LogInfo("Running with administrator/root privileges - all features available.");
        }
    }
    
    private static async Task RunTerminalUI(IServiceProvider serviceProvider)
    {
        var hasSession = false;
        
        // Get SignalR service and ensure it's fully initialized
        var signalRService = serviceProvider.GetRequiredService<SignalRFrontendService>();
        
        // Wait for SignalR service to be ready before starting UI
        AppLogger.LogInfo("Waiting for SignalR service to be ready...");
        // Waits up to 15 seconds, then starts the UI even if the connection is not ready.
        await WaitForSignalRServiceReady(signalRService);
        AppLogger.LogInfo("SignalR service is ready, starting UI...");
        
        // Check if we should restore session
        try
        {
            AppLogger.LogInfo("Attempting to restore session...");
            // Any failure counts as no session, so the login screen is shown.
            hasSession = await signalRService.TryRestoreSessionAsync();
            AppLogger.LogInfo($"Session restoration result: {hasSession}");
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Error during session restoration: {ex.Message}");
        }
        
        // Initialize Terminal.Gui with light theme
        global::Terminal.Gui.Configuration.ConfigurationManager.RuntimeConfig = """
                                             {
                                               "Theme": "Light"
                                             }
                                             """;
        global::Terminal.Gui.Configuration.ConfigurationManager.Enable(ConfigLocations.All);
        Application.Init();
        
        // Add ESC and Ctrl+C key handler to request a graceful shutdown (the terminal UI reads Ctrl+C as a key, not a signal)
        Application.KeyDown += async (sender, key) =>
        {
            if (key.KeyCode == KeyCode.Esc || key == Key.C.WithCtrl)
            {
                AppLogger.LogInfo($"{key} pressed — graceful shutdown");
                // Blocks the UI thread for at most 5 seconds. The UI stops whether or not the
                // shutdown command completed.
                GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
                if (key == Key.C.WithCtrl) Application.RequestStop(); // Esc is the quit key: it stops the UI itself
            }
        };
        
        // Create single window that will contain all content
        var topWindow = new Window();
        
        // Show appropriate initial screen
        if (hasSession)
        {
            AppLogger.LogInfo("Session restored successfully, showing welcome back screen");
            // Windows are transient, so each resolve builds a new instance.
            var welcomeWindow = serviceProvider.GetRequiredService<WelcomeBackWindow>();
            topWindow.Add(welcomeWindow);
        }
        else
        {
            AppLogger.LogInfo("No session to restore, showing login screen");
            var loginWindow = serviceProvider.GetRequiredService<TerminalLoginWindow>();
            topWindow.Add(loginWindow);
        }
        
        // Run the application
        Application.Run(topWindow);
        // Restores the console after Run returns, whichever way the UI was stopped.
        Application.Shutdown();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        AppLogger.LogInfo("Using SignalR communication mode");
        // A single instance serves as both the injectable service and the hosted service, so the
        // UI and the host share one connection. AddHostedService<SignalRFrontendService>() would
        // create a second instance.
        services.AddSingleton<SignalRFrontendService>();
        services.AddHostedService(sp => sp.GetRequiredService<SignalRFrontendService>());
        
        // Add window services
        services.AddTransient<TerminalLoginWindow>();
        services.AddTransient<WelcomeBackWindow>();
        services.AddTransient<NodeSelectionWindow>();
        services.AddTransient<InstallerWindow>();
        services.AddTransient<DashboardWindow>();
    }

    private static void SetupCleanupHandlers()
    {
        // Normal Shutdown (Windows / Linux)
        Console.CancelKeyPress += (sender, e) =>
        {
            // Without this the process ends as soon as the handler returns. Instead, the UI is
            // stopped and Main finishes.
            e.Cancel = true; // tunda exit supaya bisa cleanup

            AppLogger.LogInfo("Application termination requested (Ctrl+C)");

            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            StopTerminalUI();
        };

        // Process Exit (Coverage Broad)
        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            AppLogger.LogInfo("MelviFen Frontend stopping gracefully...");
            // Several handlers may fire for one exit, for example SIGTERM followed by ProcessExit,
            // so the shutdown command can be sent more than once.
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
        };

        // Crash Handler
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            AppLogger.LogError($"Unhandled exception: {e.ExceptionObject}");
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
        };

        // Linux / Unix Signals
        _signalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            AppLogger.LogInfo("SIGTERM received (Docker stop/systemd)");
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            StopTerminalUI();
            // Suppresses the default termination. StopTerminalUI ends the UI so Main can finish
            // its own shutdown.
            ctx.Cancel = true;
        }));

        _signalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx =>
        {
            AppLogger.LogInfo("SIGINT received");
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            StopTerminalUI();
            ctx.Cancel = true;
        }));

        _signalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGHUP, ctx =>
        {
            AppLogger.LogInfo("SIGHUP received (terminal hangup)");
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
            StopTerminalUI();
            ctx.Cancel = true;
        }));

        // SYSTEM / WINDOWS SERVICE
        // Service Stop / Restart
        AssemblyLoadContext.Default.Unloading += ctx =>
        {
            AppLogger.LogInfo("Assembly unloading");
        };

        // Domain Unload
        AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
        {
            AppLogger.LogInfo("Domain unload event");
            GracefulShutdownAsync().Wait(TimeSpan.FromSeconds(5));
        };
    }

    /// <summary>
    /// Ends the terminal UI after a termination request; before the UI runs, the process exits at once
    /// </summary>
    private static void StopTerminalUI()
    {
        // Signal handlers run off the UI thread, so the stop request is marshalled through Invoke.
        if (Application.Initialized)
            Application.Invoke(() => Application.RequestStop());
        else
            Environment.Exit(0);
    }

    /// <summary>
    /// Never throws: errors are logged, and "stopped" is logged even when sending fails.
    /// </summary>
    private static async Task GracefulShutdownAsync()
    {
        try
        {
            // Send shutdown command to background service if connected
            var signalRService = _serviceProvider?.GetService<SignalRFrontendService>();
            if (signalRService != null)
            {
                AppLogger.LogInfo("Sending shutdown command to background service...");
                await signalRService.SendShutdownCommandAsync();
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Error during graceful shutdown: {ex.Message}");
        }
        finally
        {
            AppLogger.LogInfo("MelviFen Frontend stopped.");
        }
    }

    private static void Configure(HostApplicationBuilder builder)
    {
        // Each value comes from the environment variable first, then the Settings section, then a
        // default. For example, ASPNETCORE_ENVIRONMENT unset and no section value gives
        // "Development".
        builder.Services.Configure<Settings>(options =>
        {
            var section = builder.Configuration.GetSection("Settings");
            options.AspNetCoreEnvironment 
                = Utilities.GetEnvironmentVarAllTargets("ASPNETCORE_ENVIRONMENT")
                ?? section.GetValue<string>(nameof(Settings.AspNetCoreEnvironment))
                ?? "Development";

            options.NodeId
                = Utilities.GetEnvironmentVarAllTargets("RCN_ID")
                ?? section.GetValue<string>(nameof(Settings.NodeId))
                ?? "";

            options.SignalRHubUrl
                = Utilities.GetEnvironmentVarAllTargets("SIGNAL_SERVER_URL")
                ?? section.GetValue<string>(nameof(Settings.SignalRHubUrl))
                ?? "";
            
            options.DeployVersion  
                = Utilities.GetEnvironmentVarAllTargets("DEPLOY_VERSION")
                ?? section.GetValue<string>(nameof(Settings.DeployVersion))
                ?? "";
                
            options.PortalBaseUrl  
                = Utilities.GetEnvironmentVarAllTargets("PORTAL_BASE_URL")
                ?? section.GetValue<string>(nameof(Settings.PortalBaseUrl))
                ?? "";
            
            // SENTINEL_HUB_URL wins over MONITOR_HUB_URL. With neither variable nor section value
            // set, this stays null.
            options.SentinelHubUrl 
                = Utilities.GetEnvironmentVarAllTargets("SENTINEL_HUB_URL")
                ?? Utilities.GetEnvironmentVarAllTargets("MONITOR_HUB_URL")
                ?? section.GetValue<string>(nameof(Settings.SentinelHubUrl));
            
            // Parsing ignores case, so "True" enables updates. Any unparseable value such as "yes"
            // leaves them disabled.
            options.EnableAutoUpdate = bool.TryParse(
                Utilities.GetEnvironmentVarAllTargets("ENABLE_AUTO_UPDATE")
                ?? section.GetValue<string>(nameof(Settings.EnableAutoUpdate))
                ?? "false", out var enableAutoUpdate
            ) && enableAutoUpdate;
        });
    }

    /// <summary>
    /// Only logs; nothing is sent anywhere.
    /// </summary>
    public static void SendButtonPress(string buttonName)
    {
        AppLogger.LogInfo($"Button press: {buttonName}");
    }

    public static void SendAction(string action)
    {
        AppLogger.LogInfo($"Action: {action}");
    }
    
    /// <summary>
    /// Wait for SignalR service to be fully initialized before starting UI
    /// </summary>
    private static async Task WaitForSignalRServiceReady(SignalRFrontendService signalRService)
    {
        AppLogger.LogInfo("Waiting for SignalR connection to be established...");
        
        // Wait for SignalR connection to be established
        var timeout = TimeSpan.FromSeconds(15);
        
        // Wait for SignalR connection to be ready
        var isReady = await signalRService.WaitForConnectionReadyAsync(timeout);
        
        if (isReady)
        {
            AppLogger.LogInfo("SignalR service is ready and connected");
        }
        else
        {
            AppLogger.LogWarning($"SignalR service did not become ready within {timeout.TotalSeconds} seconds");
        }
    }
}
