// STAND-IN for Keycloak (the sign-in service), for local runs and tests only; not the real server.
// Serves the two OpenID Connect endpoints KeycloakAuthService calls, for any realm and client:
//   POST /realms/{realm}/protocol/openid-connect/token   grant_type=password (401 on a wrong password) or refresh_token
//   POST /realms/{realm}/protocol/openid-connect/logout  ends the session of a refresh token
// Users come from users.json (or the file named by --data). Tokens are random strings kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(dataFile))!;
var accessTokens = new ConcurrentDictionary<string, (User User, DateTime ExpiresAt)>();
var refreshTokens = new ConcurrentDictionary<string, (User User, DateTime ExpiresAt)>();

var app = builder.Build();

app.MapPost("/realms/{realm}/protocol/openid-connect/token", (HttpRequest request) =>
{
    var form = request.Form;
    User? user;
    switch (form["grant_type"].ToString())
    {
        case "password":
            user = data.Users.FirstOrDefault(u =>
                string.Equals(u.Email, form["username"], StringComparison.OrdinalIgnoreCase) && u.Password == form["password"]);
            if (user == null)
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid user credentials" }, statusCode: 401);
            break;
        case "refresh_token":
            if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var session) || session.ExpiresAt < DateTime.UtcNow)
                return Results.Json(new { error = "invalid_grant", error_description = "Token is not active" }, statusCode: 400);
            user = session.User;
            break;
        default:
            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    }

    var accessToken = NewToken();
    var refreshToken = NewToken();
    accessTokens[accessToken] = (user, DateTime.UtcNow.AddSeconds(data.AccessTokenLifetimeSeconds));
    refreshTokens[refreshToken] = (user, DateTime.UtcNow.AddSeconds(data.RefreshTokenLifetimeSeconds));
    return Results.Json(new Dictionary<string, object>
    {
        ["access_token"] = accessToken,
        ["refresh_token"] = refreshToken,
        ["expires_in"] = data.AccessTokenLifetimeSeconds,
        ["refresh_expires_in"] = data.RefreshTokenLifetimeSeconds,
        ["token_type"] = "Bearer"
    });
});

app.MapPost("/realms/{realm}/protocol/openid-connect/logout", (HttpRequest request) =>
{
    refreshTokens.TryRemove(request.Form["refresh_token"].ToString(), out _);
    return Results.NoContent();
});

app.Run();

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

record StandInData(int AccessTokenLifetimeSeconds, int RefreshTokenLifetimeSeconds, List<User> Users);
record User(Guid Id, string Name, string Email, string Password, List<Node> Nodes);
record Node(Guid Id, string Name, int StatusId, string StatusName);
