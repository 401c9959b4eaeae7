/*
 * Answers the premium page's web messages and holds the state the main window keeps for its views,
 * timers and sign-in. PremiumMessageReceived parses each message { id, action, … }, picks the
 * handler for the action and sends its result back through ReplyPremium under the same id. The
 * handlers shown here return anonymous objects with ok plus error, message or data. Members-API
 * reads need roleVerified and a client built from the portal view's cookie manager, so that view's
 * CoreWebView2 must exist first. Other handlers stage mod drafts, save visual preferences and the
 * wallpaper into the data directory, and switch the window to the portal view.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Net;
using System.Text.Json;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form
{
    private const string PremiumHost = "raldabex-ui.local";
    private const string MediaHost = "raldabex-media.local";
    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes. That is one more than int.MaxValue, which is why the constant
    /// is a long.
    /// </summary>
    private const long ModMaxBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// The preview field is read with a limit of 7,000,000 base64 characters, which can decode to
    /// about 5,250,000 bytes. So this 5,000,000-byte cap still rejects some previews after
    /// decoding.
    /// </summary>
    private const int ModPreviewMaxBytes = 5_000_000;
    // 1,400,000 base64 characters, the most a chunk message may carry, decode to 1,050,000 bytes.
    private const int ModBridgeChunkMax = 1_050_000;
    private static readonly string ModStageDirectory = Path.Combine(Program.DataDirectory, "mods-to-publish");
    private static readonly string ModStageCatalog = Path.Combine(ModStageDirectory, "catalog.json");
    private readonly string webProfile = Path.Combine(Program.DataDirectory, "WebProfile");

    // Portal view (portal and sign-in sites) and premium shell view.
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly WebView2 premium = new() { Dock = DockStyle.Fill };
    private readonly LocalWorkspace local;
    private readonly Button returnPremium = new()
    {
        Text = "← RETOUR RALDABEX",
        AutoSize = true,
        Location = new System.Drawing.Point(16, 14),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(29, 40, 54),
        ForeColor = Color.DarkOrange,
        Visible = false
    };
    private Panel? kcEventPanel;

    // Legacy toolbar, hidden behind the premium shell.
    private readonly Button reload = new() { Text = "Actualiser", AutoSize = true };
    private readonly Button associate = new() { Text = "Compagnon PC", AutoSize = true };
    private readonly Button localDashboard = new() { Text = "Dashboard local", AutoSize = true };
    private readonly Button hudInGame = new() { Text = "HUD in-game", AutoSize = true };
    private readonly Button localSessions = new() { Text = "Mes sessions", AutoSize = true };
    private readonly Button localTelemetry = new() { Text = "Télémétrie", AutoSize = true };
    private readonly Button localLive = new() { Text = "En direct", AutoSize = true };
    private readonly Button portal = new() { Text = "Portail KC", AutoSize = true };
    private readonly Button discordLogin = new() { Text = "Connexion Discord", AutoSize = true, ForeColor = Color.White };
    private readonly Label message = new() { AutoSize = true, ForeColor = Color.Gainsboro };
    private readonly Label live = new() { AutoSize = true, ForeColor = Color.DarkOrange };

    /// <summary>
    /// Intervals are in milliseconds: 45 s, 2 min, 1 s and 1 h.
    /// </summary>
    private readonly System.Windows.Forms.Timer accessTimer = new() { Interval = 45_000 };
    private readonly System.Windows.Forms.Timer kcPresenceTimer = new() { Interval = 120_000 };
    private readonly System.Windows.Forms.Timer liveTimer = new() { Interval = 1_000 };
    private readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 3_600_000 };
    /// <summary>
    /// Requests made with this client are abandoned after 15 seconds.
    /// </summary>
    private readonly HttpClient accessClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// roleVerified gates OfficialGetAsync: while it is false, no members-API request is sent.
    /// </summary>
    private bool roleVerified, deviceAuthenticated, roleCheckRunning, premiumReady, portalRequested, immersive, updatingLive, kcPresenceInFlight;
    private string verifiedDiscordName = "", authDiagnostic = "Connexion Discord KC requise";
    private DateTimeOffset lastRoleApproved = DateTimeOffset.MinValue;
    private int authEpoch;
    private Rectangle windowedBounds;
    private DiscordAuthDialog? discordAuthDialog;
    private readonly Dictionary<string, PendingModFile> pendingModFiles = new();

    // Injected into the portal page: elements carrying data-kc-view ask for the local views.
    private const string LocalNavigationScript = """
        (() => {
          if (window.__kcLocalNav || !window.chrome || !chrome.webview) return;
          window.__kcLocalNav = true;
          document.addEventListener('click', e => {
            const el = e.target.closest && e.target.closest('[data-kc-view]');
            if (!el) return;
            e.preventDefault();
            chrome.webview.postMessage({ type: 'kc-view', view: el.getAttribute('data-kc-view') });
          }, true);
        })();
        """;

    // Injected into the portal page: raldabex-kc://pair links are handed to the app.
    private const string PairBridgeScript = """
        (() => {
          if (window.__kcPairBridge || !window.chrome || !chrome.webview) return;
          window.__kcPairBridge = true;
          document.addEventListener('click', e => {
            const a = e.target.closest && e.target.closest('a[href^="raldabex-kc://pair"]');
            if (!a) return;
            e.preventDefault();
            chrome.webview.postMessage({ type: 'kc-pair', url: a.getAttribute('href') });
          }, true);
        })();
        """;

    /// <summary>
    /// Gives null until the portal view's CoreWebView2 has been created. The client is built from
    /// that view's cookie manager, so the portal view must be initialised before any members-API
    /// call can succeed.
    /// </summary>
    private async Task<HttpClient?> MemberClientAsync() =>
        web.CoreWebView2 is null ? null : await KcSessionVerifier.AuthenticatedClientAsync(web.CoreWebView2.CookieManager);

    /// <summary>
    /// Reads from the members API with the signed-in client; every outcome comes back as
    /// { ok, data } or { ok, error }, as OfficialModWriteAsync answers.
    /// </summary>
    private async Task<object> OfficialGetAsync(string path)
    {
        // Checked before any network work, so a page asking too early gets an answer at once.
        if (!roleVerified) return new { ok = false, error = "Connexion Discord KC Membre nécessaire" };
        try
        {
            // A fresh client is obtained for each read and disposed when the method returns.
            using var http = await MemberClientAsync();
            if (http == null) return new { ok = false, error = "Reconnecte Discord KC" };
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://members-api.example" + path);
            // TryAddWithoutValidation sets the Origin header without HttpClient's header format
            // checks.
            request.Headers.TryAddWithoutValidation("Origin", "https://members-api.example");
            // ResponseHeadersRead lets the status be checked before the body is read. A 401
            // returns without reading the body at all.
            using var res = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (res.StatusCode == HttpStatusCode.Unauthorized) return new { ok = false, status = 401, error = "Session KC expirée : reconnecte Discord" };
            // The body is read for error statuses too, so OfficialError can take a message from
            // it. 4,000,000 is the limit passed to ReadOfficialJsonAsync.
            var doc = await ReadOfficialJsonAsync(res, 4_000_000);
            // The status code is kept in the answer so the page can tell failures apart; the
            // fallback text is used when OfficialError finds nothing.
            if (!res.IsSuccessStatusCode) return new { ok = false, status = (int)res.StatusCode, error = OfficialError(doc, "Données KC indisponibles") };
            return new { ok = true, data = doc };
        }
        catch (HttpRequestException) { return new { ok = false, error = "Service KC inaccessible" }; }
        catch (TaskCanceledException) { return new { ok = false, error = "Le serveur KC met trop de temps à répondre" }; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return new { ok = false, error = "Réponse KC invalide" }; }
    }

    /// <summary>
    /// Builds a draft with a fresh GUID id, each text field bounded by ModField at the given
    /// length. url is read only when source is "modsfire" and is "" otherwise. The draft is
    /// returned without being added to any catalog.
    /// </summary>
    private LocalModDraft NewStage(JsonElement req, string source, string filename, long size)
    {
        var item = new LocalModDraft
        {
            id = Guid.NewGuid().ToString("D"),
            title = ModField(req, "title", 120),
            kind = ModField(req, "kind", 25),
            category = ModField(req, "category", 30),
            description = ModField(req, "description", 1600),
            author = ModField(req, "author", 120),
            version = ModField(req, "version", 40),
            license = ModField(req, "license", 120),
            source = source,
            filename = filename,
            url = source == "modsfire" ? ModField(req, "url", 500) : "",
            size = size
        };
        // The preview comes as base64; it is kept only when its signature is a PNG, JPG or WEBP.
        var encoded = ModField(req, "preview", 7_000_000);
        // An empty or missing preview skips all image handling.
        if (encoded.Length > 0)
        {
            try
            {
                // Invalid base64 throws FormatException, which the catch below turns into an empty
                // previewExt.
                var bytes = Convert.FromBase64String(encoded);
                var ext = DetectPreviewExt(bytes);
                // Both checks must pass. An unknown signature or a decoded size over 5,000,000
                // bytes drops the preview without an error.
                if (ext != null && bytes.Length <= ModPreviewMaxBytes)
                {
                    // previewExt is set before the file is written. If creating the folder or
                    // writing the file then fails, the catch clears it back to "".
                    item.previewExt = ext;
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(StagePreviewPath(item))!);
                    File.WriteAllBytes(StagePreviewPath(item), bytes);
                }
            }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException) { item.previewExt = ""; }
        }
        return item;
    }

    /// <summary>
    /// Path.GetFileName removes any folder part. Each character other than a letter, digit, '.',
    /// '-', '_' or space becomes '_', and the result is trimmed. Example: "../x/my mod!.zip" gives
    /// "my mod_.zip". Null, an empty result or more than 150 characters gives "".
    /// </summary>
    private static string SafeModName(string name)
    {
        var clean = new string(Path.GetFileName(name ?? "").Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' or ' ' ? c : '_').ToArray()).Trim();
        return clean.Length is > 0 and <= 150 ? clean : "";
    }

    /// <summary>
    /// The extension is compared in lower case, so "A.ZIP" matches. "a.tar.gz" does not, since only
    /// ".gz" is seen.
    /// </summary>
    private static bool IsModArchive(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".zip" or ".7z" or ".rar";

    private static bool ValidModLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
        (uri.Host == "modsfire.com" || uri.Host == "www.modsfire.com") && uri.UserInfo.Length == 0;

    /// <summary>
    /// Maps the signature found by DetectPreviewExt to its MIME type; any other content gives null.
    /// </summary>
    private static string? PhotoMime(byte[] header) => DetectPreviewExt(header) switch
    {
        "png" => "image/png",
        "jpg" => "image/jpeg",
        "webp" => "image/webp",
        _ => null
    };

    /// <summary>
    /// Closes the HUD, then the dashboard; their results are not checked.
    /// </summary>
    private static void StopCompanion()
    {
        Companion.CloseHud();
        Companion.CloseDashboard();
    }

    /// <summary>
    /// Finds the Assetto Corsa folder (the one holding content/cars) under Steam's library and
    /// tells the premium page.
    /// </summary>
    private void LoadAssettoLibraryRoot()
    {
        // Stays null unless a folder with content\cars is found, so registry or file errors end in
        // the not-found answer.
        string? root = null;
        try
        {
            // OpenSubKey gives null when the Steam key is absent, and the ?. then skips the
            // lookup.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string steam)
            {
                // SteamPath may hold forward slashes, so they are turned into the platform
                // separator. Only the steamapps folder directly under that path is checked.
                var candidate = Path.Combine(steam.Replace('/', Path.DirectorySeparatorChar), "steamapps", "common", "assettocorsa");
                if (Directory.Exists(Path.Combine(candidate, "content", "cars"))) root = candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // An event is sent in every case, with ok false and an error text when no folder was
        // found.
        SendPremiumEvent("assetto-library", root == null
            ? new { ok = false, root = "", error = "Dossier Assetto Corsa introuvable dans la bibliothèque Steam" }
            : new { ok = true, root, error = "" });
    }

    /// <summary>
    /// Nothing is sent when no manifest is read or it is not newer.
    /// </summary>
    private async Task PremiumCheckUpdateAsync()
    {
        var manifest = await Updater.ReadManifestAsync();
        if (manifest != null && Updater.IsNewer(manifest)) SendPremiumEvent("update", new { available = true, version = manifest.Version });
    }

    private object SaveVisualPreferences(JsonElement request)
    {
        // values must be a JSON object, otherwise nothing is written.
        if (!request.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Object) return new { ok = false, message = "Préférences invalides" };
        var kept = new Dictionary<string, JsonElement>();
        // Only keys listed in VisualPreferenceKeys are kept; unknown keys are dropped and absent
        // keys stay absent.
        foreach (var key in VisualPreferenceKeys)
            if (values.TryGetProperty(key, out var value)) kept[key] = value;
        var json = JsonSerializer.Serialize(kept);
        // The 32,768 limit applies to the filtered JSON text, in characters.
        if (json.Length > 32768) return new { ok = false, message = "Préférences locales trop volumineuses" };
        try
        {
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous preferences file in place.
            File.WriteAllText(VisualPreferenceFile + ".tmp", json);
            File.Move(VisualPreferenceFile + ".tmp", VisualPreferenceFile, true);
            return new { ok = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, message = "Enregistrement des préférences impossible" }; }
    }

    private object PickWallpaper()
    {
        // The dialog is modal to this window. When it is opened from PremiumMessageReceived, the
        // reply waits until the dialog closes.
        using var dialog = new OpenFileDialog { Title = "RALDABEX · Fond d'écran", Filter = "Images|*.jpg;*.jpeg;*.png;*.webp", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, error = "Annulé" };
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files under 100 bytes or over 30,000,000 bytes are refused before being read.
            if (info.Length is < 100 or > 30_000_000) return new { ok = false, error = "Image de 30 Mo maximum" };
            var bytes = File.ReadAllBytes(dialog.FileName);
            // The type comes from the bytes, not the extension: a PNG named photo.jpg is saved as
            // wallpaper.png.
            var ext = DetectPreviewExt(bytes);
            if (ext == null) return new { ok = false, error = "Image JPG, PNG ou WEBP valide requise" };
            // All three possible names are deleted first, so only one wallpaper file remains.
            // File.Delete does not fail on a missing file.
            foreach (var old in new[] { "jpg", "png", "webp" }) File.Delete(Path.Combine(Program.DataDirectory, "wallpaper." + old));
            File.WriteAllBytes(Path.Combine(Program.DataDirectory, "wallpaper." + ext), bytes);
            return new { ok = true, wallpaperUrl = GetWallpaperUrl() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, error = "Fond d'écran non enregistré" }; }
    }

    private void OpenSite(string url)
    {
        // Returns quietly for a disallowed URL or an uninitialised portal view. The "open-site"
        // action checks IsWebAllowed itself so it can answer with an error.
        if (!IsWebAllowed(url) || web.CoreWebView2 == null) return;
        portalRequested = true;
        premium.Hide();
        local.Hide();
        web.Show();
        web.BringToFront();
        returnPremium.Show();
        // The return button is brought forward after the portal view, so it stays drawn above that
        // view.
        returnPremium.BringToFront();
        web.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// Gives "" when the key is missing, not a string, or null.
    /// </summary>
    private static string PremiumField(JsonElement root, string key) =>
        root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Requests from the premium page: { id, action, … }. Each action goes to its handler and the
    /// result is answered with ReplyPremium(id, result).
    /// </summary>
    private async void PremiumMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other source are dropped with no reply.
        if (!IsPremiumMessage(e.Source)) return;
        int id;
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // Clone is needed because the document is disposed at the end of the using, while root
            // is read later.
            root = document.RootElement.Clone();
            // Without an integer id no reply can be addressed, so such messages are dropped
            // silently.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var idValue) || !idValue.TryGetInt32(out id)) return;
        }
        catch (JsonException) { return; }
        object result;
        try
        {
            // Unknown actions get "Action inconnue". For the two official actions, [9..] strips
            // "official-" ("official-telemetry" becomes "telemetry") before OfficialQuery builds
            // the path. For "login", any provider other than "steam" means discord.
            result = PremiumField(root, "action") switch
            {
                "status" => PremiumStatus(),
                "local-sessions" => ReadLocalSessions(),
                "local-session-delete" => DeleteLocalSession(root),
                "local-session-samples" => ReadLocalSessionSamples(root),
                "official-leaderboard" or "official-telemetry" => OfficialQuery(root, PremiumField(root, "action")[9..]) is { Length: > 0 } query
                    ? await OfficialGetAsync(query)
                    : new { ok = false, error = "Requête officielle incomplète" },
                "mod-download" => await HandleModDownloadAsync(root),
                "mods-stage-list" => StageList(),
                "mods-stage-link" => StageLink(root),
                "mods-stage-pick" => await StagePickFileAsync(root),
                "mods-stage-begin" => StageBegin(root),
                "mods-stage-chunk" => await StageChunkAsync(root),
                "mods-stage-finish" => StageFinish(root),
                "mods-stage-publish" => await StagePublishAsync(root),
                "official-write" => await OfficialModWriteAsync(PremiumField(root, "path"), PremiumField(root, "method"),
                    root.TryGetProperty("payload", out var payload) ? (object)payload : null),
                "community-photo" => await HandleCommunityPhotoPickAsync(ModField(root, "caption", 280)),
                "visual-preferences" => ReadVisualPreferences(),
                "visual-preferences-save" => SaveVisualPreferences(root),
                "wallpaper-pick" => PickWallpaper(),
                "login" => Done(() => ShowAuthentication(PremiumField(root, "provider") == "steam" ? "steam" : "discord")),
                "logout" => await LogoutDiscordAsync(),
                "switch-account" => await SwitchDiscordAsync(),
                "presence" => await UpdateKcPresenceAsync(root.TryGetProperty("offline", out var offline) && offline.ValueKind == JsonValueKind.True),
                "pair" => await PairCompanionAsync(),
                "show-local" => Done(() => ShowLocal(PremiumField(root, "view"))),
                "show-official" => Done(() => ShowOfficial(PremiumField(root, "screen"))),
                "open-site" => IsWebAllowed(PremiumField(root, "url")) ? Done(() => OpenSite(PremiumField(root, "url"))) : new { ok = false, error = "Site non autorisé" },
                "companion-launch" => new { ok = Companion.Launch(false) },
                "companion-dashboard" => Done(Companion.Dashboard),
                "companion-hud" => Done(Companion.Hud),
                "companion-close-hud" => new { ok = Companion.CloseHud() },
                "companion-close-dashboard" => new { ok = Companion.CloseDashboard() },
                "window-mode" => Done(() => SetImmersiveMode(root.TryGetProperty("immersive", out var mode) && mode.ValueKind == JsonValueKind.True)),
                "update-install" => await InstallUpdateAsync(),
                _ => new { ok = false, error = "Action inconnue" }
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only the exception types listed above are turned into an error reply, with the
            // exception's message added.
            result = new { ok = false, error = "Demande impossible : " + ex.Message };
        }
        // The reply carries the request's id so the page can match it to its call.
        ReplyPremium(id, result);
    }

    /// <summary>
    /// Runs the action synchronously and reports ok true. An exception from the action reaches the
    /// caller's catch instead.
    /// </summary>
    private static object Done(Action action)
    {
        action();
        return new { ok = true };
    }

    /// <summary>
    /// The outcome counts as success only when it equals Updater.Started. Any other outcome is
    /// passed back as the message text.
    /// </summary>
    private static async Task<object> InstallUpdateAsync()
    {
        var outcome = await Updater.CheckAsync(true);
        return new UpdateInstallAnswer(outcome == Updater.Started, outcome == Updater.Started ? "" : outcome);
    }
}
