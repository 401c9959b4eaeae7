/*
 * Drives the desktop MainWindow end to end through its two web views: premium, the page the window
 * exchanges JSON requests and events with, and web, the portal view. Post sends a request as the
 * page with a fresh id, and Reply waits in page.PostedMessages for the message whose replyTo holds
 * that id. A request that opens a file dialog is posted first, answered with Harness.ChooseFile,
 * and only then read. Gateway state such as member role, admin flag, next sign-in and releases is
 * set and read through Harness.Kc. Each test starts unpaired and ends with the gateway reset and
 * any companions killed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Raldabex.Desktop;
using Xunit;

namespace Raldabex.Tests;

public class DesktopWindowTests : IDisposable
{
    /// <summary>
    /// Static and raised with Interlocked, so request ids keep growing across test instances and a
    /// reply never matches another request's id.
    /// </summary>
    private static int nextId;
    private readonly MainWindow window;
    private readonly CoreWebView2 page;

    public DesktopWindowTests()
    {
        Harness.Ensure();
        File.Delete(Path.Combine(Harness.DataDirectory, "association.json"));
        window = Harness.Ui(() => { var w = new MainWindow(); w.Show(); return w; });
        // Waits until the premium shell has loaded its local index page, and then until the portal
        // view has its core, before any test sends requests.
        Harness.WaitFor(() => (bool)Harness.Field(window, "premiumReady")! && ((WebView2)Harness.Field(window, "premium")!).CoreWebView2!.Source.StartsWith("https://raldabex-ui.local/index.html"), "premium shell");
        page = Harness.Ui(() => ((WebView2)Harness.Field(window, "premium")!).CoreWebView2!);
        Harness.WaitFor(() => ((WebView2)Harness.Field(window, "web")!).CoreWebView2 != null, "portal view");
    }

    public void Dispose()
    {
        Harness.Ui(window.Dispose);
        // Pairing from the page or the portal starts a companion process, which must not outlive
        // the test.
        Harness.KillCompanions();
        Harness.Kc("reset", new { });
    }

    /// <summary>Posts a request as the premium page and waits for the reply to it.</summary>
    private JsonNode Ask(object request) => Reply(Post(request));

    /// <summary>
    /// Adds the id to the serialized request and posts it through UiPost, so a handler that opens a
    /// file dialog leaves the caller free to answer it with Harness.ChooseFile before calling
    /// Reply.
    /// </summary>
    private int Post(object request)
    {
        var message = JsonSerializer.SerializeToNode(request)!.AsObject();
        var id = Interlocked.Increment(ref nextId);
        message["id"] = id;
        Harness.UiPost(() => page.PostMessageAsPage(message.ToJsonString()));
        return id;
    }

    private JsonNode Reply(int id)
    {
        string? reply = null;
        // Every posted message is parsed; events without replyTo give null and are skipped, so
        // only the reply to this id ends the wait.
        Harness.WaitFor(() => (reply = page.PostedMessages.FirstOrDefault(m => JsonNode.Parse(m)!["replyTo"]?.GetValue<int>() == id)) != null, "reply to request " + id);
        return JsonNode.Parse(reply!)!;
    }

    private static string TempFile(string name, byte[] bytes)
    {
        // A 32-character id and a dash go before the name, so files never clash and the given name
        // stays as the suffix.
        var path = Path.Combine(Harness.DataHome, Guid.NewGuid().ToString("N") + "-" + name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private bool RoleVerified => Harness.Ui(() => (bool)Harness.Field(window, "roleVerified")!);

    private void SignIn(string discordId)
    {
        // The display name ends with the last four digits of the id, which the sign-in test
        // compares with verifiedDiscordName.
        Harness.Kc("next-signin", new { discordId, displayName = "Pilote " + discordId.Substring(discordId.Length - 4) });
        Assert.True((bool)Ask(new { action = "login", provider = "discord" })["ok"]!);
        // Sign-in only counts as finished once the authentication dialog field has been cleared.
        Harness.WaitFor(() => Harness.Field(window, "discordAuthDialog") == null, "sign-in dialog closed");
    }

    [Fact]
    public void StartsFullScreenWithPremiumShellAndAnswersPageRequests()
    {
        Assert.Equal(FormBorderStyle.None, Harness.Ui(() => window.FormBorderStyle));
        Assert.Equal(Harness.Ui(() => Screen.FromControl(window).Bounds), Harness.Ui(() => window.Bounds));
        // The window sends its status to the page by itself at startup, before any request.
        Assert.Contains("\"event\":\"status\"", string.Join("\n", page.PostedMessages));

        var status = Ask(new { action = "status" });
        Assert.True((bool)status["ok"]!);
        Assert.False((bool)status["authenticated"]!);

        // The save must drop the unknown key script while keeping the theme key.
        Assert.True((bool)Ask(new { action = "visual-preferences-save", values = new Dictionary<string, object> { ["kc64.theme"] = "carbone", ["script"] = "x" } })["ok"]!);
        var values = Ask(new { action = "visual-preferences" })["values"]!.AsObject();
        Assert.Equal("carbone", (string?)values["kc64.theme"]);
        Assert.False(values.ContainsKey("script"));

        // Local sessions are refused until a member signs in.
        Assert.False((bool)Ask(new { action = "local-sessions" })["ok"]!);
        Assert.Equal("Action inconnue", (string?)Ask(new { action = "format-disk" })["error"]);

        // Builds an empty game folder under a Steam path written to the current-user registry for
        // LoadAssettoLibraryRoot to find; the key is deleted in finally so no other test sees it.
        var assetto = Path.Combine(Harness.DataHome, "steam", "steamapps", "common", "assettocorsa");
        Directory.CreateDirectory(Path.Combine(assetto, "content", "cars"));
        using (var steam = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) steam.SetValue("SteamPath", Path.Combine(Harness.DataHome, "steam"));
        try { Harness.Ui(() => Harness.Call(window, "LoadAssettoLibraryRoot")); }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam"); }
        // The path is compared in its JSON-serialized form because it appears escaped inside the
        // posted event.
        Assert.Contains(page.PostedMessages, m => m.Contains("\"event\":\"assetto-library\"") && m.Contains(JsonSerializer.Serialize(assetto)));

        // Leaving immersive mode brings back a sizable window border.
        Ask(new { action = "window-mode", immersive = false });
        Assert.Equal(FormBorderStyle.Sizable, Harness.Ui(() => window.FormBorderStyle));

    }

    [Fact]
    public void DiscordSignInConfirmsMemberThenLocalSessionsListAndLogoutRevokes()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var recorder = new LocalSessionRecorder();
        var start = DateTimeOffset.UtcNow.AddMinutes(-5);
        // Five frames one second apart, each well past the sampling interval, give a session of 5
        // samples.
        for (var i = 0; i < 5; i++) recorder.Record(LocalSessionRecorderTests.Frame(start.AddSeconds(i)));
        var recorded = recorder.Current!.Id;
        recorder.Flush();

        SignIn(id);
        Harness.WaitFor(() => RoleVerified, "member role");
        Assert.Equal("Pilote " + id.Substring(id.Length - 4), Harness.Ui(() => (string)Harness.Field(window, "verifiedDiscordName")!));
        var sessions = Ask(new { action = "local-sessions" });
        // Sessions are serialized with their C# property names, hence Id.
        Assert.Contains(sessions["sessions"]!.AsArray(), s => (string?)s!["Id"] == recorded);
        Assert.Equal(5, (int)Ask(new { action = "local-session-samples", sessionId = recorded })["count"]!);

        Ask(new { action = "show-local", view = "sessions" });
        var local = (LocalWorkspace)Harness.Field(window, "local")!;
        Assert.True(Harness.Ui(() => local.Visible));
        var table = (DataGridView)Harness.Field(local, "table")!;
        Assert.Contains(Harness.Ui(() => table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag).ToList()), tag => tag == recorded);
        // selectedId is set directly to pick the recorded session before switching to the
        // telemetry view.
        Harness.Ui(() => { Harness.SetField(local, "selectedId", recorded); local.ShowView("telemetry"); });
        Assert.Contains("5 mesures", Harness.Ui(() => ((Label)Harness.Field(local, "metrics")!).Text));

        // UpdateLocalTelemetry reads this file; the header label shows 123.4 km/h without
        // decimals, next to the rpm value.
        File.WriteAllText(Path.Combine(Harness.DataDirectory, "live-telemetry.json"), JsonSerializer.Serialize(new { timestamp = DateTimeOffset.UtcNow.ToString("O"), track = "spa", car = "ks_porsche", speedKmh = 123.4f, rpm = 4567, gear = 3, completedLaps = 2 }));
        Harness.Ui(() => (Task)Harness.Call(window, "UpdateLocalTelemetry")!).GetAwaiter().GetResult();
        Assert.Equal("AC LIVE : 123 km/h · 4567 rpm", Harness.Ui(() => ((Label)Harness.Field(window, "live")!).Text));
        Harness.Ui(() => local.ShowView("live"));
        Assert.Equal("123 km/h", Harness.Ui(() => ((Label)Harness.Field(local, "activeSpeed")!).Text));
        // The status reply maps completedLaps to telemetry.lap, assettoCorsaDetected to
        // capture.gameRunning and samples to capture.currentSamples.
        File.WriteAllText(Path.Combine(Harness.DataDirectory, "telemetry-state.json"), JsonSerializer.Serialize(new { updatedAt = DateTimeOffset.UtcNow.ToString("O"), capturing = true, reason = "Capture locale en cours", assettoCorsaDetected = true, samples = 42, recorderError = "" }));
        var status = Ask(new { action = "status" });
        Assert.Equal(2, (int)status["telemetry"]!["lap"]!);
        Assert.Equal((true, 42), ((bool)status["capture"]!["gameRunning"]!, (int)status["capture"]!["currentSamples"]!));
        // A fractional rpm is not shown, and the previous reading stays.
        File.WriteAllText(Path.Combine(Harness.DataDirectory, "live-telemetry.json"), JsonSerializer.Serialize(new { timestamp = DateTimeOffset.UtcNow.ToString("O"), speedKmh = 130f, rpm = 4600.5 }));
        Harness.Ui(() => (Task)Harness.Call(window, "UpdateLocalTelemetry")!).GetAwaiter().GetResult();
        Assert.Equal("AC LIVE : 123 km/h · 4567 rpm", Harness.Ui(() => ((Label)Harness.Field(window, "live")!).Text));

        // Logout must revoke the session on the gateway as well as clear the local member flag.
        var logout = Ask(new { action = "logout" });
        Assert.True((bool)logout["remoteRevoked"]!);
        Assert.False(RoleVerified);
    }

    /// <summary>
    /// Holds the id of the last member signed in; the portal test needs it to build a pairing link
    /// for the same account.
    /// </summary>
    private string SignedIn = "";

    private string SignInMember(bool admin = false)
    {
        var id = SignedIn = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        // The admin flag is written every time, false by default, so staging rights come only from
        // the admin argument.
        Harness.Kc("admin", new { discordId = id, granted = admin });
        SignIn(id);
        Harness.WaitFor(() => RoleVerified, "member role");
        return id;
    }

    [Fact]
    public void PagePairsTheCompanionWhichTheGatewayThenConfirms()
    {
        SignInMember();
        var paired = Ask(new { action = "pair" });
        Assert.True((bool)paired["ok"]!, paired.ToJsonString());
        // Once the page has paired the PC, CheckPairedDeviceAsync reports it as an authorized
        // device.
        Assert.Equal("KC_AUTHORIZED_DEVICE", Harness.Ui(() => ((Task<string>)Harness.Call(window, "CheckPairedDeviceAsync")!)).GetAwaiter().GetResult());

        // Once the session has expired on the server (401), the paired PC still confirms the member.
        Assert.True(KcSessionVerifier.RevokeAsync(Harness.Ui(() => ((WebView2)Harness.Field(window, "web")!).CoreWebView2!.CookieManager)).GetAwaiter().GetResult());
        // VerifyRoleAsync is called again on each poll until the paired device confirms the member
        // in place of the revoked cookie session.
        Harness.WaitFor(() => { Harness.Ui(() => Harness.Call(window, "VerifyRoleAsync")); return Harness.Ui(() => (bool)Harness.Field(window, "deviceAuthenticated")!); }, "member confirmed by the paired PC");
        Assert.True(RoleVerified);
    }

    [Fact]
    public void PortalViewGetsItsScriptsHandsLocalViewRequestsAndRefusesOtherSites()
    {
        SignInMember();
        var portal = Harness.Ui(() => ((WebView2)Harness.Field(window, "web")!).CoreWebView2!);
        Assert.True((bool)Ask(new { action = "open-site", url = "https://portal.example/" })["ok"]!);
        // At least two scripts must have run in the portal, and one of them must be
        // PairBridgeScript, read by reflection from MainWindow.
        Harness.WaitFor(() => portal.Source == "https://portal.example/" && portal.ExecutedScripts.Count >= 2, "portal loaded");
        Assert.Contains((string)typeof(MainWindow).GetField("PairBridgeScript", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!, portal.ExecutedScripts);

        // Navigation to another site is cancelled, so the source stays on the portal.
        Harness.Ui(() => portal.Navigate("https://elsewhere.example/"));
        Harness.Ui(() => portal.PendingNavigation).GetAwaiter().GetResult();
        Assert.Equal("https://portal.example/", portal.Source);

        // A kc-view message from the portal opens the local workspace.
        Harness.Ui(() => portal.PostMessageAsPage("{\"type\":\"kc-view\",\"view\":\"telemetry\"}"));
        Assert.True(Harness.Ui(() => ((LocalWorkspace)Harness.Field(window, "local")!).Visible));
        Assert.Equal("Site non autorisé", (string?)Ask(new { action = "open-site", url = "https://elsewhere.example/" })["error"]);

        // A pairing link met in the portal goes to the companion, which pairs this PC.
        var association = Path.Combine(Harness.DataDirectory, "association.json");
        var link = Harness.PairLink(SignedIn);
        // The kc-pair message hands the link to the companion, which writes association.json; the
        // longer wait also covers the companion's own startup.
        Harness.Ui(() => portal.PostMessageAsPage(JsonSerializer.Serialize(new { type = "kc-pair", url = link })));
        Harness.WaitFor(() => File.Exists(association), "companion paired", 60);
    }

    [Fact]
    public void AdminStagesArchiveThroughChunksThenPublishesItWithPreview()
    {
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13 };
        // 3000 bytes that count 0 to 255 over and over, so a misplaced chunk would change the
        // bytes compared at the end.
        var archive = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var meta = new { title = "Pack GT3", kind = "car_pack", category = "general", author = "KC", version = "1.0", license = "Libre KC" };
        // Staging is refused before an admin has signed in.
        Assert.False((bool)Ask(new { action = "mods-stage-link", meta.title, meta.kind, meta.category, meta.author, meta.version, meta.license, url = "https://example.org/x" })["ok"]!);

        SignInMember(admin: true);
        var begin = Ask(new { action = "mods-stage-begin", meta.title, meta.kind, meta.category, meta.author, meta.version, meta.license, filename = "pack.zip", size = archive.Length, preview = Convert.ToBase64String(png) });
        var uploadId = (string)begin["uploadId"]!;
        // A chunk at offset 10 is refused while nothing has been written; the whole archive then
        // goes as one chunk at offset 0, and written reports all 3000 bytes.
        Assert.False((bool)Ask(new { action = "mods-stage-chunk", uploadId, offset = 10, encoded = Convert.ToBase64String(archive) })["ok"]!);
        Assert.Equal(archive.Length, (int)Ask(new { action = "mods-stage-chunk", uploadId, offset = 0, encoded = Convert.ToBase64String(archive) })["written"]!);
        Assert.True((bool)Ask(new { action = "mods-stage-finish", uploadId })["ok"]!);
        // After finish, the list shows the upload with a previewUrl for the preview sent with
        // begin.
        Assert.Contains(Ask(new { action = "mods-stage-list" })["items"]!.AsArray(), i => (string?)i!["id"] == uploadId && (string?)i["previewUrl"] != null);

        var published = Ask(new { action = "mods-stage-publish", modId = uploadId });
        Assert.True((bool)published["ok"]!, published.ToJsonString());
        var mod = Harness.Kc("state")["mods"]!.AsArray().Single();
        // The gateway holds one published mod whose size and preview length match the 3000-byte
        // archive and the 12-byte preview.
        Assert.Equal((true, archive.Length, png.Length), ((bool)mod!["published"]!, (int)mod["size"]!, (int)mod["preview"]!));

        // Members download the published archive through the save dialog.
        var saved = Path.Combine(Harness.DataHome, Guid.NewGuid().ToString("N") + ".zip");
        var download = Post(new { action = "mod-download", modId = (string)mod["id"]! });
        // Harness.ChooseFile answers the save dialog that mod-download opened.
        Harness.ChooseFile(saved);
        Assert.True((bool)Reply(download)["ok"]!);
        Assert.Equal(archive, File.ReadAllBytes(saved));
    }

    [Fact]
    public void AdminPublishesModsFireLinkThatMembersGetAsItsExternalUrl()
    {
        SignInMember(admin: true);
        var request = new { action = "mods-stage-link", title = "Pack GT3", kind = "car_pack", category = "general", author = "KC", version = "1.0", license = "Libre KC", url = "https://modsfire.com/pack-gt3" };
        // Link staging needs no file; publish takes the returned item id.
        var link = Ask(request);
        Assert.True((bool)Ask(new { action = "mods-stage-publish", modId = (string)link["item"]!["id"]! })["ok"]!);

        // An unreadable catalog refuses the next link instead of being replaced by it.
        var catalog = Path.Combine(Harness.DataDirectory, "mods-to-publish", "catalog.json");
        var good = File.ReadAllText(catalog);
        // One trailing character makes catalog.json unreadable for the next link request.
        File.WriteAllText(catalog, good + "x");
        var refused = Ask(request);
        var kept = File.ReadAllText(catalog);
        // The good catalog is written back before the assertion, so a failure cannot leave the
        // broken file for later tests.
        File.WriteAllText(catalog, good);
        Assert.Equal((false, good + "x"), ((bool)refused["ok"]!, kept));
        var download = Ask(new { action = "mod-download", modId = (string)Harness.Kc("state")["mods"]!.AsArray().Single()!["id"]! });
        // Mono here has no handler for https addresses, so only the opening itself can fail.
        Assert.True((bool)download["ok"]! || (string?)download["error"] == "Impossible d'ouvrir le lien ModsFire", download.ToJsonString());
    }

    [Fact]
    public void PickedArchiveIsCopiedIntoTheLocalModBank()
    {
        // Picking needs no sign-in here; the 5000 zero bytes only have to arrive unchanged.
        var archive = TempFile("circuit.zip", new byte[5000]);
        var picked = Post(new { action = "mods-stage-pick", title = "Circuit KC", kind = "track", category = "server_race", author = "KC", version = "2.0", license = "Libre KC" });
        Harness.ChooseFile(archive);
        var item = Reply(picked)["item"]!;
        // Substring(33) drops the 32-character id and the dash that TempFile adds, leaving
        // circuit.zip.
        Assert.Equal(("circuit.zip", 5000L), (((string)item["filename"]!).Substring(33), (long)item["size"]!));
        // The copy in mods-to-publish is named after the item id, with .zip.
        Assert.Equal(5000, new FileInfo(Path.Combine(Harness.DataDirectory, "mods-to-publish", (string)item["id"]! + ".zip")).Length);
    }

    [Fact]
    public void MemberPublishesPhotoInEightMegabyteParts()
    {
        SignInMember();
        var photo = new byte[9_000_000];
        // Only the first three bytes are set; the rest of the 9,000,000 bytes stay zero.
        photo[0] = 255; photo[1] = 216; photo[2] = 255;
        var upload = Post(new { action = "community-photo", caption = "Spa au lever du jour" });
        Harness.ChooseFile(TempFile("spa.jpg", photo));
        Assert.True((bool)Reply(upload)["ok"]!);
        // 93 fits a first part of 8 × 1,048,576 = 8,388,608 bytes, which is 93.2 % of 9,000,000;
        // the gateway then holds the photo published at full size.
        Assert.Contains(page.PostedMessages, m => m.Contains("\"event\":\"community-upload-progress\"") && m.Contains("\"percent\":93"));
        var published = Harness.Kc("state")["photos"]!.AsArray().Single();
        Assert.Equal((true, 9_000_000), ((bool)published!["published"]!, (int)published["size"]!));
    }

    [Fact]
    public void PickedWallpaperIsCheckedByItsSignature()
    {
        var fake = Post(new { action = "wallpaper-pick" });
        // 500 bytes of the letter x are refused as a wallpaper.
        Harness.ChooseFile(TempFile("fond.png", Enumerable.Repeat((byte)'x', 500).ToArray()));
        Assert.False((bool)Reply(fake)["ok"]!);
        var png = new byte[500];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.CopyTo(png, 0);
        var real = Post(new { action = "wallpaper-pick" });
        Harness.ChooseFile(TempFile("fond.png", png));
        // The accepted file is served back from the local media host with a v query value.
        Assert.StartsWith("https://raldabex-media.local/wallpaper.png?v=", (string)Reply(real)["wallpaperUrl"]!);
    }

    [Fact]
    public void MemberReadsLeaderboardWritesChallengeAndSetsPresence()
    {
        var id = SignInMember();
        Harness.Kc("leaderboard", new { track = "spa", car = "ks_porsche", driver = "Pilote", lapMs = 138_000 });
        // Leaderboard entries come from the gateway seed; a request that names a track without a
        // car is refused.
        var board = Ask(new { action = "official-leaderboard", track = "spa", car = "ks_porsche" });
        Assert.Equal(138_000, (int)board["data"]!["entries"]![0]!["lapMs"]!);
        Assert.False((bool)Ask(new { action = "official-leaderboard", track = "spa" })["ok"]!);

        // Writes are limited by path and method: a POST to challenges passes, while a DELETE on
        // presence is refused.
        Assert.True((bool)Ask(new { action = "official-write", path = "/api/member/pilots/challenges", method = "POST", payload = new { track = "spa" } })["ok"]!);
        Assert.Equal("Action de publication non autorisée", (string?)Ask(new { action = "official-write", path = "/api/member/pilots/presence", method = "DELETE" })["error"]);

        Assert.True((bool)Ask(new { action = "presence" })["ok"]!);
        // The presence action marks this member id as present in the gateway state.
        Assert.True((bool)Harness.Kc("state")["presence"]![id]!);
    }

    [Fact]
    public void PageIsToldOfNewerVersionAndItsInstallRequestIsAnswered()
    {
        Harness.Kc("release", new { version = "99.0.0", installer = Convert.ToBase64String(new byte[64]), sha256 = new string('0', 64) });
        // The check announces 99.0.0 to the page with an update event, and the install request is
        // then refused with an error naming SHA-256.
        Harness.Ui(() => (Task)Harness.Call(window, "PremiumCheckUpdateAsync")!).GetAwaiter().GetResult();
        Assert.Contains(page.PostedMessages, m => m.Contains("\"event\":\"update\"") && m.Contains("99.0.0"));
        var answer = Ask(new { action = "update-install" });
        Assert.False((bool)answer["ok"]!);
        Assert.Contains("SHA-256", (string?)answer["error"]);
    }

    [Fact]
    public void SwitchAccountSignsOutThenSignsTheNextAccountIn()
    {
        SignInMember();
        var next = Harness.NewDiscordId();
        Harness.Kc("next-signin", new { discordId = next, displayName = "Autre pilote" });
        // Counts login events posted to the page; a higher count after switch-account shows that
        // the queued second account signed in.
        int Logins() => page.PostedMessages.Count(m => m.Contains("\"event\":\"login\""));
        var before = Logins();
        Assert.True((bool)Ask(new { action = "switch-account" })["ok"]!);
        Harness.WaitFor(() => Logins() > before, "second sign-in");
    }

    [Fact]
    public void SignedInAccountWithoutMemberRoleIsDenied()
    {
        // No member role was granted for this id, so sign-in completes but the diagnostic reports
        // the role as not confirmed.
        SignIn(Harness.NewDiscordId());
        Harness.WaitFor(() => Harness.Ui(() => (string)Harness.Field(window, "authDiagnostic")!).Contains("rôle Membre KC non confirmé"), "denial");
        Assert.False(RoleVerified);
    }
}

/// <summary>
/// Writes association.json directly to set the pairing that the startup lock and the desktop modes
/// read, and seeds releases to drive the update path.
/// </summary>
public class StartupLockAndUpdaterTests : IDisposable
{
    private readonly string association = Path.Combine(Harness.DataDirectory, "association.json");

    public StartupLockAndUpdaterTests() => Harness.Ensure();

    public void Dispose()
    {
        File.Delete(association);
        Harness.Kc("reset", new { });
    }

    /// <summary>
    /// Writes a pairing with the given gateway, a 43-character token and an ISO 8601 expiry.
    /// </summary>
    private void Pairing(string apiUrl, DateTimeOffset expiresAt) =>
        File.WriteAllText(association, JsonSerializer.Serialize(new { apiUrl, deviceToken = new string('a', 43), expiresAt = expiresAt.ToString("O") }));

    [Fact]
    public void StartupLockRefusesPairingWithAnotherGateway()
    {
        // A pairing that has not expired still gives no access when it names another gateway.
        Pairing("https://elsewhere.example/", DateTimeOffset.UtcNow.AddDays(1));
        Assert.False(KcStartupLock.HasCurrentAccess());
    }

    /// <summary>
    /// Compiles a tiny program that writes ok to its own path plus .ran, so the test can tell the
    /// installer was started from where it was saved; its bytes go back as base64 for the release
    /// seed.
    /// </summary>
    private static string InstallerThatLeavesAMark()
    {
        var path = Path.Combine(Path.GetTempPath(), "raldabex-installer-" + Guid.NewGuid().ToString("N") + ".exe");
        var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
            "class Setup { static void Main() { System.IO.File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + \".ran\", \"ok\"); } }");
        Assert.Empty(compiled.Errors);
        return Convert.ToBase64String(File.ReadAllBytes(path));
    }

    [Fact]
    public void CompanionUpdateCheckRunsDesktopUpdaterThatClosesCompanionAndStartsCheckedInstaller()
    {
        var installed = Path.Combine(Path.GetTempPath(), "RALDABEX.APPS-99.0.0-setup.exe");
        // Any mark left by an earlier run is removed, so only this run can create it.
        File.Delete(installed + ".ran");
        Harness.Kc("release", new { version = "99.0.0", installer = InstallerThatLeavesAMark() });
        // Every 86,400th timer tick (about 2.4 hours) the companion starts RALDABEX.APPS.exe --check-updates.
        var companion = Harness.Ui(() => { var c = new Companion(null); Harness.SetField(c, "ticks", 86_399); c.Show(); return c; });
        // The companion must close itself first, and then the mark appears next to the saved
        // installer in the temp folder.
        Harness.WaitFor(() => companion.IsDisposed, "companion told EXIT_FOR_UPDATE", 60);
        Harness.WaitFor(() => File.Exists(installed + ".ran"), "installer started", 30);
        Harness.Dispose(companion);
    }

    [Fact]
    public void StartCompanionAndBackgroundModesStartCompanionOnlyForCurrentPairing()
    {
        // Matches the companion by program and its --minimized argument, with a NUL between them.
        bool CompanionRuns() => Harness.Processes("Raldabex.Companion.exe\0--minimized").Count > 0;
        void Run(string mode) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "RALDABEX.APPS.exe " + mode) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory })!.WaitForExit(60_000);

        // A pairing that expired a minute ago must stop both modes from starting the companion;
        // the pause gives a wrongly started one time to appear.
        Pairing("https://telemetry-gateway.example/", DateTimeOffset.UtcNow.AddMinutes(-1));
        Run("--start-companion");
        Run("--background");
        Thread.Sleep(1500);
        Assert.False(CompanionRuns());
        Pairing("https://telemetry-gateway.example/", DateTimeOffset.UtcNow.AddDays(1));
        // Each mode is checked on its own: the companion is killed and its end awaited before the
        // next mode runs.
        foreach (var mode in new[] { "--start-companion", "--background" })
        {
            Run(mode);
            try { Harness.WaitFor(CompanionRuns, "companion started by " + mode); }
            finally { Harness.KillCompanions(); }
            Harness.WaitFor(() => !CompanionRuns(), "companion ended");
        }
    }

    [Fact]
    public void UpdateCheckWithNothingNewerDoesNothing()
    {
        Harness.Kc("release", new { version = "1.0.0", installer = Convert.ToBase64String(new byte[4096]) });
        // A 1.0.0 release is nothing newer, so the check only reports that the program is up to
        // date.
        Assert.StartsWith("RALDABEX.APPS est à jour", Updater.CheckAsync(true).GetAwaiter().GetResult());
    }
}
