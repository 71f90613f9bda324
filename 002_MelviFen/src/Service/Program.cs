/*
 * Runs the background service as a web host serving the local SignalR hub. It makes sure an
 * appsettings.json exists in the application data folder, loads it with reload on change, and logs
 * to service.log beside it. It then registers the auth, portal, GPU and hub-manager services.
 * Finally it binds the host to the scheme, host and port of the configured hub URL and maps the
 * hub at that URL's path.
 */
using MelviFen.Service.Hubs;
using MelviFen.Service.Services;
using MelviFen.Service.Signals;
using MelviFen.Shared.Settings;
using MelviFen.Shared.Utilities;
using Microsoft.Extensions.Options;
using Serilog;

var basePath = Utilities.GetApplicationBasePath();
var appSettingsPath = Path.Combine(basePath, "appsettings.json");

// First run: the data folder gets the shipped defaults; from then on it is the source of truth
if (!File.Exists(appSettingsPath))
    File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), appSettingsPath);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
// Added after the builder's default sources, so the data-folder copy overrides the shipped file.
// reloadOnChange lets IOptionsMonitor readers see later edits.
builder.Configuration.AddJsonFile(appSettingsPath, optional: false, reloadOnChange: true);
builder.Services.Configure<Settings>(builder.Configuration.GetSection("Settings"));
// shared: true lets more than one process write to the same log file.
builder.Logging.AddSerilog(new LoggerConfiguration()
    .WriteTo.File(Path.Combine(basePath, "service.log"), shared: true)
    .CreateLogger(), dispose: true);
// Both are registered. Each takes effect only when the process is started by its own service
// manager.
builder.Services.AddWindowsService();
builder.Services.AddSystemd();
builder.Services.AddSignalR();

// KeycloakAuthService receives plain values read once from CurrentValue, so later edits to the
// Keycloak settings do not reach it.
builder.Services.AddSingleton(sp =>
{
    var settings = sp.GetRequiredService<IOptionsMonitor<Settings>>().CurrentValue;
    return new KeycloakAuthService(sp.GetRequiredService<ILogger<KeycloakAuthService>>(),
        settings.KeycloakServerUrl, settings.KeycloakRealm, settings.KeycloakClientId, settings.KeycloakClientSecret);
});
// The hosted service resolves the same singleton, so the host and HubManagerService share one
// instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<KeycloakAuthService>());
builder.Services.AddHostedService<PortalSignalRService>();
builder.Services.AddSingleton<GpuService>();
builder.Services.AddSingleton<IHubManagerService, HubManagerService>();
builder.Services.AddScoped<PortalSignals>();

var hubUri = new Uri(builder.Configuration["Settings:SignalRHubUrl"]!);
// The part of the hub URL up to the port becomes the listen address, and its path is where the hub
// is mapped.
builder.WebHost.UseUrls(hubUri.GetLeftPart(UriPartial.Authority));

var app = builder.Build();
app.MapHub<MelviFenHub>(hubUri.AbsolutePath);
app.Run();
