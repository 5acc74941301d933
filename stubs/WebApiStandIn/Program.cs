// Stand-in for two outside services, for running this project on one machine; neither is the
// real service.
// - Sign-in (Microsoft Entra ID), plain: the client-credentials token endpoint that MSAL posts to
//   for a dSTS-style authority; it hands out random bearer tokens and remembers them.
// - The protected Alloantibody Exchange web API: query names and queries per site, uploads and
//   site codes, read from data.json; uploads are written to DataDir/uploads/<siteId>/<query>.txt.
//   Only bearer tokens issued by the sign-in part are accepted.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var uploads = Path.Combine(app.Configuration["DataDir"] ?? ".", "uploads");
var issuedTokens = new ConcurrentDictionary<string, bool>();

app.MapPost("/dstsv2/{tenantId}/oauth2/v2.0/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]))
    {
        return Results.BadRequest(new { error = "unsupported_grant_type" });
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    issuedTokens[token] = true;
    return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600 });
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && issuedTokens.ContainsKey(authorization["Bearer ".Length..])
        ? await next(context)
        : Results.Unauthorized();
});

api.MapGet("/QueryNames", (string siteId) =>
    data.Sites.TryGetValue(siteId, out var queries) ? queries.Keys.ToList() : new List<string>());

api.MapGet("/Query", (string siteId, string queryName) =>
    data.Sites.TryGetValue(siteId, out var queries) && queries.TryGetValue(queryName, out var query)
        ? Results.Ok(new { QueryName = queryName, Query = query })
        : Results.NotFound());

api.MapPost("/Upload", (UploadBody upload) =>
{
    var folder = Directory.CreateDirectory(Path.Combine(uploads, upload.SiteId.ToString()));
    File.WriteAllText(Path.Combine(folder.FullName, Path.GetFileName(upload.QueryName) + ".txt"), upload.Upload);
    return Results.Ok();
});

api.MapGet("/FindMySiteId", (string guid) =>
    new List<string> { (data.SiteCodes.TryGetValue(guid, out var siteId) ? siteId : 0).ToString() });

app.Run();

record StandInData(Dictionary<string, int> SiteCodes, Dictionary<string, Dictionary<string, string>> Sites);

record UploadBody(int SiteId, string QueryName, string Upload);
