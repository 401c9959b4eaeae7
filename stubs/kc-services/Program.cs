// Stand-in for the KC web services (the telemetry gateway, the members API, the community API, the
// portal and the releases host). They are the community's game server and sign-in service and
// cannot be had here, so this small ASP.NET Core app answers the programs' calls on this machine,
// in memory, from what it has received. What a real service decides about people (the Discord
// member role, the admin right, official results, leaderboards, published releases) stays refused
// or empty until a test's own call to /control/... sets it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

// An ASP.NET Core app listening on loopback port 443 that routes each request to one service
// handler. A /control/ path on any host goes to Control; otherwise the host name picks the
// handler. All handlers share the in-memory dictionaries declared below. Sign-in runs in steps:
// /auth/discord creates a one-use code, and its callback swaps that code for the __Host-raldabex
// session cookie. A member with the role then takes a pairing ticket, which the gateway's activate
// call swaps for a 30-day bearer device token. Mod and photo uploads open a draft, store numbered
// parts that each return an MD5 etag, and are joined in Complete only when every listed etag
// matches and the length equals the declared size. Control routes grant the role and admin right,
// add results, leaderboard rows and releases, switch a gateway outage, and report what was
// received. Reset clears results, uploads, presence and the role and admin flags, but keeps
// members, sessions, tickets and device tokens.
const string RoleId = "1372915475327090710";
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
// The KC host names point at this machine through /etc/hosts (setup.sh); the certificate is the one
// setup.sh made for them under its local CA.
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 443, l => l.UseHttps(Environment.GetEnvironmentVariable("KC_STUB_CERT") ?? "/var/lib/raldabex-kc-stub/server.pfx", "")));
var app = builder.Build();

var members = new ConcurrentDictionary<string, Member>();          // discordId -> member
var sessions = new ConcurrentDictionary<string, string>();         // session cookie -> discordId
var codes = new ConcurrentDictionary<string, string>();            // sign-in code -> discordId
var tickets = new ConcurrentDictionary<string, string>();          // pairing ticket -> discordId
var devices = new ConcurrentDictionary<string, Device>();          // device token -> device
var results = new ConcurrentDictionary<string, JsonObject>();      // result id -> result (with owner)
var telemetry = new ConcurrentDictionary<string, JsonNode>();      // result id -> uploaded points
var leaderboard = new ConcurrentBag<JsonObject>();
var drafts = new ConcurrentDictionary<string, Draft>();            // mod id -> draft or published mod
var photos = new ConcurrentDictionary<string, Draft>();
var received = new ConcurrentDictionary<string, JsonNode>();       // what the programs sent, for tests
var presence = new ConcurrentDictionary<string, bool>();
var releases = new ConcurrentDictionary<string, byte[]>();
JsonObject? manifest = null;
string? nextSignIn = null;
bool outage = false;
int counter = 0;

string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string Host(HttpContext c) => c.Request.Host.Host.ToLowerInvariant();
async Task<JsonObject> Body(HttpContext c) => (await JsonNode.ParseAsync(c.Request.Body)) as JsonObject ?? new JsonObject();
async Task<byte[]> Bytes(HttpContext c) { using var m = new MemoryStream(); await c.Request.Body.CopyToAsync(m); return m.ToArray(); }
Member? SessionMember(HttpContext c) =>
    c.Request.Cookies.TryGetValue("__Host-raldabex", out var s) && sessions.TryGetValue(s, out var id) && members.TryGetValue(id, out var m) ? m : null;
Device? BearerDevice(HttpContext c)
{
    var auth = c.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && devices.TryGetValue(auth[7..], out var d) && !d.Revoked && d.ExpiresAt > DateTimeOffset.UtcNow ? d : null;
}
JsonObject Proof(Member m) => new()
{
    ["authorized"] = m.Role, ["roleVerified"] = m.Role, ["requiredRoleId"] = m.Role ? RoleId : null,
    ["discordId"] = m.DiscordId, ["displayName"] = m.Name
};
IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
IResult Error(string text, int status) => Json(new JsonObject { ["ok"] = false, ["error"] = text }, status);
void Keep(string key, JsonNode node) => received[key] = node;

app.Run(async c =>
{
    var host = Host(c);
    var path = c.Request.Path.Value ?? "/";
    IResult? answer = null;
    if (path.StartsWith("/control/")) answer = await Control(c, path);
    else if (host == "portal.example") answer = Results.Content("<!DOCTYPE html><html lang=\"fr\"><body><h1>Portail KC</h1><a href=\"/auth/discord\">Connexion Discord</a></body></html>", "text/html");
    else if (host == "releases.example") answer = path == "/raldabex/manifest.json" && manifest != null ? Json(manifest)
        : path.StartsWith("/raldabex/installer/") && releases.TryGetValue(path[20..], out var file) ? Results.Bytes(file, "application/octet-stream") : Results.NotFound();
    else if (host == "telemetry-gateway.example") answer = outage ? Error("Service indisponible", 503) : await Gateway(c, path);
    else if (host == "members-api.example") answer = await MembersApi(c, path);
    else if (host == "community-api.example") answer = await Community(c, path);
    await (answer ?? Results.NotFound()).ExecuteAsync(c);
});

async Task<IResult> Gateway(HttpContext c, string path)
{
    if (path == "/api/device/activate" && c.Request.Method == "POST")
    {
        var ticket = (await Body(c))["ticket"]?.GetValue<string>() ?? "";
        if (!tickets.TryRemove(ticket, out var owner)) return Error("Ticket inconnu ou déjà utilisé", 400);
        var device = new Device(Token(), owner, DateTimeOffset.UtcNow.AddDays(30));
        devices[device.Token] = device;
        return Json(new JsonObject { ["apiUrl"] = "https://telemetry-gateway.example/", ["deviceToken"] = device.Token, ["expiresAt"] = device.ExpiresAt.ToString("O") });
    }
    var d = BearerDevice(c);
    if (d == null || !members.TryGetValue(d.DiscordId, out var m)) return Error("Appareil inconnu ou révoqué", 401);
    switch (path)
    {
        case "/api/device/access":
            var proof = Proof(m);
            proof["expiresAt"] = d.ExpiresAt.ToString("O");
            return Json(proof);
        case "/api/device/revoke":
            d.Revoked = true;
            return Json(new JsonObject { ["ok"] = true });
        case "/api/device/results":
            return Json(new JsonArray(results.Values.Where(r => (string?)r["owner"] == m.DiscordId).Select(r => (JsonNode)new JsonObject
            { ["id"] = r["id"]?.DeepClone(), ["track"] = r["track"]?.DeepClone(), ["car"] = r["car"]?.DeepClone(), ["started"] = r["started"]?.DeepClone(), ["ended"] = r["ended"]?.DeepClone() }).ToArray()));
        case "/api/device/telemetry":
            var upload = await Body(c);
            var id = (string?)upload["resultId"] ?? "";
            if (!results.TryGetValue(id, out var r2) || (string?)r2["owner"] != m.DiscordId) return Error("Résultat inconnu", 404);
            telemetry[id] = upload["points"]!.DeepClone();
            return Json(new JsonObject { ["ok"] = true, ["count"] = upload["points"]?.AsArray().Count ?? 0 });
        case "/api/device/live":
            Keep("live", await Body(c));
            return Json(new JsonObject { ["ok"] = true });
        case "/api/device/local-sessions":
            var history = await Body(c);
            Keep("local-sessions", history);
            return Json(new JsonObject { ["ok"] = true, ["count"] = history["sessions"]?.AsArray().Count ?? 0 });
        case "/api/device/session-samples":
            var samples = await Body(c);
            Keep("session-samples:" + samples["sessionId"], samples);
            return Json(new JsonObject { ["ok"] = true, ["count"] = samples["points"]?.AsArray().Count ?? 0 });
    }
    return Results.NotFound();
}

async Task<IResult> MembersApi(HttpContext c, string path)
{
    var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (parts is ["auth", "discord"])
    {
        var discordId = nextSignIn ?? (100000000000000000 + Interlocked.Increment(ref counter)).ToString();
        nextSignIn = null;
        members.GetOrAdd(discordId, id => new Member(id, "Pilote " + id[^4..]));
        var code = Token();
        codes[code] = discordId;
        return Results.Redirect("https://members-api.example/auth/discord/callback?code=" + code);
    }
    if (parts is ["auth", "discord", "callback"])
    {
        if (!codes.TryRemove(c.Request.Query["code"].ToString(), out var discordId)) return Results.Redirect("https://portal.example/?login=refused");
        var session = Token();
        sessions[session] = discordId;
        var cookie = new CookieOptions { Secure = true, HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax };
        c.Response.Cookies.Append("__Host-raldabex", session, cookie);
        c.Response.Cookies.Append("__Host-raldabex-state", Token(), cookie);
        return Results.Redirect("https://portal.example/?login=discord");
    }
    var member = SessionMember(c);
    if (parts is ["auth", "steam"])
    {
        return Results.Redirect("https://portal.example/?login=" + (member == null ? "refused" : "steam"));
    }
    if (parts is ["api", "public", "kc-mod", var name])
        return drafts.Values.FirstOrDefault(x => x.DownloadName == name) is { File: not null } mod ? Results.Bytes(mod.File, "application/octet-stream") : Results.NotFound();
    if (member == null) return Error("Session absente ou expirée", 401);
    if (parts is ["api", "member", "session"])
    {
        if (c.Request.Method == "GET") return Json(Proof(member));
        sessions.TryRemove(c.Request.Cookies["__Host-raldabex"]!, out _);
        return Json(new JsonObject { ["ok"] = true });
    }
    if (!member.Role) return Error("Rôle Membre KC requis", 403);
    switch (parts)
    {
        case ["api", "member", "desktop", "ticket"]:
            var ticket = Token();
            tickets[ticket] = member.DiscordId;
            return Json(new JsonObject { ["launchUrl"] = "raldabex-kc://pair?ticket=" + ticket });
        case ["api", "member", "pilots", "presence"]:
            presence[member.DiscordId] = c.Request.Method == "POST";
            return Json(new JsonObject { ["ok"] = true });
        case ["api", "member", "leaderboard"]:
            var track = c.Request.Query["track"].ToString();
            var car = c.Request.Query["car"].ToString();
            return Json(new JsonObject { ["track"] = track, ["car"] = car, ["entries"] = new JsonArray(leaderboard.Where(e => (string?)e["track"] == track && (string?)e["car"] == car).OrderBy(e => (int?)e["lapMs"]).Select(e => e.DeepClone()).ToArray()) });
        case ["api", "member", "telemetry"]:
            var id = c.Request.Query["id"].ToString();
            return results.TryGetValue(id, out var result) && (string?)result["owner"] == member.DiscordId && telemetry.TryGetValue(id, out var points)
                ? Json(new JsonObject { ["resultId"] = id, ["points"] = points.DeepClone() }) : Error("Télémétrie absente pour ce résultat", 404);
        case ["api", "member", "mods", var modId, "download"]:
            if (!drafts.TryGetValue(modId, out var mod) || !mod.Published) return Error("Mod inconnu", 404);
            if (mod.Url != null) return Json(new JsonObject { ["externalUrl"] = mod.Url });
            mod.DownloadName = modId + "." + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "." + Token();
            return Json(new JsonObject { ["url"] = "https://members-api.example/api/public/kc-mod/" + mod.DownloadName, ["filename"] = mod.FileName });
        case ["api", "member", "pilots", "challenges"]:
            var challenge = await Body(c);
            var challengeId = Guid.NewGuid().ToString("D");
            Keep("challenge:" + challengeId, challenge);
            return Json(new JsonObject { ["id"] = challengeId });
        case ["api", "member", "pilots", "challenges", var respondId, "respond"]:
            if (!received.ContainsKey("challenge:" + respondId)) return Error("Défi inconnu", 400);
            Keep("challenge-response:" + respondId, await Body(c));
            return Json(new JsonObject { ["ok"] = true });
        case ["api", "member", "mods", "admin", "status"]:
            return Json(new JsonObject { ["canPublish"] = member.Admin });
        case ["api", "member", "mods", "admin", ..]:
            return member.Admin ? await ModAdmin(c, parts[4..]) : Error("Opération réservée aux administrateurs KC", 403);
    }
    return Results.NotFound();
}

async Task<IResult> ModAdmin(HttpContext c, string[] parts)
{
    switch (parts)
    {
        case ["link"] or ["upload", "init"]:
            var meta = await Body(c);
            // A link is published as soon as it is registered; an upload waits for "publish".
            var draft = new Draft(Guid.NewGuid().ToString("D")) { Meta = meta, Url = (string?)meta["url"], FileName = (string?)meta["filename"], Size = (long?)meta["size"] ?? 0, Published = parts[0] == "link" };
            drafts[draft.Id] = draft;
            return Json(new JsonObject { ["id"] = draft.Id });
        case ["upload", var id, "part", var number] when drafts.TryGetValue(id, out var upload):
            var bytes = await Bytes(c);
            upload.Parts[int.Parse(number)] = bytes;
            return Json(new JsonObject { ["etag"] = Convert.ToHexString(MD5.HashData(bytes)) });
        case ["upload", var id, "complete"] when drafts.TryGetValue(id, out var upload):
            return Complete(upload, await Body(c), "partNumber");
        case ["preview", var id] when drafts.TryGetValue(id, out var withPreview):
            withPreview.Preview = await Bytes(c);
            return Json(new JsonObject { ["ok"] = true });
        case ["publish"]:
            var publish = await Body(c);
            if ((string?)publish["confirmation"] != "PUBLIER KC" || !drafts.TryGetValue((string?)publish["draftId"] ?? "", out var ready) || (ready.File == null && ready.Url == null))
                return Error("Brouillon incomplet", 400);
            ready.Published = true;
            return Json(new JsonObject { ["id"] = ready.Id, ["published"] = true });
        case [var id] when c.Request.Method == "DELETE":
            return drafts.TryRemove(id, out _) ? Json(new JsonObject { ["ok"] = true }) : Error("Mod inconnu", 400);
        case [var id, "classify"] when drafts.TryGetValue(id, out var classified):
            classified.Meta["category"] = (await Body(c))["category"]?.DeepClone();
            return Json(new JsonObject { ["ok"] = true });
    }
    return Error("Brouillon inconnu", 400);
}

// Joins the parts once every listed etag matches and the total is the declared size.
IResult Complete(Draft upload, JsonObject body, string numberKey)
{
    var listed = body["parts"]?.AsArray() ?? [];
    var file = new MemoryStream();
    foreach (var part in listed)
    {
        if (!upload.Parts.TryGetValue((int?)part?[numberKey] ?? 0, out var bytes) || Convert.ToHexString(MD5.HashData(bytes)) != (string?)part?["etag"]) return Error("Segment manquant", 400);
        file.Write(bytes);
    }
    if (file.Length != upload.Size) return Error("Taille finale incorrecte", 400);
    upload.File = file.ToArray();
    return Json(new JsonObject { ["ok"] = true, ["size"] = file.Length });
}

async Task<IResult> Community(HttpContext c, string path)
{
    var member = SessionMember(c);
    if (member == null) return Error("Session absente ou expirée", 401);
    if (!member.Role) return Error("Rôle Membre KC requis", 403);
    var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    switch (parts)
    {
        case ["api", "member", "community", "photos", "upload", "init"]:
            var init = await Body(c);
            var photo = new Draft(Guid.NewGuid().ToString("D")) { Meta = init, Size = (long?)init["size"] ?? 0 };
            photos[photo.Id] = photo;
            return Json(new JsonObject { ["id"] = photo.Id });
        case ["api", "member", "community", "photos", "upload", var id, "part", var number] when photos.TryGetValue(id, out var uploading):
            var bytes = await Bytes(c);
            uploading.Parts[int.Parse(number)] = bytes;
            return Json(new JsonObject { ["etag"] = Convert.ToHexString(MD5.HashData(bytes)) });
        case ["api", "member", "community", "photos", "upload", var id, "complete"] when photos.TryGetValue(id, out var finished):
            var done = Complete(finished, await Body(c), "part");
            if (finished.File != null) finished.Published = true;
            return done;
    }
    return Results.NotFound();
}

// Control routes: only tests and tries call them, to set what a real service would decide.
async Task<IResult> Control(HttpContext c, string path)
{
    if (c.Request.Method == "GET" && path == "/control/state")
        return Json(new JsonObject
        {
            ["received"] = new JsonObject(received.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value.DeepClone()))),
            ["telemetry"] = new JsonObject(telemetry.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value.DeepClone()))),
            ["presence"] = new JsonObject(presence.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value))),
            ["devices"] = new JsonArray(devices.Values.Select(d => (JsonNode)new JsonObject { ["discordId"] = d.DiscordId, ["revoked"] = d.Revoked }).ToArray()),
            ["mods"] = new JsonArray(drafts.Values.Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["published"] = d.Published, ["size"] = d.File?.Length ?? 0, ["preview"] = d.Preview?.Length ?? 0 }).ToArray()),
            ["photos"] = new JsonArray(photos.Values.Select(d => (JsonNode)new JsonObject { ["published"] = d.Published, ["size"] = d.File?.Length ?? 0 }).ToArray())
        });
    var body = await Body(c);
    var discordId = (string?)body["discordId"] ?? "";
    switch (path)
    {
        case "/control/next-signin":
            nextSignIn = discordId;
            members.GetOrAdd(discordId, id => new Member(id, "Pilote")).Name = (string?)body["displayName"] ?? "Pilote";
            return Json(new JsonObject { ["ok"] = true });
        case "/control/member-role":
            members.GetOrAdd(discordId, id => new Member(id, "Pilote")).Role = (bool?)body["granted"] ?? false;
            return Json(new JsonObject { ["ok"] = true });
        case "/control/admin":
            members.GetOrAdd(discordId, id => new Member(id, "Pilote")).Admin = (bool?)body["granted"] ?? false;
            return Json(new JsonObject { ["ok"] = true });
        case "/control/result":
            body["owner"] = discordId;
            results[(string?)body["id"] ?? Guid.NewGuid().ToString("N")] = body;
            return Json(new JsonObject { ["ok"] = true });
        case "/control/leaderboard":
            leaderboard.Add(body);
            return Json(new JsonObject { ["ok"] = true });
        case "/control/release":
            // The release is served as given; its manifest may carry a wrong size or hash on purpose.
            var bytes = Convert.FromBase64String((string?)body["installer"] ?? "");
            var name = "RALDABEX.APPS-" + (string?)body["version"] + "-setup.exe";
            releases[name] = bytes;
            manifest = new JsonObject
            {
                ["version"] = body["version"]?.DeepClone(), ["installerUrl"] = "https://releases.example/raldabex/installer/" + name,
                ["sha256"] = (string?)body["sha256"] ?? Convert.ToHexString(SHA256.HashData(bytes)), ["channel"] = "stable",
                ["sizeBytes"] = (long?)body["sizeBytes"] ?? bytes.Length
            };
            return Json(new JsonObject { ["ok"] = true });
        case "/control/outage":
            outage = (bool?)body["on"] ?? false;
            return Json(new JsonObject { ["ok"] = true });
        case "/control/reset":
            foreach (var m in members.Values) { m.Role = false; m.Admin = false; }
            results.Clear(); telemetry.Clear(); leaderboard.Clear(); received.Clear(); manifest = null; releases.Clear();
            drafts.Clear(); photos.Clear(); presence.Clear();
            return Json(new JsonObject { ["ok"] = true });
    }
    return Results.NotFound();
}

app.Run();

sealed class Member(string discordId, string name)
{
    public string DiscordId { get; } = discordId;
    public string Name { get; set; } = name;
    public bool Role { get; set; }
    public bool Admin { get; set; }
}

sealed record Device(string Token, string DiscordId, DateTimeOffset ExpiresAt)
{
    public bool Revoked { get; set; }
}

sealed class Draft(string id)
{
    public string Id { get; } = id;
    public JsonObject Meta { get; set; } = new();
    public string? Url { get; set; }
    public string? FileName { get; set; }
    public long Size { get; set; }
    public Dictionary<int, byte[]> Parts { get; } = new();
    public byte[]? File { get; set; }
    public byte[]? Preview { get; set; }
    public bool Published { get; set; }
    public string? DownloadName { get; set; }
}
