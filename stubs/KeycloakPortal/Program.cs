// STAND-IN for Keycloak (the sign-in service) and for the MelviFen portal (the server that commands nodes),
// for local runs and tests only; neither is the real server.
// Keycloak: the two OpenID Connect endpoints KeycloakAuthService calls, for any realm and client:
//   POST /realms/{realm}/protocol/openid-connect/token   grant_type=password (401 on a wrong password) or refresh_token
//   POST /realms/{realm}/protocol/openid-connect/logout  ends the session of a refresh token
// Portal:
//   GET  /node/user-owned               the signed-in user's nodes (bearer token from the token endpoint, else 401)
//   hub  /signalr/deployer-hub          where node services connect; records each connection's NodeId header
//   GET  /nodes                         the node ids connected to the hub now
//   POST /nodes/{nodeId}/{command}      sends one command (JSON array body = its arguments) to that node
//                                       and answers with the node's PortalResult
// Users and their nodes come from users.json (or the file named by --data). Tokens are random strings kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(dataFile))!;
var accessTokens = new ConcurrentDictionary<string, (User User, DateTime ExpiresAt)>();
var refreshTokens = new ConcurrentDictionary<string, (User User, DateTime ExpiresAt)>();
builder.Services.AddSignalR();
builder.Services.AddSingleton<ConcurrentDictionary<string, string>>(); // node id -> hub connection id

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

app.MapGet("/node/user-owned", (HttpRequest request) =>
{
    var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!accessTokens.TryGetValue(token, out var session) || session.ExpiresAt < DateTime.UtcNow)
        return Results.Unauthorized();

    var user = session.User;
    var nodes = user.Nodes.Select(n => new
    {
        n.Id,
        UserId = user.Id,
        n.Name,
        PublicUrl = $"https://{n.Name}.nodes.melvifen.local",
        User = new { user.Id, user.Name, user.Email },
        Status = new { Id = n.StatusId, Name = n.StatusName, Description = n.StatusName },
        NodeVersion = (object?)null,
        IsUploadApprovalRequired = false
    });
    return Results.Json(new { Id = Guid.NewGuid(), Success = true, Error = (string?)null, Params = (object?)null, SuccessObject = nodes });
});

app.MapHub<DeployerHub>("/signalr/deployer-hub");

app.MapGet("/nodes", (ConcurrentDictionary<string, string> nodes) => nodes.Keys);

app.MapPost("/nodes/{nodeId}/{command}", async (string nodeId, string command, HttpRequest request,
    ConcurrentDictionary<string, string> nodes, IHubContext<DeployerHub> hub) =>
{
    if (!nodes.TryGetValue(nodeId, out var connectionId))
        return Results.NotFound($"Node {nodeId} is not connected");

    var arguments = request.HasJsonContentType()
        ? (await request.ReadFromJsonAsync<JsonElement[]>())!.Cast<object?>().ToArray()
        : [];
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
    var result = await hub.Clients.Client(connectionId).InvokeCoreAsync<JsonElement>(command, arguments, timeout.Token);
    return Results.Json(result);
});

app.Run();

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

record StandInData(int AccessTokenLifetimeSeconds, int RefreshTokenLifetimeSeconds, List<User> Users);
record User(Guid Id, string Name, string Email, string Password, List<Node> Nodes);
record Node(Guid Id, string Name, int StatusId, string StatusName);

class DeployerHub(ConcurrentDictionary<string, string> nodes, ILogger<DeployerHub> logger) : Hub
{
    public override Task OnConnectedAsync()
    {
        var nodeId = Context.GetHttpContext()!.Request.Headers["NodeId"].ToString();
        nodes[nodeId] = Context.ConnectionId;
        logger.LogInformation("Node {NodeId} connected", nodeId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var node in nodes.Where(n => n.Value == Context.ConnectionId))
            nodes.TryRemove(node.Key, out _);
        return base.OnDisconnectedAsync(exception);
    }
}
