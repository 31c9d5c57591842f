// Stand-in for the maker's remote configuration server, which can't be had here. It issues bearer
// tokens for the AppKey and AppSecret in its own appsettings.json and serves its "Settings" section,
// read anew at each request, as the list of {Key, Value} that WebApiConfigurationProvider reads.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var tokens = new ConcurrentDictionary<string, DateTime>();
var unauthorized = Results.Json(new { isSuccessful = false }, statusCode: StatusCodes.Status401Unauthorized);

app.MapPost("/api/token", async (HttpRequest request) =>
{
    var credentials = await JsonSerializer.DeserializeAsync<Credentials>(request.Body, JsonSerializerOptions.Web);
    if (credentials?.AppKey != app.Configuration["AppKey"] || credentials?.AppSecret != app.Configuration["AppSecret"])
        return unauthorized;

    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expires = DateTime.Now.AddHours(1);
    tokens[accessToken] = expires;
    return Results.Json(new { isSuccessful = true, data = new { tokenType = "Bearer", accessToken, expires } });
});

app.MapGet("/api/configuration", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization[7..], out var expires) || expires <= DateTime.Now)
        return unauthorized;

    var settings = app.Configuration.GetSection("Settings").AsEnumerable(makePathsRelative: true)
        .Where(pair => pair.Value != null)
        .Select(pair => new { pair.Key, pair.Value });
    return Results.Json(new { isSuccessful = true, data = JsonSerializer.Serialize(settings) });
});

app.Run();

record Credentials(string AppKey, string AppSecret);
