using System.Threading.Channels;
using MelviFen.Service.Models;

namespace MelviFen.Service.Services;

public interface IHubManagerService
{
    void AddClient(string connectionId, Guid nodeId);

    void RemoveClientByConnectionId(string connectionId);

    void RemoveClientByNodeId(Guid nodeId);

    string GetNodeConnectionId(Guid nodeId);

    /// <summary>
    /// Hub command to test GPU availability
    /// </summary>
    Task<string> TestGpu();

    /// <summary>
    /// Hub command to get GPU information
    /// </summary>
    Task<string> GetGpuInfo();

    /// <summary>
    /// Hub command for user login
    /// </summary>
    Task<string> Login(string encryptedLoginData);

    /// <summary>
    /// Hub command for token refresh
    /// </summary>
    Task<string> RefreshToken();

    /// <summary>
    /// Hub command for user logout
    /// </summary>
    Task<string> Logout(string encryptedLogoutData);

    /// <summary>
    /// Hub command to check authentication status
    /// </summary>
    Task<string> CheckAuthStatus();

    /// <summary>
    /// Hub command to restore session
    /// </summary>
    Task<string> RestoreSession();

    /// <summary>
    /// Hub command to ping session
    /// </summary>
    Task<string> Ping();

    /// <summary>
    /// Hub command to shutdown the entire application
    /// </summary>
    Task<string> Shutdown();

    /// <summary>
    /// Hub command to shutdown Background Service
    /// </summary>
    Task<string> ShutdownBackgroundService();

    /// <summary>
    /// Hub command to install the Windows Background Service
    /// </summary>
    Task<string> InstallBackgroundService();

    /// <summary>
    /// Hub command to uninstall the Windows Background Service
    /// </summary>
    Task<string> UninstallBackgroundService();

    /// <summary>
    /// Service command to check the Windows Background Service status
    /// </summary>
    Task<string> CheckServiceStatus();

    /// <summary>
    /// Hub command to install the Velopack updater
    /// </summary>
    Task<string> InstallEngine();

    /// <summary>
    /// Hub command to get the Velopack updater installation status
    /// </summary>
    Task<string> GetEngineInstallationStatus();

    /// <summary>
    /// Hub command to check if the MelviFen Engine installed
    /// </summary>
    Task<string> IsEngineInstalled();

    /// <summary>
    /// Hub command to uninstall the Velopack updater
    /// </summary>
    Task<string> UninstallEngine();

    /// <summary>
    /// Hub command to get the Velopack updater logs
    /// </summary>
    Task<string> GetEngineLogs(DateTime? startDateTime = null, DateTime? endDateTime = null);

    /// <summary>
    /// Hub command to configure the Sentinel Hub with credentials
    /// </summary>
    Task<string> Configure(string configurationJson);

    /// <summary>
    /// Hub command to configure the Sentinel Hub with a nodeId, this is called on the Run On Deployer dialog
    /// </summary>
    Task<string> ConfigureWithDeploymentIntent(string nodeIdStr);

    /// <summary>
    /// Hub command to enable Velopack auto-updates
    /// </summary>
    Task<string> EnableAutoUpdate();

    /// <summary>
    /// Hub command to disable Velopack auto-updates
    /// </summary>
    Task<string> DisableAutoUpdate();

    /// <summary>
    /// Gets the current configuration
    /// </summary>
    string GetConfiguration();
}
