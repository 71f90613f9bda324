/*
 * Two plain data holders for node settings. NodeConfiguration keeps string identifiers and URLs.
 * NodeConfigurationDto carries the node's Guid id along with endpoint, credential, token,
 * error-reporting and time-zone values.
 */
using System;

namespace MelviFen.Frontend.Services;

public class NodeConfiguration
{
    /// <summary>
    /// Strings default to empty rather than null, so reading an unset value never throws.
    /// </summary>
    public string NodeId { get; set; } = "";
    public string SignalRHubUrl { get; set; } = "";
    public string PortalBaseUrl { get; set; } = "";
    public string DeployVersion { get; set; } = "";
    
}

public class NodeConfigurationDto
{
    /// <summary>
    /// Stays Guid.Empty until it is set.
    /// </summary>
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
