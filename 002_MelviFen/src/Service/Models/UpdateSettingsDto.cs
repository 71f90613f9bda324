/*
 * Carries a set of settings values as a plain data object with no behaviour; every property is
 * nullable, so any of them can be left unset.
 */
namespace MelviFen.Service.Models;

public class UpdateSettingsDto
{
    /// <summary>
    /// NodeId is held as a string, not a Guid, so no format check happens when this object is
    /// filled.
    /// </summary>
    public string? NodeId { get; set; }
    public string? SignalRHubUrl { get; set; }
    public string? PortalBaseUrl { get; set; }
    public string? DeployVersion { get; set; }
    public string? SentinelHubUrl { get; set; }
    public string? DockerImageRegistry { get; set; }
    public string? DockerImageName { get; set; }
    public string? DockerContainerName { get; set; }
    public string? ApiTag { get; set; }
    public string? SdgTag { get; set; }
    public string? PsmTag { get; set; }
    public string? PcTag { get; set; }
    public string? DdsTag { get; set; }
    public string? DvcTag { get; set; }

    public string? AspNetCoreEnvironment { get; set; }

    /// <summary>
    /// A nullable bool keeps three states: null when no value was given, otherwise true or false; a
    /// plain bool would turn an omitted field into false.
    /// </summary>
    public bool? DebugMode { get; set; }

    public string? RcnRootUrl { get; set; }
    public string? BrokerClientUser { get; set; }
    public string? BrokerClientPassword { get; set; }
    public string? KeycloakServerUrl { get; set; }
    public string? KeycloakClientId { get; set; }
    public string? KeycloakClientSecret { get; set; }
    public string? KeycloakRealm { get; set; }
    public string? MinioUser { get; set; }
    public string? MinioPassword { get; set; }
    public string? SentryDsn { get; set; }
    public string? SentryEnvironment { get; set; }
    public string? GitLabUrl { get; set; }
    public string? GitLabOAuthToken { get; set; }
    public string? GitLabExperimentsPath { get; set; }
    public string? CodeAnalysersEndpoint { get; set; }
    public string? ComputeFingerprintEndpoint { get; set; }
    public string? RegisterExperimentEndpoint { get; set; }
    /// <summary>
    /// Same three-state rule as DebugMode: null stays distinct from an explicit false.
    /// </summary>
    public bool? EnableAutoUpdate { get; set; }
}
