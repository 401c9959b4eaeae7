using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Raldabex.Desktop;

/// <summary>
/// Sign-in window for Discord, or the Steam link, on the members API. Its web view shares the
/// environment, and so the cookies, of the main portal view.
/// </summary>
internal sealed class DiscordAuthDialog : Form
{
    private readonly string provider;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };

    internal DiscordAuthDialog(string provider)
    {
        this.provider = provider == "steam" ? "steam" : "discord";
        Text = this.provider == "steam" ? "RALDABEX.APPS — Liaison Steam" : "RALDABEX.APPS — Connexion Discord KC";
        ClientSize = new Size(900, 720);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(15, 15, 17);
        Controls.Add(view);
    }

    internal bool Connected { get; private set; }

    internal string LastError { get; private set; } = "";

    internal async Task InitializeAsync(CoreWebView2Environment environment)
    {
        await view.EnsureCoreWebView2Async(environment);
        view.CoreWebView2!.Settings.IsPasswordAutosaveEnabled = false;
        view.CoreWebView2.NavigationCompleted += async (_, e) =>
        {
            if (IsDisposed) return;
            if (!e.IsSuccess)
            {
                LastError = "Connexion " + (provider == "steam" ? "Steam" : "Discord") + " interrompue" + (e.HttpStatusCode > 0 ? " (HTTP " + e.HttpStatusCode + ")" : "") + ".";
                Close();
                return;
            }
            // The flow ends when the members API sends the browser back to the portal.
            if (!Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out var at) || !at.Host.Equals(new Uri(Program.Portal).Host, StringComparison.OrdinalIgnoreCase)) return;
            var cookies = await view.CoreWebView2.CookieManager.GetCookiesAsync("https://members-api.example");
            Connected = cookies.Any(c => c.Name == "__Host-raldabex" && c.Value.Length > 0);
            if (!Connected) LastError = "Connexion non confirmée par KC : réessaie.";
            Close();
        };
        view.CoreWebView2.Navigate("https://members-api.example/auth/" + provider);
    }
}
