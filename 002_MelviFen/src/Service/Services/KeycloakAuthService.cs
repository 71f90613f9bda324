/*
 * Keeps one Keycloak login session for a hosted service, getting tokens from the realm's OpenID
 * Connect endpoint by password login or by refresh. Every method reads and replaces the shared
 * `_currentToken`, and null there means no session. Each token the server accepts is written,
 * AES-encrypted, to a file next to the application so that `StartAsync` or `GetTokenAsync` can
 * restore it after a restart. A timer, started in `StartAsync`, runs every minute after the first
 * minute and refreshes tokens shortly before they expire. `OnTokenRefreshed` and
 * `OnAuthenticationFailed` tell subscribers when a refresh succeeds or when the user must sign in
 * again.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelviFen.Shared;
using MelviFen.Shared.Models;
using MelviFen.Shared.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelviFen.Service.Services
{
    public class KeycloakAuthService : IHostedService, IDisposable
    {
        private readonly ILogger<KeycloakAuthService> _logger;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Created in `StartAsync` and only paused by `StopAsync`; `Dispose` releases it.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// The session shared by the request methods and the timer thread; it is replaced as a
        /// whole on login, refresh or restore, and set to null on logout or on a refused refresh.
        /// </summary>
        private KeycloakTokenResponse _currentToken;
        private string _keycloakUrl;
        private string _realm;
        private string _clientId;
        private string _clientSecret;
        private bool _disposed = false;
        /// <summary>
        /// AES key and IV from the constructor's fixed derivation inputs; every run derives the
        /// same bytes, which lets a file saved in one run be decrypted in the next.
        /// </summary>
        private readonly byte[] _key;
        private readonly byte[] _iv;

        /// <summary>
        /// A single session file per application base path; each save overwrites it.
        /// </summary>
        private readonly string _tokenFile = Path.Combine(Utilities.GetApplicationBasePath(), "keycloak_session.dat");
        /// <summary>
        /// `OnTokenRefreshed` receives the new access token; `OnAuthenticationFailed` receives a
        /// message for the user.
        /// </summary>
        public event EventHandler<string> OnTokenRefreshed;
        public event EventHandler<string> OnAuthenticationFailed;

        public bool IsAuthenticated
        {
            get
            {
                // A missing token or an empty access token counts as signed out, whatever the
                // expiry times say.
                if (_currentToken == null || string.IsNullOrEmpty(_currentToken.AccessToken))
                    return false;

                var now = DateTime.UtcNow;
                // One minute of margin: an access token with ExpiresAt 10:05:00 counts as valid
                // only until 10:04:00, so callers don't send a token that expires in transit.
                return now < _currentToken.ExpiresAt.AddMinutes(-1);
            }
        }

        /// <summary>
        /// Returns null when signed out and does no expiry check, unlike `GetToken`, which returns
        /// an empty string.
        /// </summary>
        public string AccessToken => _currentToken?.AccessToken;
        public (string AccessToken, string RefreshToken) GetCurrentTokenInfo()
        {
            return (_currentToken?.AccessToken, _currentToken?.RefreshToken);
        }

        /// <summary>
        /// An empty `clientSecret` marks a public client, and no `client_secret` field is then sent
        /// in any request.
        /// </summary>
        public KeycloakAuthService(
            ILogger<KeycloakAuthService> logger,
            string keycloakUrl,
            string realm,
            string clientId,
            string clientSecret = "")
        {
            _logger = logger;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Trailing slashes are removed so the endpoint URLs built as
            // `{_keycloakUrl}/realms/...` don't get a double slash.
            _keycloakUrl = keycloakUrl.TrimEnd('/');
            _realm = realm;
            _clientId = clientId;
            _clientSecret = clientSecret;

            _logger.LogInformation("KeycloakAuthService initialized");
            _logger.LogInformation("Token file location: {TokenFile}", _tokenFile);

            // Initialize encryption key and IV
            using var deriveBytes = new Rfc2898DeriveBytes(
                "TOKEN_STORAGE_PASSWORD_PLACEHOLDER",
                new byte[] { 0x00, 0x00, 0x00, 0x00 });

            // Successive `GetBytes` calls continue the same derived stream, so the IV is the 16
            // bytes that follow the 32-byte key, not a repeat of its start.
            _key = deriveBytes.GetBytes(32);
            _iv = deriveBytes.GetBytes(16);
        }

        /// <summary>
        /// Restores any saved session, then starts the refresh timer whatever the restore result,
        /// so a later `LoginAsync` is also covered by it.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("KeycloakAuthService starting");

            // `TryRestoreSessionAsync` catches its own errors and returns false; this catch only
            // logs anything that still escapes, so startup continues.
            try
            {
                // Try to restore existing session
                var sessionRestored = await TryRestoreSessionAsync(cancellationToken);
                if (sessionRestored)
                {
                    _logger.LogInformation("Session automatically restored from saved token");
                }
                else
                {
                    _logger.LogInformation("No valid saved session found - user login required");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to restore session during startup");
            }

            // Start token refresh timer
            _refreshTimer = new Timer(RefreshTimerCallback, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            _logger.LogInformation("KeycloakAuthService started - token refresh timer initialized");
        }

        /// <summary>
        /// The timer is stopped with `Change(Timeout.Infinite, 0)` rather than disposed, so the
        /// object stays usable until `Dispose`.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("KeycloakAuthService stopping");

            // Stop the refresh timer
            _refreshTimer?.Change(Timeout.Infinite, 0);

            _logger.LogInformation("KeycloakAuthService stopped");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the current access token synchronously
        /// </summary>
        /// <returns>Current access token or empty string if not available</returns>
        public string GetToken()
        {
            // Synchronous and without an expiry or refresh check; an expired token is still
            // returned as is.
            return _currentToken?.AccessToken ?? string.Empty;
        }

        /// <summary>
        /// Tries, in order, the cached token, a restore from file (only when nothing is in memory)
        /// and a refresh (when the token is expired or within the one-minute margin); it returns an
        /// empty string, never null or an exception, when none of them gives a token.
        /// </summary>
        public async Task<string> GetTokenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // If we have a current token and it's valid, return it
                if (_currentToken != null && IsAuthenticated)
                {
                    _logger.LogDebug("Returning cached valid token");
                    return _currentToken.AccessToken;
                }

                // If no current token, try to restore from saved session
                if (_currentToken == null)
                {
                    _logger.LogDebug("Token is null, attempting to restore from saved session");
                    bool restored = await TryRestoreSessionAsync(cancellationToken);
                    
                    if (restored && _currentToken != null)
                    {
                        _logger.LogDebug("Session restored successfully");
                        return _currentToken.AccessToken;
                    }
                }

                // If token exists but is expired, try to refresh
                if (_currentToken != null && !IsAuthenticated)
                {
                    // This branch also runs right after a failed restore: when the restore loaded
                    // the file but its refresh threw, `_currentToken` is still set, so the refresh
                    // is tried a second time here.
                    _logger.LogDebug("Token is expired, attempting refresh");
                    bool refreshed = await RefreshTokenAsync(cancellationToken);
                    
                    if (refreshed && _currentToken != null)
                    {
                        _logger.LogDebug("Token refreshed successfully");
                        return _currentToken.AccessToken;
                    }
                }

                _logger.LogWarning("Unable to obtain valid token - user may need to login again");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetTokenAsync failed: {Message}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Resource-owner password grant: the user's credentials go straight to the token endpoint,
        /// and on success the new session replaces any current one and is saved to file.
        /// </summary>
        public async Task<KeycloakLoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tokenUrl = $"{_keycloakUrl}/realms/{_realm}/protocol/openid-connect/token";

                var requestData = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "client_id", _clientId },
                    { "username", email },
                    { "password", password }
                };

                // Only add client_secret if it's needed (for confidential clients)
                if (!string.IsNullOrEmpty(_clientSecret))
                {
                    requestData.Add("client_secret", _clientSecret);
                }

                // Form-encodes the fields as `application/x-www-form-urlencoded`, the body format
                // this token endpoint expects.
                var content = new FormUrlEncodedContent(requestData);

                var response = await _httpClient.PostAsync(tokenUrl, content, cancellationToken);

                // A rejected login leaves `_currentToken` and the saved file unchanged; the raw
                // error body goes into `Details`.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    return new KeycloakLoginResult
                    {
                        Success = false,
                        Error = $"Authentication failed: {response.StatusCode}",
                        Details = errorContent
                    };
                }

                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                var tokenResponse = JsonSerializer.Deserialize<KeycloakTokenResponse>(responseBody);

                // Happens when the body is the JSON literal `null`; invalid JSON throws instead
                // and ends in the generic catch.
                if (tokenResponse == null)
                {
                    return new KeycloakLoginResult
                    {
                        Success = false,
                        Error = "Invalid response from Keycloak server"
                    };
                }

                // Set token expiration times
                tokenResponse.ExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);
                // Expiry is turned into absolute UTC times from the local clock when the response
                // arrives: ExpiresIn 300 received at 10:00:00 gives ExpiresAt 10:05:00.
                tokenResponse.RefreshExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.RefreshExpiresIn);

                _currentToken = tokenResponse;
                // Save errors are swallowed in `SaveTokenAsync`, so a login succeeds in memory
                // even when the file can't be written.
                await SaveTokenAsync(tokenResponse, cancellationToken);

                return new KeycloakLoginResult
                {
                    Success = true,
                    AccessToken = tokenResponse.AccessToken,
                    RefreshToken = tokenResponse.RefreshToken
                };
            }
            catch (OperationCanceledException)
            {
                // This catch comes before the general one, so cancellation gets its own message
                // instead of "Unexpected error".
                return new KeycloakLoginResult
                {
                    Success = false,
                    Error = "Login was cancelled",
                    Details = "The login operation was cancelled"
                };
            }
            catch (HttpRequestException ex)
            {
                return new KeycloakLoginResult
                {
                    Success = false,
                    Error = "Network error: Unable to connect to Keycloak server",
                    Details = ex.Message
                };
            }
            catch (Exception ex)
            {
                return new KeycloakLoginResult
                {
                    Success = false,
                    Error = "Unexpected error during login",
                    Details = ex.Message
                };
            }
        }

        /// <summary>
        /// Exchanges the current refresh token for a new token pair; it returns false without a
        /// network call when there is no refresh token.
        /// </summary>
        public async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            // Only a null refresh token stops here; an empty one is still sent.
            if (_currentToken?.RefreshToken == null) return false;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tokenUrl = $"{_keycloakUrl}/realms/{_realm}/protocol/openid-connect/token";

                var requestData = new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", _clientId },
                    { "refresh_token", _currentToken.RefreshToken }
                };

                // Only add client_secret if it's needed
                if (!string.IsNullOrEmpty(_clientSecret))
                {
                    requestData.Add("client_secret", _clientSecret);
                }

                var content = new FormUrlEncodedContent(requestData);

                var response = await _httpClient.PostAsync(tokenUrl, content, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    // Subscribers run before `_currentToken` is cleared, so during the event they
                    // still see the old session; after it the saved file stays until a restore or
                    // logout deletes it.
                    OnAuthenticationFailed?.Invoke(this, "Token refresh failed. Please login again.");
                    _currentToken = null;
                    return false;
                }

                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                var tokenResponse = JsonSerializer.Deserialize<KeycloakTokenResponse>(responseBody);

                // A null body leaves the old token in place, unlike a refused refresh.
                if (tokenResponse == null)
                    return false;

                tokenResponse.ExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);
                tokenResponse.RefreshExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.RefreshExpiresIn);

                _currentToken = tokenResponse;
                await SaveTokenAsync(tokenResponse, cancellationToken);

                // Raised only after the new token is stored in memory and on disk.
                OnTokenRefreshed?.Invoke(this, tokenResponse.AccessToken);
                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Token refresh was cancelled");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Token refresh failed: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the in-memory session from the saved file; when the access token is stale it
        /// refreshes through `RefreshTokenAsync`, and it deletes the file once the refresh token
        /// has expired or a refresh is refused.
        /// </summary>
        public async Task<bool> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
        {

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.LogInformation("Attempting to restore session from token file: {TokenFile}", _tokenFile);

                var tokenData = await LoadTokenAsync(cancellationToken);
                if (tokenData == null)
                {
                    _logger.LogInformation("No saved token data found");
                    return false;
                }

                // Both tokens are needed: without the refresh token the session could not be
                // renewed after the access token expires.
                if (string.IsNullOrEmpty(tokenData.AccessToken) || string.IsNullOrEmpty(tokenData.RefreshToken))
                {
                    _logger.LogInformation("Invalid token data: missing access or refresh token");
                    return false;
                }

                _logger.LogInformation("Loaded token data - Access token expires at: {ExpiresAt}", tokenData.ExpiresAt);
                _logger.LogInformation("Loaded token data - Refresh token expires at: {RefreshExpiresAt}", tokenData.RefreshExpiresAt);

                // First, check if refresh token is still valid
                if (DateTime.UtcNow >= tokenData.RefreshExpiresAt)
                {
                    // Nothing can renew the session after this point, so the file is removed and
                    // later calls don't load it again.
                    _logger.LogInformation("Refresh token has expired");
                    await DeleteTokenAsync(cancellationToken);
                    return false;
                }

                // Set the current token data
                _currentToken = new KeycloakTokenResponse
                {
                    AccessToken = tokenData.AccessToken,
                    RefreshToken = tokenData.RefreshToken,
                    ExpiresAt = tokenData.ExpiresAt,
                    RefreshExpiresAt = tokenData.RefreshExpiresAt,
                    // Calculate expires_in based on current time
                    ExpiresIn = Math.Max(0, (int)(tokenData.ExpiresAt - DateTime.UtcNow).TotalSeconds),
                    RefreshExpiresIn = Math.Max(0, (int)(tokenData.RefreshExpiresAt - DateTime.UtcNow).TotalSeconds)
                };

                // Check if access token is expired or will expire soon (within 1 minute)
                var now = DateTime.UtcNow;
                // Same one-minute margin as `IsAuthenticated`, so a restored token that passes
                // here also counts as authenticated. Example: ExpiresAt 90 seconds ahead passes;
                // 30 seconds ahead goes on to refresh.
                if (now < tokenData.ExpiresAt.AddMinutes(-1))
                {
                    _logger.LogInformation("Access token is still valid");
                    return true;
                }

                // Access token is expired, try to refresh
                _logger.LogInformation("Access token expired, attempting refresh");

                // Depends on `_currentToken` having been set above, since `RefreshTokenAsync`
                // reads the refresh token from it.
                var refreshSuccess = await RefreshTokenAsync(cancellationToken);
                if (refreshSuccess)
                {
                    _logger.LogInformation("Token refresh successful");
                    return true;
                }

                _logger.LogInformation("Token refresh failed");
                // Keycloak refused the refresh token (it cleared the session); else the saved session stays for a later try
                if (_currentToken == null)
                    await DeleteTokenAsync(cancellationToken);
                return false;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Session restore was cancelled");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during session restore: {Message}", ex.Message);
                _logger.LogError(ex, "Stack trace: {StackTrace}", ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Ends the session on the server when there is a refresh token, then always clears the
        /// in-memory token and deletes the saved file, even when the server call fails.
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            var refreshToken = _currentToken?.RefreshToken;
            if (refreshToken != null)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var logoutUrl = $"{_keycloakUrl}/realms/{_realm}/protocol/openid-connect/logout";

                    var requestData = new Dictionary<string, string>
                    {
                        { "client_id", _clientId },
                        { "refresh_token", refreshToken }
                    };

                    // Only add client_secret if it's needed
                    if (!string.IsNullOrEmpty(_clientSecret))
                    {
                        requestData.Add("client_secret", _clientSecret);
                    }

                    var content = new FormUrlEncodedContent(requestData);

                    // The response status is not checked; a refused server logout still counts as
                    // a logout here.
                    await _httpClient.PostAsync(logoutUrl, content, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancellation - continue with local logout
                }
                catch
                {
                    // Ignore logout errors
                }
            }

            // Runs whatever the server call did.
            _currentToken = null;
            await DeleteTokenAsync(cancellationToken);
        }

        /// <summary>
        /// Timer callback: refreshes access tokens that will expire within five minutes and warns
        /// when the refresh token has less than ten minutes left.
        /// </summary>
        private async void RefreshTimerCallback(object state)
        {
            if (_disposed) return;

            // Works on a snapshot, so the checks below use the token as it was when the tick
            // began, even after `RefreshTokenAsync` replaces `_currentToken`.
            var token = _currentToken;
            if (token == null)
            {
                return;
            }

            // Limits each tick's refresh to one minute, the timer period.
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            try
            {
                // Check if access token needs refresh
                var timeUntilExpiry = token.ExpiresAt - DateTime.UtcNow;
                // Only a token that has not yet expired is refreshed here. Example: 4.5 minutes
                // left refreshes, while an already expired token is left to `GetTokenAsync` or
                // `TryRestoreSessionAsync`.
                if (timeUntilExpiry.TotalMinutes < 5 && timeUntilExpiry.TotalSeconds > 0)
                {
                    await RefreshTokenAsync(cts.Token);
                }

                // Check if refresh token is about to expire
                var refreshTimeUntilExpiry = token.RefreshExpiresAt - DateTime.UtcNow;
                // Raised on every tick inside the window, so subscribers may get the warning up to
                // about ten times before the refresh token expires.
                if (refreshTimeUntilExpiry.TotalMinutes < 10 && refreshTimeUntilExpiry.TotalMinutes > 0)
                {
                    OnAuthenticationFailed?.Invoke(this, "Session expiring soon. Please login again.");
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation
            }
            catch
            {
                // Ignore timer errors
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// <summary>
        /// Writes the token fields and their absolute expiry times as JSON, encrypted and then
        /// base64-encoded inside a `{"data": ...}` wrapper; any error is swallowed, so callers
        /// carry on with the in-memory token.
        /// </summary>
        private async Task SaveTokenAsync(KeycloakTokenResponse token, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tokenData = new KeycloakTokenData
                {
                    AccessToken = token.AccessToken,
                    RefreshToken = token.RefreshToken,
                    ExpiresAt = token.ExpiresAt,
                    RefreshExpiresAt = token.RefreshExpiresAt
                };

                var json = JsonSerializer.Serialize(tokenData);
                var encrypted = Encrypt(json);
                
                // The `data` property name must match `EncryptedData.data`, which `LoadTokenAsync`
                // reads back.
                var encryptedData = new { data = encrypted };
                var finalJson = JsonSerializer.Serialize(encryptedData);

                // Replaces the whole file, so only the latest session is kept.
                await File.WriteAllTextAsync(_tokenFile, finalJson, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation
            }
            catch (Exception)
            {
                // Ignore save errors
            }
        }

        /// <summary>
        /// Reverses `SaveTokenAsync`; a missing, empty, malformed or undecryptable file gives null
        /// instead of an exception, which `TryRestoreSessionAsync` reads as "no session".
        /// </summary>
        private async Task<KeycloakTokenData> LoadTokenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!File.Exists(_tokenFile))
                {
                    _logger.LogInformation("Token file does not exist: {TokenFile}", _tokenFile);
                    return null;
                }

                _logger.LogInformation("Loading token data from: {TokenFile}", _tokenFile);
                var json = await File.ReadAllTextAsync(_tokenFile, cancellationToken);
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.LogInformation("Token file is empty");
                    return null;
                }

                // The outer JSON only wraps the encrypted text; the token fields are inside
                // `data`.
                var encryptedData = JsonSerializer.Deserialize<EncryptedData>(json);
                if (encryptedData?.data == null)
                {
                    _logger.LogInformation("Invalid encrypted data format");
                    return null;
                }

                // Bad base64 or a wrong key or padding throws here and ends in the catch below as
                // null.
                var decrypted = Decrypt(encryptedData.data);
                var tokenData = JsonSerializer.Deserialize<KeycloakTokenData>(decrypted);

                if (tokenData == null)
                {
                    _logger.LogInformation("Failed to deserialize token data");
                    return null;
                }

                _logger.LogInformation("Successfully loaded token data");
                return tokenData;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Loading token was cancelled");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading token data: {Message}", ex.Message);
                _logger.LogError(ex, "Stack trace: {StackTrace}", ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Removes the session file if it exists; when cancellation has already been requested, the
        /// file is left in place and the method returns normally.
        /// </summary>
        private async Task DeleteTokenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(_tokenFile))
                    File.Delete(_tokenFile);

                await Task.CompletedTask;
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation
            }
            catch (Exception)
            {
                // Ignore delete errors
            }
        }

        /// <summary>
        /// AES with the default CBC mode and PKCS7 padding; the UTF-8 text is encrypted and
        /// returned as base64 so it can go into a JSON string.
        /// </summary>
        private string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            aes.IV = _iv;

            using var encryptor = aes.CreateEncryptor();
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            using var sw = new StreamWriter(cs);

            sw.Write(plainText);
            sw.Flush();
            // `sw.Flush` pushes the buffered characters into the crypto stream and
            // `FlushFinalBlock` writes the padded last block; without both, `ms.ToArray` would
            // miss the end of the ciphertext.
            cs.FlushFinalBlock();

            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Needs the same key and IV as `Encrypt`; the decrypted bytes are read back as text
        /// through the `StreamReader`.
        /// </summary>
        private string Decrypt(string cipherText)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            aes.IV = _iv;

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(Convert.FromBase64String(cipherText));
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);

            return sr.ReadToEnd();
        }

        /// <summary>
        /// Repeat calls do nothing; setting `_disposed` first makes a timer tick that is already
        /// queued return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _refreshTimer?.Dispose();
            _httpClient?.Dispose();
        }
    }
}
