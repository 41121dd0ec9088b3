// Stand-in for the jalvitor service and for Google's sign-in page, so the app can be tried and
// tested on this machine. Accounts, the profile and the update come from data.json beside it.
// Profiles are signed with a key made at start, not the one the app embeds, so the app rejects them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

JsonObject data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
string installerName = (string)data["installer"]!;
string installerPath = Path.Combine(AppContext.BaseDirectory, installerName);
using ECDsa signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
ConcurrentDictionary<string, Ticket> tickets = new();
// Access token -> account id, kept in a file so sessions outlive a restart of the stand-in.
string sessionsPath = Path.Combine(AppContext.BaseDirectory, "sessions.json");
ConcurrentDictionary<string, string> sessions = File.Exists(sessionsPath)
    ? JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(File.ReadAllText(sessionsPath))!
    : new();

WebApplication app = WebApplication.CreateBuilder(args).Build();

JsonNode? Account(string? id) => data["accounts"]!.AsArray().FirstOrDefault(account => (string?)account!["id"] == id)?.DeepClone();

string? SignedIn(HttpRequest request) =>
    sessions.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", ""));

object Profile()
{
    JsonObject payload = data["profile"]!.DeepClone().AsObject();
    foreach (JsonNode? route in payload["routes"]!.AsArray())
    {
        route!["xrayConfig"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(route["xrayConfig"]!.ToJsonString()));
    }
    byte[] bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
    byte[] signature = signingKey.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    return new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) };
}

IResult Page(string body) =>
    Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>Вход в jalvitor</title>{body}", "text/html; charset=utf-8");

app.MapGet("/healthz", () => "ok");

app.MapPost("/api/auth/windows/google/start", (JsonObject device) =>
{
    if (device["installId"] is null || device["devicePublicKey"] is null || device["machineId"] is null)
    {
        return Results.BadRequest();
    }
    string ticket = Guid.NewGuid().ToString("N");
    tickets[ticket] = new Ticket(RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), DateTimeOffset.UtcNow);
    return Results.Ok(new { ticket, comparisonCode = tickets[ticket].Code });
});

app.MapGet("/auth/windows/google", (string ticket) =>
    tickets.TryGetValue(ticket, out Ticket? pending)
        ? Page(
            $"<h1>Код для сверки: {pending.Code}</h1><p>Он должен совпадать с кодом в окне jalvitor.</p>"
            + $"<form method=\"post\" action=\"/auth/windows/google/approve\"><input type=\"hidden\" name=\"ticket\" value=\"{ticket}\">"
            + string.Concat(data["accounts"]!.AsArray().Select(account =>
                $"<p><label><input type=\"radio\" name=\"account\" value=\"{account!["id"]}\" required> {account["email"]}</label>"))
            + "<p><button>Подтвердить вход</button></form>")
        : Results.NotFound());

// Any listed account can be picked here with no password, unlike Google's sign-in, which
// authenticates the user first.
app.MapPost("/auth/windows/google/approve", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    if (!tickets.TryGetValue(form["ticket"].ToString(), out Ticket? pending) || Account(form["account"]) is null)
    {
        return Results.BadRequest();
    }
    pending.AccountId = form["account"];
    return Page("<p>Вход подтверждён. Вернитесь в окно jalvitor.</p>");
});

app.MapPost("/api/auth/windows/google/exchange", (JsonObject body) =>
{
    string ticket = (string?)body["ticket"] ?? "";
    // A ticket lives ten minutes, so an abandoned sign-in ends.
    if (!tickets.TryGetValue(ticket, out Ticket? pending) || pending.Created < DateTimeOffset.UtcNow.AddMinutes(-10))
    {
        tickets.TryRemove(ticket, out _);
        return Results.NotFound();
    }
    if (pending.AccountId is null) return Results.Accepted();
    tickets.TryRemove(ticket, out _);
    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    sessions[token] = pending.AccountId;
    lock (sessions) File.WriteAllText(sessionsPath, JsonSerializer.Serialize(sessions));
    return Results.Ok(new { session = new { accessToken = token, account = Account(pending.AccountId), profile = Profile() } });
});

app.MapGet("/api/account", (HttpRequest request) =>
    SignedIn(request) is { } id ? Results.Ok(new { account = Account(id) }) : Results.Unauthorized());

app.MapGet("/api/profile", (HttpRequest request) =>
    SignedIn(request) is not null ? Results.Ok(new { profile = Profile() }) : Results.Unauthorized());

app.MapGet("/api/updates/windows", () => new
{
    version = (string?)data["windowsVersion"],
    url = "downloads/" + installerName,
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installerPath))),
});

app.MapGet("/downloads/{name}", (string name) =>
    name == installerName ? Results.File(installerPath, "application/octet-stream") : Results.NotFound());

app.Run();

internal sealed record Ticket(string Code, DateTimeOffset Created)
{
    public string? AccountId { get; set; }
}
