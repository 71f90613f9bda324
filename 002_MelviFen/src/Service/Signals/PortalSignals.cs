/*
 * Serves portal requests for one node. It bundles log and config files into a base64 zip, reads
 * and partly rewrites the Settings section of appsettings.json, and passes engine and service
 * commands to IHubManagerService. Each public method catches every exception and returns
 * PortalResult.Fail instead of throwing, so callers only need to check the result. Settings are
 * always read through the options monitor's CurrentValue. The update path writes the file and
 * reloads the configuration root before it copies CurrentValue into the returned DTO, and that
 * order has to be kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MelviFen.Shared.Models;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using MelviFen.Service.Models;
using MelviFen.Service.Services;
using MelviFen.Shared.Settings;
using MelviFen.Shared.Utilities;

namespace MelviFen.Service.Signals;

public class PortalSignals
{
    private ILogger<PortalSignals> _logger;
    /// <summary>
    /// Read through CurrentValue at call time rather than cached, so a read after a configuration
    /// reload sees the new values.
    /// </summary>
    private readonly IOptionsMonitor<Settings> _settings;
    /// <summary>
    /// Does the real work for the engine and service methods below; this class only logs and wraps
    /// what it returns.
    /// </summary>
    private readonly IHubManagerService _hubManagerService;
    /// <summary>
    /// Cast to IConfigurationRoot in UpdateNodeDeployerSettings to force a reload. If the injected
    /// instance is not a root, the cast throws and the caller gets a Fail result, even though the
    /// file has already been written.
    /// </summary>
    private readonly IConfiguration _configuration;
    public PortalSignals(
        ILogger<PortalSignals> logger,
        IOptionsMonitor<Settings> settings,
        IHubManagerService hubManagerService,
        IConfiguration configuration)
    {
        _logger = logger;
        _settings = settings;
        _hubManagerService = hubManagerService;
        _configuration = configuration;
    }

    /// <summary>
    /// Get logs from the service
    /// </summary>
    public async Task<PortalResult<string>> GetLogsAsync()
    {
        try
        {
            // All three candidate files are looked up in this one base directory.
            string baseDir = Utilities.GetApplicationBasePath();
            // appsettings.json is bundled with the two logs, so the archive also carries the
            // node's current configuration.
            string[] filesToInclude = new[] { "service.log", "frontend.log", "appsettings.json" };
            // Missing files are dropped silently. For example, if only service.log exists, the
            // archive has a single entry.
            List<string> existingFiles = filesToInclude
                .Select(name => Path.Combine(baseDir, name))
                .Where(File.Exists)
                .ToList();

            // Returns Fail rather than an empty zip when none of the files exist.
            if (existingFiles.Count == 0)
                return PortalResult<string>.Fail("No log files found");

            using MemoryStream memoryStream = new MemoryStream();
            // leaveOpen keeps memoryStream usable after the archive is disposed. Disposing the
            // archive at the end of this block writes the zip's central directory, so the bytes
            // must be read only after the block closes.
            using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in existingFiles)
                {
                    // Entries take the bare file name, so the archive is flat, with one entry per
                    // existing file.
                    var entry = archive.CreateEntry(Path.GetFileName(file));
                    // Each entry stream is disposed at the end of its loop iteration. This matters
                    // because in Create mode a new entry cannot be created while the previous one
                    // is still open.
                    await using var entryStream = entry.Open();
                    await using var fileStream = File.OpenRead(file);
                    await fileStream.CopyToAsync(entryStream);
                }
            }

            memoryStream.Position = 0;
            // The base64 text is about 4/3 the size of the zip, rounded up to whole 4-character
            // groups. For example, a 3,000-byte zip becomes 4,000 characters.
            string base64 = Convert.ToBase64String(memoryStream.ToArray());
            return PortalResult<string>.Ok(base64);
        }
        catch (Exception ex)
        {
            // The message is the whole exception text, stack trace included, unlike the hub
            // methods below, which return only ex.Message.
            return PortalResult<string>.Fail($"{ex}");
        }
    }

    /// <summary>
    /// Update Node Deployer settings from UpdateSettingsDto
    /// </summary>
    public async Task<PortalResult<UpdateSettingsDto>> UpdateNodeDeployerSettings(UpdateSettingsDto updateSettingsDto)
    {
        try
        {
            _logger.LogInformation("UpdateAppSettings called");
            // Logs only the names of DTO properties that hold a value, never the values
            // themselves.
            _logger.LogInformation("Update data: {Fields}", string.Join(", ", typeof(UpdateSettingsDto).GetProperties()
                .Where(p => p.GetValue(updateSettingsDto) != null)
                .Select(p => p.Name)));

            // Get the appsettings.json path
            string appsettingsPath = Path.Combine(Utilities.GetApplicationBasePath(), "appsettings.json");

            // Check if file exists
            if (!File.Exists(appsettingsPath))
            {
                _logger.LogError("appsettings.json not found at: {Path}", appsettingsPath);
                return PortalResult<UpdateSettingsDto>.Fail("appsettings.json not found");
            }

            // Read and parse the existing JSON
            string appsettingsContent = await File.ReadAllTextAsync(appsettingsPath);
            // The top level is read as name-to-JsonElement, so every section other than Settings
            // is written back unchanged. If the file is not a JSON object, this throws and ends in
            // the catch block. It returns null only when the file holds a literal null.
            Dictionary<string, JsonElement>? appsettingsDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(appsettingsContent);


            if (appsettingsDict == null)
            {
                return PortalResult<UpdateSettingsDto>.Fail("Failed to parse appsettings.json");
            }

            // Update the Settings section with only non-null values from UpdateSettingsDto
            if (appsettingsDict.TryGetValue("Settings", out JsonElement settingsElement))
            {
                // Deserialize current settings into a dictionary
                Dictionary<string, object>? settingsDict = JsonSerializer.Deserialize<Dictionary<string, object>>(settingsElement.GetRawText());

                // A Settings section that is JSON null gives null here. In that case nothing is
                // merged, but the file is still rewritten. Otherwise each DTO field below
                // overwrites its key only when it is non-null. Keys the DTO leaves null keep their
                // file values, and a key missing from the file is added. No key can be cleared
                // this way.
                if (settingsDict != null)
                {
                    // Update only non-null values from the DTO
                    if (updateSettingsDto.NodeId != null)
                        settingsDict["NodeId"] = updateSettingsDto.NodeId;
                    if (updateSettingsDto.SignalRHubUrl != null)
                        settingsDict["SignalRHubUrl"] = updateSettingsDto.SignalRHubUrl;
                    if (updateSettingsDto.PortalBaseUrl != null)
                        settingsDict["PortalBaseUrl"] = updateSettingsDto.PortalBaseUrl;
                    if (updateSettingsDto.DeployVersion != null)
                        settingsDict["DeployVersion"] = updateSettingsDto.DeployVersion;
                    if (updateSettingsDto.SentinelHubUrl != null)
                        settingsDict["SentinelHubUrl"] = updateSettingsDto.SentinelHubUrl;
                    if (updateSettingsDto.DockerImageRegistry != null)
                        settingsDict["DockerImageRegistry"] = updateSettingsDto.DockerImageRegistry;
                    if (updateSettingsDto.DockerImageName != null)
                        settingsDict["DockerImageName"] = updateSettingsDto.DockerImageName;
                    if (updateSettingsDto.DockerContainerName != null)
                        settingsDict["DockerContainerName"] = updateSettingsDto.DockerContainerName;
                    if (updateSettingsDto.ApiTag != null)
                        settingsDict["ApiTag"] = updateSettingsDto.ApiTag;
                    if (updateSettingsDto.SdgTag != null)
                        settingsDict["SdgTag"] = updateSettingsDto.SdgTag;
                    if (updateSettingsDto.PsmTag != null)
                        settingsDict["PsmTag"] = updateSettingsDto.PsmTag;
                    if (updateSettingsDto.PcTag != null)
                        settingsDict["PcTag"] = updateSettingsDto.PcTag;
                    if (updateSettingsDto.DdsTag != null)
                        settingsDict["DdsTag"] = updateSettingsDto.DdsTag;
                    if (updateSettingsDto.DvcTag != null)
                        settingsDict["DvcTag"] = updateSettingsDto.DvcTag;
                    if (updateSettingsDto.AspNetCoreEnvironment != null)
                        settingsDict["AspNetCoreEnvironment"] = updateSettingsDto.AspNetCoreEnvironment;
                    // The two nullable booleans, this one and EnableAutoUpdate, are written as
                    // plain true or false only when they have a value.
                    if (updateSettingsDto.DebugMode.HasValue)
                        settingsDict["DebugMode"] = updateSettingsDto.DebugMode.Value;
                    if (updateSettingsDto.RcnRootUrl != null)
                        settingsDict["RcnRootUrl"] = updateSettingsDto.RcnRootUrl;
                    if (updateSettingsDto.BrokerClientUser != null)
                        settingsDict["BrokerClientUser"] = updateSettingsDto.BrokerClientUser;
                    if (updateSettingsDto.BrokerClientPassword != null)
                        settingsDict["BrokerClientPassword"] = updateSettingsDto.BrokerClientPassword;
                    if (updateSettingsDto.KeycloakServerUrl != null)
                        settingsDict["KeycloakServerUrl"] = updateSettingsDto.KeycloakServerUrl;
                    if (updateSettingsDto.KeycloakClientId != null)
                        settingsDict["KeycloakClientId"] = updateSettingsDto.KeycloakClientId;
                    if (updateSettingsDto.KeycloakClientSecret != null)
                        settingsDict["KeycloakClientSecret"] = updateSettingsDto.KeycloakClientSecret;
                    if (updateSettingsDto.KeycloakRealm != null)
                        settingsDict["KeycloakRealm"] = updateSettingsDto.KeycloakRealm;
                    if (updateSettingsDto.MinioUser != null)
                        settingsDict["MinioUser"] = updateSettingsDto.MinioUser;
                    if (updateSettingsDto.MinioPassword != null)
                        settingsDict["MinioPassword"] = updateSettingsDto.MinioPassword;
                    if (updateSettingsDto.SentryDsn != null)
                        settingsDict["SentryDsn"] = updateSettingsDto.SentryDsn;
                    if (updateSettingsDto.SentryEnvironment != null)
                        settingsDict["SentryEnvironment"] = updateSettingsDto.SentryEnvironment;
                    if (updateSettingsDto.GitLabUrl != null)
                        settingsDict["GitLabUrl"] = updateSettingsDto.GitLabUrl;
                    if (updateSettingsDto.GitLabOAuthToken != null)
                        settingsDict["GitLabOAuthToken"] = updateSettingsDto.GitLabOAuthToken;
                    if (updateSettingsDto.GitLabExperimentsPath != null)
                        settingsDict["GitLabExperimentsPath"] = updateSettingsDto.GitLabExperimentsPath;
                    if (updateSettingsDto.CodeAnalysersEndpoint != null)
                        settingsDict["CodeAnalysersEndpoint"] = updateSettingsDto.CodeAnalysersEndpoint;
                    if (updateSettingsDto.ComputeFingerprintEndpoint != null)
                        settingsDict["ComputeFingerprintEndpoint"] = updateSettingsDto.ComputeFingerprintEndpoint;
                    if (updateSettingsDto.RegisterExperimentEndpoint != null)
                        settingsDict["RegisterExperimentEndpoint"] = updateSettingsDto.RegisterExperimentEndpoint;
                    if (updateSettingsDto.EnableAutoUpdate.HasValue)
                        settingsDict["EnableAutoUpdate"] = updateSettingsDto.EnableAutoUpdate.Value;

                    // Existing values in settingsDict are JsonElements from the deserialization
                    // above, so they serialize back in their original JSON form.
                    _logger.LogInformation("Updated settings with provided values");

                    // Serialize the updated settings and replace the Settings section
                    string updatedSettingsJson = JsonSerializer.Serialize(settingsDict);
                    // Serializing and then deserializing turns the merged dictionary back into a
                    // JsonElement, the value type of the top-level dictionary.
                    appsettingsDict["Settings"] = JsonSerializer.Deserialize<JsonElement>(updatedSettingsJson);
                }
            }
            else
            {
                // A missing Settings section fails before anything is written, so the file stays
                // untouched.
                _logger.LogError("Settings section not found in appsettings.json");
                return PortalResult<UpdateSettingsDto>.Fail("Settings section not found in appsettings.json");
            }
            // Serialize back to JSON with formatting
            string updatedJson = JsonSerializer.Serialize(appsettingsDict, new JsonSerializerOptions { WriteIndented = true });

            // Write to file
            await File.WriteAllTextAsync(appsettingsPath, updatedJson);
            // Reload now, so that the settings returned below (and read next) are the new ones
            ((IConfigurationRoot)_configuration).Reload();

            // At this point the file is written and the configuration reloaded. The DTO built next
            // therefore reflects the merged file, including values the request did not change.
            _logger.LogInformation("Configuration written to: {Path}", appsettingsPath);
            // The response is the full current settings, not just the fields that were sent.
            UpdateSettingsDto result = new UpdateSettingsDto();

            // Copies by matching property name. A Settings property with no writable same-named
            // DTO property is skipped. If the types are not assignable, SetValue throws, and the
            // caller gets a Fail result even though the file was already updated.
            foreach (var prop in typeof(Settings).GetProperties())
            {
                var targetProp = typeof(UpdateSettingsDto).GetProperty(prop.Name);
                if (targetProp != null && targetProp.CanWrite)
                    targetProp.SetValue(result, prop.GetValue(_settings.CurrentValue));
            }

            // Success means the file was written and reloaded, not that any field changed. A DTO
            // with every field null still rewrites the file with indentation.
            return PortalResult<UpdateSettingsDto>.Ok(result);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UpdateAppSettings failed");
            return PortalResult<UpdateSettingsDto>.Fail($"{ex}");
        }
    }

    /// <summary>
    /// Get Node Deployer settings for UpdateSettingsDto
    /// </summary>
    public Task<PortalResult<UpdateSettingsDto>> GetNodeDeployerSettings()
    {
        try
        {
            // The log text uses the name GetConfiguration, so search logs for that name rather
            // than the method name.
            _logger.LogInformation("GetConfiguration called");
            UpdateSettingsDto result = new UpdateSettingsDto();
            // The same name-matching copy as in UpdateNodeDeployerSettings, so any change to one
            // mapping should be made in the other too.
            foreach (var prop in typeof(Settings).GetProperties())
            {
                var targetProp = typeof(UpdateSettingsDto).GetProperty(prop.Name);
                if (targetProp != null && targetProp.CanWrite)
                    targetProp.SetValue(result, prop.GetValue(_settings.CurrentValue));
            }
            // The body has no awaits, so the result is wrapped with Task.FromResult instead of
            // marking the method async.
            return Task.FromResult(PortalResult<UpdateSettingsDto>.Ok(result));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetNodeDeployerSettings failed");
            // As with the other settings methods, the Fail message carries the full exception
            // text.
            return Task.FromResult(PortalResult<UpdateSettingsDto>.Fail($"{ex}"));
        }
    }

    /// <summary>
    /// Check the current status of the service (Running/Stopped/Not Available)
    /// </summary>
    public async Task<PortalResult<string>> CheckServiceStatus()
    {
        // Logged before the try block, so the call is recorded even when the hub service throws.
        _logger.LogInformation("CheckServiceStatus called");
        try
        {
            // The string from the hub service is passed back as is in Ok. A failure the service
            // reports inside that string still counts as success here.
            string message = await _hubManagerService.CheckServiceStatus();
            return PortalResult<string>.Ok(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in PortalSignals.CheckServiceStatus");
            // Hub failures are returned with the prefix "ERROR:Hub exception:" and only the
            // exception message. Callers can tell them apart from the full-text failures of the
            // settings and log methods.
            return PortalResult<string>.Fail($"ERROR:Hub exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Start the engine installer
    /// </summary>
    public async Task<PortalResult<string>> InstallEngine()
    {
        _logger.LogInformation("InstallEngine called");
        try
        {
            // The install request is passed straight through to the hub service, with no checks on
            // the current installation state in this class.
            string message = await _hubManagerService.InstallEngine();
            return PortalResult<string>.Ok(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in PortalSignals.InstallEngine");
            return PortalResult<string>.Fail($"ERROR:Hub exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Uninstall the engine
    /// </summary>
    public async Task<PortalResult<string>> UninstallEngine()
    {
        _logger.LogInformation("UninstallEngine called");
        try
        {
            // Uninstall is likewise passed through, with the same error prefix on failure.
            string message = await _hubManagerService.UninstallEngine();
            return PortalResult<string>.Ok(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in PortalSignals.UninstallEngine");
            return PortalResult<string>.Fail($"ERROR:Hub exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Get the current status of the engine installation
    /// </summary>
    public async Task<PortalResult<string>> GetEngineInstallationStatus()
    {
        _logger.LogInformation("GetEngineInstallationStatus called");
        try
        {
            // Reports the installation status text exactly as the hub service produces it.
            string message = await _hubManagerService.GetEngineInstallationStatus();
            return PortalResult<string>.Ok(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in PortalSignals.GetEngineInstallationStatus");
            return PortalResult<string>.Fail($"ERROR:Hub exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Get engine logs
    /// <param name="startDateTime"></param>
    /// <param name="endDateTime"></param>
    /// </summary>
    public async Task<PortalResult<string>> GetEngineLogs(DateTime? startDateTime = null, DateTime? endDateTime = null)
    {
        // Both bounds are optional and default to null, and they are passed on unchanged. How a
        // null or reversed range is handled is up to the hub service.
        _logger.LogInformation("GetEngineLogs called with startDateTime: {StartDateTime}, endDateTime: {EndDateTime}", startDateTime, endDateTime);
        try
        {
            string message = await _hubManagerService.GetEngineLogs(startDateTime, endDateTime);
            return PortalResult<string>.Ok(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception in PortalSignals.GetEngineLogs");
            return PortalResult<string>.Fail($"ERROR:Hub exception: {ex.Message}");
        }
    }
}
