/*
 * Token shapes used by sign-in: the token endpoint reply mapped from its snake_case JSON names,
 * the saved session, and the result sent over the hub as JSON.
 */
using System.Text.Json.Serialization;

namespace MelviFen.Shared.Models;

/// <summary>
/// Keycloak's token endpoint answer, plus the absolute expiry times computed on receipt.
/// </summary>
public class KeycloakTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// Lifetime in seconds, as the token endpoint reports it.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }

    public DateTime ExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
}

/// <summary>
/// The session saved (encrypted) in keycloak_session.dat.
/// </summary>
public class KeycloakTokenData
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
}

/// <summary>
/// Serialized with default property names on both sides of the hub. The service and the frontend
/// agree on the format by sharing this class.
/// </summary>
public class KeycloakLoginResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Details { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}

public class EncryptedData
{
    /// <summary>
    /// The lowercase name makes the JSON property "data" without an attribute.
    /// </summary>
    public string? data { get; set; }
}
