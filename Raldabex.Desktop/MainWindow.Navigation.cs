/*
 * Switches the window between the local views, the premium shell and the embedded web view, and
 * keeps a status label updated from a telemetry file on disk. Links go through RouteNavigation:
 * portal links open sign-in or the premium shell, pairing links go to the companion, allowed hosts
 * load in the web view, and other http or https links open in the default browser. The
 * roleVerified flag gates the local views and the telemetry text, and premiumReady decides whether
 * official screens can appear. The event handlers mostly forward to these methods or to async
 * routines elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Raldabex.Desktop;
using Microsoft.Web.WebView2.WinForms;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form
{
    private async Task UpdateLocalTelemetry()
    {
        // updatingLive stops overlapping runs: a tick that arrives while an earlier read is still
        // awaiting the file returns at once. Both early returns here happen before the flag is
        // set, and the finally block clears it on every later path.
        if (updatingLive || IsDisposed) return;
        if (!roleVerified) { live.Text = "Discord KC : accès réservé au rôle Membre"; return; }
        updatingLive = true;
        try
        {
            var path = Path.Combine(Program.DataDirectory, "live-telemetry.json");
            if (!File.Exists(path)) { live.Text = "AC : en attente"; return; }
            var sourceInfo = new FileInfo(path);
            // The file is rejected before parsing when it is under 5 or over 8192 bytes, or was
            // last written more than 6 seconds ago. For example, a file written 10 s ago shows
            // "hors session".
            if (sourceInfo.Length < 5 || sourceInfo.Length > 8192 || DateTime.UtcNow - sourceInfo.LastWriteTimeUtc > TimeSpan.FromSeconds(6))
            {
                live.Text = "AC : hors session";
                return;
            }

            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path, Encoding.UTF8));
            var root = document.RootElement;
            // A second freshness check uses the timestamp inside the JSON. It fails when the
            // timestamp is missing, unparseable, older than 6 s, or more than a minute in the
            // future. GetString throws InvalidOperationException for a non-string value, and the
            // handler below catches it.
            if (!root.TryGetProperty("timestamp", out var timestampElement) ||
                !DateTimeOffset.TryParse(timestampElement.GetString(), out var timestamp) ||
                DateTimeOffset.UtcNow - timestamp > TimeSpan.FromSeconds(6) ||
                timestamp > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                live.Text = "AC : en attente";
                return;
            }

            // GetProperty throws KeyNotFoundException when a field is absent, and GetSingle or
            // GetInt32 throw InvalidOperationException when the value is not a JSON number.
            var speed = root.GetProperty("speedKmh").GetSingle();
            var rpm = root.GetProperty("rpm").GetInt32();
            // An out-of-range reading, such as rpm 40000, returns without touching the label, so
            // the previous text stays.
            if (!float.IsFinite(speed) || speed < -20 || speed > 1500 || rpm < 0 || rpm > 30000) return;

            live.Text = $"AC LIVE : {speed:F0} km/h · {rpm} rpm";
        }
        catch (IOException)
        {
            // An IOException usually means the writer still holds the file. The next tick reads it
            // again.
            live.Text = "AC : relecture...";
        }
        catch (JsonException)
        {
            live.Text = "AC : donnees en cours...";
        }
        catch (KeyNotFoundException)
        {
            live.Text = "AC : format telemetrie incorrect";
        }
        catch (InvalidOperationException)
        {
            live.Text = "AC : relecture...";
        }
        catch (FormatException)
        {
            // GetSingle and GetInt32 throw this for a number they cannot hold, such as a fractional
            // or oversized rpm; like an out-of-range reading, it leaves the previous text.
        }
        finally { updatingLive = false; }
    }

    private void ShowLocal(string view)
    {
        // Without the role this does nothing. Callers also check roleVerified, so the check is
        // repeated.
        if (!roleVerified) return;
        local.ShowView(view);
        web.Visible = false;
        premium.Visible = false;
        local.Visible = true;
        local.BringToFront();
        // The return button only appears when the premium shell is loaded, so there is something
        // to go back to.
        if (premiumReady) { returnPremium.Show(); returnPremium.BringToFront(); }
        message.Text = "Mode local — les donnees restent sur ce PC";
    }

    private void ShowOfficial(string screen)
    {
        if (premiumReady)
        {
            ShowPremiumShell();
            // Only "sessions" and "telemetry" pass through. Any other value, including the empty
            // string sent by the home button, becomes "home".
            SendPremiumEvent("navigate", new { screen = screen is "sessions" or "telemetry" ? screen : "home" });
            return;
        }
        message.Text = "Interface RALDABEX V6 en cours de chargement.";
    }

    private static bool IsPortalPage(string link)
    {
        // Accepts only https on the default port of the portal host, with path "/" or
        // "/index.html"; the query is not checked. For example, the same host on port 8443 is
        // rejected.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || !Uri.TryCreate("https://portal.example", UriKind.Absolute, out var official))
            return false;
        return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(official.Host, StringComparison.OrdinalIgnoreCase) &&
               uri.IsDefaultPort && (uri.AbsolutePath == "/" || uri.AbsolutePath == "/index.html");
    }

    /// <summary>
    /// The lazy "/??" accepts both "pair?ticket=" and "pair/?ticket=". The ticket must be exactly
    /// 43 characters of letters, digits, "_" or "-", and the anchors reject anything after it.
    /// </summary>
    private static bool IsPairUrl(string? link) =>
        link is not null && Regex.IsMatch(link, "^raldabex-kc://pair/??\\?ticket=[A-Za-z0-9_-]{43}$", RegexOptions.IgnoreCase);

    private static bool IsWebAllowed(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
        // Discord and Steam community hosts must match exactly, so their subdomains fail. Any
        // subdomain of steampowered.com is accepted.
        return uri.Host.Equals(new Uri("https://portal.example").Host, StringComparison.OrdinalIgnoreCase) ||
               uri.Host == "discord.com" || uri.Host == "discordapp.com" || uri.Host == "steamcommunity.com" ||
               uri.Host == "steampowered.com" ||
               uri.Host.EndsWith(".steampowered.com", StringComparison.OrdinalIgnoreCase);
    }

    private void RouteNavigation(string? link, bool externalDefault)
    {
        if (string.IsNullOrEmpty(link)) return;
        // The portal is checked first, so portal links never reach the web view or the browser.
        // Other portal paths are dropped when the premium shell is not ready.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(new Uri("https://portal.example").Host, StringComparison.OrdinalIgnoreCase))
        {
            if (uri.AbsolutePath.Equals("/auth/discord", StringComparison.OrdinalIgnoreCase)) ShowAuthentication("discord");
            else if (uri.AbsolutePath.Equals("/auth/steam", StringComparison.OrdinalIgnoreCase)) ShowAuthentication("steam");
            else if (premiumReady) ShowPremiumShell();
            return;
        }
        if (IsPairUrl(link))
        {
            if (!Companion.Pair(link)) message.Text = "Lance le compagnon puis recommence.";
            return;
        }
        // With externalDefault set, even allowed hosts skip the web view and fall through to the
        // browser.
        if (IsWebAllowed(link) && !externalDefault) { web.CoreWebView2.Navigate(link); return; }
        // Schemes other than http and https are ignored without any message.
        if (Uri.TryCreate(link, UriKind.Absolute, out var external) && (external.Scheme is "https" or "http"))
            try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// A single static client is shared by every window, with a 12-second timeout per request.
    /// </summary>
    private static readonly HttpClient kcEventApiHttp = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Both sets compare ordinally, so case matters: "Rally" is not a member.
    /// </summary>
    private static readonly HashSet<string> ModSections = new(StringComparer.Ordinal) { "general", "rally", "drift", "freeroam", "kc_full_speed", "kc_stock_stage", "server_rally", "server_freeroam", "server_drift", "server_race" };
    private static readonly HashSet<string> ModKinds = new(StringComparer.Ordinal) { "car", "car_pack", "track", "skin", "plugin", "tool", "ppfilter", "other" };
    private static readonly string[] VisualPreferenceKeys = ["kc64.theme", "kc64.accent", "kc64.pilot", "kc64.layout", "kc64.hideNav", "kc64.opacity", "raldabex.ui.language", "kc647.onboarding.guide-v2"];
    private static readonly TimeSpan TransientGrace = TimeSpan.FromHours(1);

    internal static bool ValidDiscordImageUrl(string value)
    {
        // An empty value returns true. Any other value must be an absolute https URL with a host,
        // no user info and no fragment.
        if (value.Length == 0) return true;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
               !uri.IsLoopback && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) &&
               !IPAddress.TryParse(uri.Host, out _);
    }

    private void ShowOfficialSessions()
    {
        ShowOfficial("sessions");
    }

    private void OnMainKeyDown(object? c, KeyEventArgs e)
    {
        // F11 always toggles. Escape only acts while immersive mode is on; otherwise it stays
        // unhandled for other controls.
        if (e.KeyCode is Keys.F11)
        {
            ToggleImmersiveMode();
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Escape && immersive)
        {
            ToggleImmersiveMode();
            e.Handled = true;
        }
    }

    private void OnReloadClick(object? c, EventArgs e) { web.Reload(); }

    private void OnDiscordLoginClick(object? c, EventArgs e)
    {
        ShowAuthentication("discord");
    }

    private void OnLaunchCompanionClick(object? c, EventArgs e)
    {
        if (!Companion.Launch(false))
            message.Text = "Compagnon absent ou impossible a ouvrir : utilise DIAGNOSTIQUER-COMPAGNON.cmd";
    }
    private void OnLocalSessionsClick(object? c, EventArgs e) { if (roleVerified) ShowLocal("sessions"); }
    private void OnLocalTelemetryClick(object? c, EventArgs e) { if (roleVerified) ShowLocal("telemetry"); }
    private void OnLocalLiveClick(object? c, EventArgs e) { if (roleVerified) ShowLocal("live"); }

    private void OnOfficialHomeClick(object? c, EventArgs e) { ShowOfficial(""); }

    private async void OnVerifyRoleClick(object? c, EventArgs e)
    {
        await VerifyRoleAsync();
    }

    /// <summary>
    /// Presence updates need the role, but the telemetry tick runs anyway because
    /// UpdateLocalTelemetry checks the role itself and shows the restriction message.
    /// </summary>
    private async void OnPresenceTick(object? c, EventArgs e) { if (roleVerified) await UpdateKcPresenceAsync(false); }
    private async void OnTelemetryTick(object? c, EventArgs e) { await UpdateLocalTelemetry(); }
    private async void OnUpdateCheckTick(object? c, EventArgs e) { await PremiumCheckUpdateAsync(); }

    private void OnEnterImmersiveClick(object? c, EventArgs e)
    {
        SetImmersiveMode(true);
    }

    private async void OnInitializeRequested(object? c, EventArgs e)
    {
        await InitializeAsync();
    }

    private sealed record SkinImage(string id, string name, string preview);
    private sealed record LayoutImage(string id, string name, string preview, string map);
    private sealed record PreviewEntry(string id, string name, string brand, string skin, string layout, string preview, List<SkinImage>? skins = null, List<LayoutImage>? layouts = null, int? powerHp = null, string[]? tags = null, string? carClass = null);
    private sealed partial record KcGarageRelease(string Version, string Url, string Sha256, long Size, string Notes);
}
