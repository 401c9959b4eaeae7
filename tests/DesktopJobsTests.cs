using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Raldabex.Desktop;
using Xunit;

namespace Raldabex.Tests;

public class DesktopWindowTests : IDisposable
{
    private static int nextId;
    private readonly MainWindow window;
    private readonly CoreWebView2 page;

    public DesktopWindowTests()
    {
        Harness.Ensure();
        File.Delete(Path.Combine(Harness.DataDirectory, "association.json"));
        window = Harness.Ui(() => { var w = new MainWindow(); w.Show(); return w; });
        Harness.WaitFor(() => (bool)Harness.Field(window, "premiumReady")! && ((WebView2)Harness.Field(window, "premium")!).CoreWebView2!.Source.StartsWith("https://raldabex-ui.local/index.html"), "premium shell");
        page = Harness.Ui(() => ((WebView2)Harness.Field(window, "premium")!).CoreWebView2!);
        Harness.WaitFor(() => ((WebView2)Harness.Field(window, "web")!).CoreWebView2 != null, "portal view");
    }

    public void Dispose()
    {
        Harness.Ui(window.Dispose);
        Harness.KillCompanions();
    }

    /// <summary>Posts a request as the premium page and waits for the reply to it.</summary>
    private JsonNode Ask(object request)
    {
        var message = JsonSerializer.SerializeToNode(request)!.AsObject();
        var id = Interlocked.Increment(ref nextId);
        message["id"] = id;
        Harness.Ui(() => page.PostMessageAsPage(message.ToJsonString()));
        string? reply = null;
        Harness.WaitFor(() => (reply = page.PostedMessages.FirstOrDefault(m => JsonNode.Parse(m)!["replyTo"]?.GetValue<int>() == id)) != null, "reply to " + message.ToJsonString());
        return JsonNode.Parse(reply!)!;
    }

    private bool RoleVerified => Harness.Ui(() => (bool)Harness.Field(window, "roleVerified")!);

    private void SignIn(string discordId)
    {
        Harness.Kc("next-signin", new { discordId, displayName = "Pilote " + discordId.Substring(discordId.Length - 4) });
        Assert.True((bool)Ask(new { action = "login", provider = "discord" })["ok"]!);
        Harness.WaitFor(() => Harness.Field(window, "discordAuthDialog") == null, "sign-in dialog closed");
    }

    [Fact]
    public void StartsFullScreenWithPremiumShellAndAnswersPageRequests()
    {
        Assert.Equal(FormBorderStyle.None, Harness.Ui(() => window.FormBorderStyle));
        Assert.Equal(Harness.Ui(() => Screen.FromControl(window).Bounds), Harness.Ui(() => window.Bounds));
        Assert.Contains("\"event\":\"status\"", string.Join("\n", page.PostedMessages));

        var status = Ask(new { action = "status" });
        Assert.True((bool)status["ok"]!);
        Assert.False((bool)status["authenticated"]!);

        Assert.True((bool)Ask(new { action = "visual-preferences-save", values = new Dictionary<string, object> { ["kc64.theme"] = "carbone", ["script"] = "x" } })["ok"]!);
        var values = Ask(new { action = "visual-preferences" })["values"]!.AsObject();
        Assert.Equal("carbone", (string?)values["kc64.theme"]);
        Assert.False(values.ContainsKey("script"));

        Assert.False((bool)Ask(new { action = "local-sessions" })["ok"]!);
        Assert.Equal("Action inconnue", (string?)Ask(new { action = "format-disk" })["error"]);
    }

    [Fact]
    public void DiscordSignInConfirmsMemberThenLocalSessionsListAndLogoutRevokes()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var recorder = new LocalSessionRecorder();
        var start = DateTimeOffset.UtcNow.AddMinutes(-5);
        for (var i = 0; i < 5; i++) recorder.Record(LocalSessionRecorderTests.Frame(start.AddSeconds(i)));
        var recorded = recorder.Current!.Id;
        recorder.Flush();

        SignIn(id);
        Harness.WaitFor(() => RoleVerified, "member role");
        Assert.Equal("Pilote " + id.Substring(id.Length - 4), Harness.Ui(() => (string)Harness.Field(window, "verifiedDiscordName")!));
        var sessions = Ask(new { action = "local-sessions" });
        Assert.Contains(sessions["sessions"]!.AsArray(), s => (string?)s!["Id"] == recorded);
        Assert.Equal(5, (int)Ask(new { action = "local-session-samples", sessionId = recorded })["count"]!);

        var logout = Ask(new { action = "logout" });
        Assert.True((bool)logout["remoteRevoked"]!);
        Assert.False(RoleVerified);
    }

    [Fact]
    public void SignedInAccountWithoutMemberRoleIsDenied()
    {
        SignIn(Harness.NewDiscordId());
        Harness.WaitFor(() => Harness.Ui(() => (string)Harness.Field(window, "authDiagnostic")!).Contains("rôle Membre KC non confirmé"), "denial");
        Assert.False(RoleVerified);
    }
}

public class StartupLockAndUpdaterTests : IDisposable
{
    private readonly string association = Path.Combine(Harness.DataDirectory, "association.json");

    public StartupLockAndUpdaterTests() => Harness.Ensure();

    public void Dispose()
    {
        File.Delete(association);
        Harness.Kc("reset", new { });
    }

    private void Pairing(string apiUrl, DateTimeOffset expiresAt) =>
        File.WriteAllText(association, JsonSerializer.Serialize(new { apiUrl, deviceToken = new string('a', 43), expiresAt = expiresAt.ToString("O") }));

    [Fact]
    public void StartupLockNeedsCurrentGatewayPairing()
    {
        Assert.False(KcStartupLock.HasCurrentAccess());
        Pairing("https://telemetry-gateway.example/", DateTimeOffset.UtcNow.AddDays(1));
        Assert.True(KcStartupLock.HasCurrentAccess());
        Pairing("https://telemetry-gateway.example/", DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.False(KcStartupLock.HasCurrentAccess());
        Pairing("https://elsewhere.example/", DateTimeOffset.UtcNow.AddDays(1));
        Assert.False(KcStartupLock.HasCurrentAccess());
    }

    [Fact]
    public void UpdateWithWrongHashIsRefusedAndNothingNewerDoesNothing()
    {
        var installer = Convert.ToBase64String(new byte[4096]);
        Harness.Kc("release", new { version = "99.0.0", installer, sha256 = new string('0', 64) });
        Assert.Equal("Installateur refusé : taille ou empreinte SHA-256 invalide", Updater.CheckAsync(true).GetAwaiter().GetResult());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "RALDABEX.APPS-99.0.0-setup.exe")));

        Harness.Kc("release", new { version = "1.0.0", installer });
        Assert.StartsWith("RALDABEX.APPS est à jour", Updater.CheckAsync(true).GetAwaiter().GetResult());
    }
}
