using Microsoft.Web.WebView2.Core;
using System.Net;
using System.Text.Json;

namespace Raldabex.Desktop;

/// <summary>
/// Outcome of a role check: Authorized and Denied are both false when the check could not decide.
/// </summary>
internal sealed record KcMemberProof(bool Authorized, bool Denied, string Name, string Error);

/// <summary>
/// Checks the members API session held in the sign-in cookies of the web view.
/// </summary>
internal static class KcSessionVerifier
{
    private const string MembersApi = "https://members-api.example";
    private static readonly HttpClient http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };

    private static async Task<string?> SessionCookieAsync(CoreWebView2CookieManager cookieManager)
    {
        var cookies = await cookieManager.GetCookiesAsync(MembersApi);
        var value = cookies.FirstOrDefault(c => c.Name == "__Host-raldabex")?.Value;
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static HttpRequestMessage SessionRequest(HttpMethod method, string cookie)
    {
        var request = new HttpRequestMessage(method, MembersApi + "/api/member/session");
        request.Headers.TryAddWithoutValidation("Cookie", "__Host-raldabex=" + cookie);
        request.Headers.TryAddWithoutValidation("Origin", MembersApi);
        return request;
    }

    internal static async Task<KcMemberProof> CheckAsync(CoreWebView2CookieManager cookieManager)
    {
        var cookie = await SessionCookieAsync(cookieManager);
        if (cookie == null) return new KcMemberProof(false, false, "", "Aucune session Discord KC sur ce PC : connecte Discord.");
        try
        {
            using var request = SessionRequest(HttpMethod.Get, cookie);
            using var response = await http.SendAsync(request);
            // An unknown or expired session (401) leaves the paired-PC proof to decide, like a
            // missing cookie; only a refused role (403) is a denial.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new KcMemberProof(false, response.StatusCode == HttpStatusCode.Forbidden, "", "Session Discord KC refusée (" + (int)response.StatusCode + ") : reconnecte Discord.");
            if (!response.IsSuccessStatusCode) return new KcMemberProof(false, false, "", "Service KC : HTTP " + (int)response.StatusCode);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            // The same proof as /api/device/access for the paired PC: both flags literally true,
            // the member role id and a non-blank discordId.
            bool proven = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("authorized", out var authorized) && authorized.ValueKind == JsonValueKind.True
                && root.TryGetProperty("roleVerified", out var role) && role.ValueKind == JsonValueKind.True
                && root.TryGetProperty("requiredRoleId", out var roleId) && roleId.ValueKind == JsonValueKind.String && roleId.GetString() == "1372915475327090710"
                && root.TryGetProperty("discordId", out var discord) && discord.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(discord.GetString());
            return proven
                ? new KcMemberProof(true, false, MainWindow.ReadVerifiedDiscordName(root), "")
                : new KcMemberProof(false, true, "", "Compte Discord connecté, mais rôle Membre KC non confirmé.");
        }
        catch (HttpRequestException) { return new KcMemberProof(false, false, "", "Connexion réseau au service KC impossible."); }
        catch (TaskCanceledException) { return new KcMemberProof(false, false, "", "Le service KC ne répond pas."); }
        catch (JsonException) { return new KcMemberProof(false, false, "", "Réponse du service KC illisible."); }
    }

    internal static async Task<bool> RevokeAsync(CoreWebView2CookieManager cookieManager)
    {
        var cookie = await SessionCookieAsync(cookieManager);
        if (cookie == null) return false;
        try
        {
            using var request = SessionRequest(HttpMethod.Delete, cookie);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return false;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return false; }
    }

    /// <summary>
    /// A client that sends the session cookie with every request, or null when not signed in. The
    /// caller owns and disposes it.
    /// </summary>
    internal static async Task<HttpClient?> AuthenticatedClientAsync(CoreWebView2CookieManager cookieManager)
    {
        var cookie = await SessionCookieAsync(cookieManager);
        if (cookie == null) return null;
        var client = new HttpClient(new HttpClientHandler { UseCookies = false });
        client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", "__Host-raldabex=" + cookie);
        return client;
    }
}
