/*
 * Builds the main desktop window: a toolbar of buttons above an embedded WebView2 browser and a
 * local workspace panel, with the local views locked behind a recurring role check. Four timers
 * drive background work. The access timer calls VerifyRoleAsync, which first checks the browser's
 * cookies through KcSessionVerifier and, when that is neither authorized nor denied, falls back to
 * a paired-device token read from association.json. ApplyAccess sets roleVerified, the button
 * enable states and the check interval together. Once the window is shown it goes immersive, and
 * InitializeAsync creates the WebView2 environment, wires the message, new-window and navigation
 * handlers, and starts on about:blank.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form
{
    internal MainWindow()
    {
        // The workspace gets a callback that switches back to the official "sessions" view.
        // roleVerified starts false, so the local view buttons do nothing until a check succeeds.
        local = new LocalWorkspace(() => ShowOfficial("sessions"));
        roleVerified = false;
        Text = "RALDABEX.APPS — FENLERO CARTEL";
        MinimumSize = new Size(900, 600);
        ClientSize = new Size(1250, 830);
        StartPosition = FormStartPosition.Manual;
        // Centering example: a 1920x1040 working area at the origin gives left (1920-1250)/2 = 335
        // and top (1040-830)/2 = 105. On a smaller screen, Math.Max clamps the offset to 0 and
        // Math.Min shrinks the size to fit. The result is kept in windowedBounds so leaving
        // immersive mode can restore it.
        Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        windowedBounds = new Rectangle(
            workingArea.Left + Math.Max(0, (workingArea.Width - 1250) / 2),
            workingArea.Top + Math.Max(0, (workingArea.Height - 830) / 2),
            Math.Min(1250, workingArea.Width),
            Math.Min(830, workingArea.Height));
        Bounds = windowedBounds;
        KeyPreview = true;
        // KeyPreview lets the form see keys before the focused child control. F11 always toggles
        // immersive mode, while Escape only leaves it and is ignored in windowed mode.
        KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                ToggleImmersiveMode();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && immersive)
            {
                ToggleImmersiveMode();
                e.Handled = true;
            }
        };
        BackColor = Color.FromArgb(15, 15, 17);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 86,
            BackColor = Color.FromArgb(24, 24, 27),
            Padding = new Padding(12, 6, 10, 5),
            WrapContents = true
        };

        var title = new Label
        {
            Text = "KC  |  RALDABEX.APPS",
            AutoSize = true,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.DarkOrange,
            Margin = new Padding(0, 7, 28, 0)
        };

        // The three local-view buttons also test roleVerified at click time, on top of being
        // disabled by ApplyAccess.
        reload.Click += delegate { web.Reload(); };
        discordLogin.Click += delegate { ShowAuthentication("discord"); };
        associate.Click += delegate
        {
            // Launch(false) returning false is the only failure signal here; it leaves a hint
            // about the diagnostic script in the message label.
            if (!Companion.Launch(false)) message.Text = "Compagnon absent ou impossible a ouvrir : utilise DIAGNOSTIQUER-COMPAGNON.cmd";
        };
        localDashboard.Click += delegate { Companion.Dashboard(); };
        hudInGame.Click += delegate { Companion.Hud(); };
        localSessions.Click += delegate { if (roleVerified) ShowLocal("sessions"); };
        localTelemetry.Click += delegate { if (roleVerified) ShowLocal("telemetry"); };
        localLive.Click += delegate { if (roleVerified) ShowLocal("live"); };
        portal.Click += delegate { ShowOfficial(""); };

        localSessions.ForeColor = Color.DarkOrange;
        localTelemetry.ForeColor = Color.DarkOrange;
        localLive.ForeColor = Color.DarkOrange;
        portal.ForeColor = Color.White;
        reload.ForeColor = Color.White;
        associate.ForeColor = Color.White;
        localDashboard.ForeColor = Color.DarkOrange;
        hudInGame.ForeColor = Color.DarkOrange;
        message.Margin = new Padding(15, 10, 0, 0);

        toolbar.Controls.Add(title);
        toolbar.Controls.Add(reload);
        toolbar.Controls.Add(associate);
        toolbar.Controls.Add(localDashboard);
        toolbar.Controls.Add(hudInGame);
        toolbar.Controls.Add(localSessions);
        toolbar.Controls.Add(localTelemetry);
        toolbar.Controls.Add(localLive);
        toolbar.Controls.Add(portal);
        toolbar.Controls.Add(discordLogin);
        toolbar.Controls.Add(message);
        live.Margin = new Padding(20, 10, 0, 0);
        toolbar.Controls.Add(live);
        // Calling ApplyAccess(false) before the timers start puts the UI in its locked state and
        // sets the access check to the short 45-second interval.
        ApplyAccess(false);
        // Timer ticks are async void delegates, so a slow check can overlap the next tick;
        // VerifyRoleAsync guards against that with roleCheckRunning.
        accessTimer.Tick += async delegate { await VerifyRoleAsync(); };
        accessTimer.Start();
        // Presence updates are skipped entirely while access is not granted.
        kcPresenceTimer.Tick += async delegate { if (roleVerified) await UpdateKcPresenceAsync(false); };
        kcPresenceTimer.Start();
        liveTimer.Tick += async delegate
        {
            await UpdateLocalTelemetry();
        };
        liveTimer.Start();
        updateTimer.Tick += async delegate { await PremiumCheckUpdateAsync(); };
        updateTimer.Start();

        // Both content views start hidden; which one becomes visible is decided later, for example
        // by ShowLocal or the premium shell.
        Controls.Add(web);
        web.Hide();
        Controls.Add(local);
        local.Hide();
        Controls.Add(toolbar);
        SetupPremiumShell(toolbar);
        // The two Shown handlers run in subscription order: the window goes immersive first, then
        // WebView2 initialization begins.
        Shown += delegate { SetImmersiveMode(true); };
        Shown += async delegate { await InitializeAsync(); };
    }

    private void ToggleImmersiveMode() => SetImmersiveMode(!immersive);

    /// <summary>
    /// Returns early when the mode already matches, so repeated calls are harmless. windowedBounds
    /// is only captured from a bordered window in the Normal state, so a maximized or borderless
    /// window never overwrites the saved size. WindowState is reset to Normal before Bounds is set
    /// so the explicit bounds take effect.
    /// </summary>
    private void SetImmersiveMode(bool enabled)
    {
        if (enabled == immersive) return;
        if (enabled)
        {
            if (FormBorderStyle != FormBorderStyle.None && WindowState == FormWindowState.Normal)
                windowedBounds = Bounds;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Screen screen = Screen.FromControl(this);
            Bounds = screen.Bounds;
            immersive = true;
        }
        else
        {
            immersive = false;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = windowedBounds;
        }
        // The premium shell is only told about the mode change once premiumReady is set.
        if (premiumReady) SendPremiumEvent("window-mode", new { immersive });
    }

    protected override void Dispose(bool disposing)
    {
        // Each timer is stopped before disposal so no further ticks fire, and the shared HTTP
        // client used for device checks is released with them.
        if (disposing)
        {
            updateTimer.Stop();
            updateTimer.Dispose();
            accessTimer.Stop();
            accessTimer.Dispose();
            kcPresenceTimer.Stop();
            kcPresenceTimer.Dispose();
            liveTimer.Stop();
            liveTimer.Dispose();
            accessClient.Dispose();
        }
        base.Dispose(disposing);
    }

    private void ApplyAccess(bool granted)
    {
        // Granted access rechecks every 600_000 ms (10 minutes); locked access rechecks every
        // 45_000 ms (45 seconds). Revoking access also clears the displayed name and the
        // device-authentication flag.
        roleVerified = granted;
        if (!granted) { verifiedDiscordName = ""; deviceAuthenticated = false; }
        accessTimer.Interval = granted ? 600_000 : 45_000;
        localSessions.Enabled = granted;
        localTelemetry.Enabled = granted;
        localLive.Enabled = granted;
        localDashboard.Enabled = granted;
        hudInGame.Enabled = granted;
        // Association must remain possible even before Discord validation: the paired PC
        // application performs the KC role proof and is the only part allowed to write AC files.
        associate.Enabled = true;
        // On lockout the local workspace is hidden. The premium shell is brought back only when it
        // is ready and the user has not asked for the portal.
        if (!granted)
        {
            local.Hide();
            if (premiumReady && !portalRequested) ShowPremiumShell();
        }
        message.Text = granted
            ? "RALDABEX " + Application.ProductVersion + " — rôle Membre confirmé côté Worker"
            : "RALDABEX " + Application.ProductVersion + " — vérification du rôle requise";
    }

    /// <summary>
    /// An outage does not lock a member out right away. While access is granted and the last
    /// approval is younger than TransientGrace, only the message changes. Explicit denials set
    /// lastRoleApproved to MinValue, so after one of those the grace branch can never apply.
    /// </summary>
    private void TemporaryAccessFailure(string description)
    {
        if (roleVerified && DateTimeOffset.UtcNow - lastRoleApproved < TransientGrace)
        {
            message.Text = "KC : vérification momentanément indisponible — dernière validation conservée (1 h max). " + description;
            return;
        }
        ApplyAccess(false);
        authDiagnostic = "Service KC inaccessible : " + description;
        message.Text = "KC : validation indisponible. " + description + " — utilise Connexion Discord si la session Windows a expiré.";
    }

    // Never forwards the device token to a browser or logs it. The response is only a capability/status.
    private async Task<string> CheckPairedDeviceAsync()
    {
        // Every exit path returns a status string instead of throwing: each caught exception type
        // maps to a KC_DEVICE_* code, and any local-file problem returns KC_NO_PAIR without making
        // a network call.
        try
        {
            string path = Path.Combine(Program.DataDirectory, "association.json");
            if (!File.Exists(path)) return "KC_NO_PAIR";
            var info = new FileInfo(path);
            // Files under 25 bytes or over 8192 bytes are rejected before parsing.
            if (info.Length < 25 || info.Length > 8192) return "KC_NO_PAIR";
            using JsonDocument data = JsonDocument.Parse(await File.ReadAllTextAsync(path));
            JsonElement root = data.RootElement;
            if (!root.TryGetProperty("deviceToken", out JsonElement tokenElement)) return "KC_NO_PAIR";
            string token = tokenElement.GetString() ?? "";
            // The token must be exactly 43 characters drawn from letters, digits, underscore and
            // hyphen.
            if (!Regex.IsMatch(token, "^[A-Za-z0-9_-]{43}$")) return "KC_NO_PAIR";
            // The stored apiUrl must be https on the gateway host, otherwise the pairing is
            // ignored; the request itself always goes to the fixed gateway URL.
            if (!root.TryGetProperty("apiUrl", out JsonElement apiElement)
                || !Uri.TryCreate(apiElement.GetString(), UriKind.Absolute, out Uri? api)
                || api.Scheme != "https"
                || !api.Host.Equals(new Uri("https://telemetry-gateway.example").Host, StringComparison.OrdinalIgnoreCase)) return "KC_NO_PAIR";
            // A missing, unparseable or past expiresAt value stops the check before any request is
            // sent.
            if (!root.TryGetProperty("expiresAt", out JsonElement expires)
                || !DateTimeOffset.TryParse(expires.GetString(), out DateTimeOffset expiry) || expiry <= DateTimeOffset.UtcNow) return "KC_NO_PAIR";
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://telemetry-gateway.example/api/device/access");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await accessClient.SendAsync(request);
            // 401 and 403 count as revocation. Any other failure keeps its code, for example a 500
            // becomes "KC_DEVICE_HTTP_500", and is later treated as temporary.
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) return "KC_DEVICE_REVOKED";
            if (!response.IsSuccessStatusCode) return "KC_DEVICE_HTTP_" + (int)response.StatusCode;
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            JsonElement answer = doc.RootElement;
            // All five checks must hold: authorized and roleVerified must be the JSON literal true
            // (the string "true" fails), requiredRoleId must equal the fixed id, and discordId
            // must be non-blank. A successful response that fails any of them is reported as
            // revoked.
            bool authorized = answer.TryGetProperty("authorized", out JsonElement a) && a.ValueKind == JsonValueKind.True
                && answer.TryGetProperty("roleVerified", out JsonElement role) && role.ValueKind == JsonValueKind.True
                && answer.TryGetProperty("requiredRoleId", out JsonElement requiredRole)
                && requiredRole.GetString() == "1372915475327090710"
                && answer.TryGetProperty("discordId", out JsonElement discord) && !string.IsNullOrWhiteSpace(discord.GetString());
            if (authorized)
            {
                // The display name is stored as a side effect before the status is returned.
                verifiedDiscordName = ReadVerifiedDiscordName(answer);
                return "KC_AUTHORIZED_DEVICE";
            }
            return "KC_DEVICE_REVOKED";
        }
        catch (HttpRequestException) { return "KC_DEVICE_NETWORK"; }
        catch (TaskCanceledException) { return "KC_DEVICE_TIMEOUT"; }
        catch (IOException) { return "KC_DEVICE_UNAVAILABLE"; }
        catch (JsonException) { return "KC_DEVICE_BAD_RESPONSE"; }
        catch (UnauthorizedAccessException) { return "KC_DEVICE_UNAVAILABLE"; }
        catch (InvalidOperationException) { return "KC_DEVICE_BAD_RESPONSE"; }
    }

    // The device payload is display-only. Role authorization still comes from /api/device/access.
    internal static string ReadVerifiedDiscordName(JsonElement root)
    {
        // A missing or non-string displayName yields "".
        if (!root.TryGetProperty("displayName", out JsonElement displayName)
            || displayName.ValueKind != JsonValueKind.String) return "";
        string value = (displayName.GetString() ?? "").Trim();
        // After trimming, the name must be 1 to 64 characters with no control characters. For
        // example, "  Ana  " becomes "Ana", while a 65-character name or one containing a tab
        // becomes "".
        return value.Length is > 0 and <= 64 && !value.Any(char.IsControl)
            ? value
            : "";
    }

    private async Task VerifyRoleAsync()
    {
        // Re-entrancy guard: timer ticks, navigation completion and startup can all call this
        // method. The finally block always clears the flag.
        if (roleCheckRunning) return;
        roleCheckRunning = true;
        // authEpoch is captured before each await, and a result that arrives after the epoch
        // changed is discarded instead of being applied.
        int epoch = authEpoch;
        try
        {
            // Before WebView2 is initialized, the proof is neither authorized nor denied, so the
            // method falls through to the paired-device check.
            KcMemberProof proof = web.CoreWebView2 is null
                ? new KcMemberProof(false, false, "", "Profil WebView2 pas encore initialisé.")
                : await KcSessionVerifier.CheckAsync(web.CoreWebView2.CookieManager);
            if (epoch != authEpoch) return;
            if (proof.Authorized)
            {
                verifiedDiscordName = proof.Name;
                deviceAuthenticated = false;
                bool wasGranted = roleVerified;
                lastRoleApproved = DateTimeOffset.UtcNow;
                ApplyAccess(true);
                authDiagnostic = "Rôle Membre KC confirmé par le serveur";
                message.Text = "Discord KC : rôle Membre confirmé";
                // Presence (fire-and-forget) and the companion launch only happen on the
                // transition from locked to granted, not on every periodic confirmation.
                if (!wasGranted) _ = UpdateKcPresenceAsync(false);
                if (!wasGranted) Companion.Launch(true);
                ShowPremiumShell();
                SendPremiumEvent("status", PremiumStatus());
                return;
            }
            // An explicit cookie denial locks access at once and skips the device fallback.
            if (proof.Denied)
            {
                lastRoleApproved = DateTimeOffset.MinValue;
                ApplyAccess(false);
                authDiagnostic = proof.Error;
                message.Text = proof.Error;
                SendPremiumEvent("status", PremiumStatus());
                return;
            }

            // The device check only runs when the cookie proof was inconclusive.
            string status = await CheckPairedDeviceAsync();
            if (epoch != authEpoch) return;
            if (status == "KC_AUTHORIZED_DEVICE")
            {
                deviceAuthenticated = true;
                bool wasGranted = roleVerified;
                lastRoleApproved = DateTimeOffset.UtcNow;
                ApplyAccess(true);
                authDiagnostic = "Rôle Membre KC confirmé via le PC associé";
                message.Text = "Discord KC : rôle Membre confirmé via le PC associé";
                if (!wasGranted) _ = UpdateKcPresenceAsync(false);
                if (!wasGranted) Companion.Launch(true);
                ShowPremiumShell();
                SendPremiumEvent("status", PremiumStatus());
                return;
            }
            // Only an explicit revocation locks access outright. KC_NO_PAIR, network, timeout and
            // HTTP errors all go through the grace logic, using the cookie proof's error text as
            // the description.
            if (status == "KC_DEVICE_REVOKED")
            {
                lastRoleApproved = DateTimeOffset.MinValue;
                ApplyAccess(false);
                authDiagnostic = "Liaison PC expirée ou révoquée. Reconnecte Discord.";
                message.Text = authDiagnostic;
                SendPremiumEvent("status", PremiumStatus());
            }
            else
            {
                TemporaryAccessFailure(proof.Error);
                SendPremiumEvent("status", PremiumStatus());
            }
        }
        catch (Exception)
        {
            // An unexpected exception is handled as a temporary outage; no status event is sent to
            // the premium shell on this path.
            TemporaryAccessFailure("Service d'authentification KC indisponible.");
        }
        finally { roleCheckRunning = false; }
    }

    private async Task InstallLocalNavigationAsync()
    {
        try
        {
            // The script is only injected into portal pages, and any script failure is swallowed.
            if (web.CoreWebView2 is null || !IsPortalPage(web.Source?.ToString())) return;
            await web.ExecuteScriptAsync(LocalNavigationScript);
        }
        catch { }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The environment uses the default runtime location and webProfile as its user data
            // folder, so cookies persist there between runs for KcSessionVerifier to read.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, webProfile);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Registering the script for document creation runs it on every future page, in
            // addition to the explicit injection after navigation.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(LocalNavigationScript);
            web.CoreWebView2.Settings.IsWebMessageEnabled = true;
            web.CoreWebView2.WebMessageReceived += delegate(object? _, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from any non-portal source are dropped before parsing.
                if (!IsPortalPage(e.Source)) return;
                try
                {
                    using JsonDocument data = JsonDocument.Parse(e.WebMessageAsJson);
                    JsonElement root = data.RootElement;
                    if (root.ValueKind != JsonValueKind.Object
                        || !root.TryGetProperty("type", out JsonElement kind)) return;
                    // A "kc-view" message with "telemetry" opens the "live" view and "sessions"
                    // opens "sessions". Any other value, or any request made while access is not
                    // verified, is ignored.
                    if (kind.GetString() == "kc-view")
                    {
                        if (!root.TryGetProperty("view", out JsonElement view)) return;
                        string? requested = view.GetString();
                        if (roleVerified && (requested == "sessions" || requested == "telemetry"))
                            ShowLocal(requested == "telemetry" ? "live" : "sessions");
                        return;
                    }
                    // Only "kc-pair" messages carrying a URL that passes IsPairUrl are forwarded
                    // to the companion; a message that fails to parse leaves a retry hint.
                    if (kind.GetString() != "kc-pair" || !root.TryGetProperty("url", out JsonElement urlElement)) return;
                    string? url = urlElement.GetString();
                    if (!IsPairUrl(url)) return;
                    message.Text = Companion.Pair(url)
                        ? "Liaison envoyée au compagnon PC — vérifie sa confirmation"
                        : "Compagnon indisponible — ouvre-le depuis la barre du haut";
                }
                catch { message.Text = "Liaison PC non reçue — réessaie"; }
            };
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.NewWindowRequested += delegate(object? _, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // New windows are never opened. Their target goes through RouteNavigation instead.
                e.Handled = true;
                RouteNavigation(e.Uri, true);
            };
            web.CoreWebView2.NavigationStarting += delegate(object? _, CoreWebView2NavigationStartingEventArgs e)
            {
                // BeginInvoke queues ShowPremiumShell on the UI message loop rather than running
                // it inside the navigation event.
                if (premiumReady && portalRequested && IsPortalPage(e.Uri))
                    BeginInvoke(new Action(ShowPremiumShell));
                // Pair URLs are cancelled and handed to the companion. Any other URL that
                // IsWebAllowed rejects is cancelled and routed elsewhere.
                if (IsPairUrl(e.Uri))
                {
                    e.Cancel = true;
                    if (!Companion.Pair(e.Uri)) message.Text = "Compagnon indisponible — ouvre-le puis réessaie.";
                }
                else if (!IsWebAllowed(e.Uri))
                {
                    e.Cancel = true;
                    RouteNavigation(e.Uri, true);
                }
            };
            web.CoreWebView2.NavigationCompleted += async delegate(object? _, CoreWebView2NavigationCompletedEventArgs e)
            {
                message.Text = e.IsSuccess
                    ? "Connecté au portail KC"
                    : "Portail KC indisponible — accès verrouillé jusqu’à validation Discord";
                // The role check is awaited first, so roleVerified is current before the premium
                // status is sent and before the local navigation script decides whether to
                // install.
                await VerifyRoleAsync();
                if (premiumReady && portalRequested && IsPortalPage(web.Source?.ToString()))
                {
                    ShowPremiumShell();
                    SendPremiumEvent("status", PremiumStatus());
                }
                if (e.IsSuccess && IsPortalPage(web.Source?.ToString()))
                {
                    try
                    {
                        await web.ExecuteScriptAsync(PairBridgeScript);
                        if (roleVerified) await InstallLocalNavigationAsync();
                    }
                    catch { }
                }
            };
            // Starting on about:blank gives the navigation handlers a first completion. The role
            // and update checks are fire-and-forget.
            web.CoreWebView2.Navigate("about:blank");
            _ = VerifyRoleAsync();
            _ = PremiumCheckUpdateAsync();
        }
        catch (Exception)
        {
            // Any failure during setup, including a missing WebView2 runtime, ends here with the
            // install instruction and leaves the browser uninitialized.
            message.Text = "WebView2 Microsoft est nécessaire. Installe Microsoft Edge WebView2 Runtime puis relance RALDABEX.APPS.";
        }
    }
}
