/*
 * Update flow driven by a JSON manifest. ReadManifestAsync fetches and deserializes it, and
 * IsNewer compares its version with the running product version. InstallAsync chains these,
 * streams the installer into the temp folder, verifies it, asks the companion to exit and then
 * launches the installer. Expected network, file and launch failures become message strings rather
 * than exceptions, and CheckAsync alone decides whether that text is shown.
 */
#nullable disable
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Raldabex.Desktop;

internal sealed record ReleaseManifest(string Version, string InstallerUrl, string Sha256, string Channel, long SizeBytes);

/// <summary>
/// Reads the release manifest; when it serves a newer version, downloads the installer, checks its
/// size and SHA-256, tells the running companion to exit and starts the installer.
/// </summary>
internal static class Updater
{
    internal const string Started = "Installation de la mise à jour lancée";
    /// <summary>
    /// One shared client serves both the manifest and the installer download, so the 30-minute
    /// timeout covers both.
    /// </summary>
    private static readonly HttpClient http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RALDABEX.APPS", Application.ProductVersion));
        return client;
    }

    internal static async Task<ReleaseManifest> ReadManifestAsync()
    {
        try
        {
            using var response = await http.GetAsync(Program.ReleaseBase + "/raldabex/manifest.json");
            if (!response.IsSuccessStatusCode) return null;
            // Case-insensitive matching lets JSON names such as "installerUrl" fill the record's
            // PascalCase parameters.
            return JsonSerializer.Deserialize<ReleaseManifest>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// Both versions must parse. For example, a served "1.4.0" against a current "1.3.9" returns
    /// true; if either fails to parse, the result is false and InstallAsync reports the app as up
    /// to date.
    /// </summary>
    internal static bool IsNewer(ReleaseManifest manifest) =>
        Version.TryParse(manifest.Version, out var served) && Version.TryParse(Application.ProductVersion, out var current) && served > current;

    /// <summary>
    /// Returns Started once the installer runs, otherwise why nothing was installed; silent shows
    /// nothing, otherwise the user is told the outcome.
    /// </summary>
    internal static async Task<string> CheckAsync(bool silent)
    {
        var outcome = await InstallAsync();
        if (!silent) MessageBox.Show(outcome, "RALDABEX.APPS — Mise à jour");
        return outcome;
    }

    private static async Task<string> InstallAsync()
    {
        var manifest = await ReadManifestAsync();
        if (manifest == null) return "Serveur de mises à jour indisponible";
        if (!IsNewer(manifest)) return "RALDABEX.APPS est à jour (" + Application.ProductVersion + ")";
        // A hex SHA-256 digest is 32 bytes, which is 64 characters, so any other length is
        // rejected before downloading.
        if (manifest.SizeBytes < 1 || manifest.Sha256 is not { Length: 64 }) return "Manifeste de mise à jour invalide";
        // Uses the parsed version, which was already checked in IsNewer. A served "1.4.0" gives
        // "RALDABEX.APPS-1.4.0-setup.exe", and FileMode.Create overwrites an earlier download of
        // the same version.
        var file = Path.Combine(Path.GetTempPath(), "RALDABEX.APPS-" + Version.Parse(manifest.Version) + "-setup.exe");
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering the whole
            // installer in memory.
            using (var response = await http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                // A 404, for example, yields "(HTTP 404)".
                if (!response.IsSuccessStatusCode) return "Téléchargement refusé (HTTP " + (int)response.StatusCode + ")";
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(target);
            }
            // The download block has already closed the response and the file, so the file can be
            // reopened here for hashing.
            long size;
            byte[] hash;
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
            {
                size = stream.Length;
                hash = sha.ComputeHash(stream);
            }
            // Convert.ToHexString produces uppercase digits, so the comparison ignores case. A
            // mismatched file is deleted rather than left in the temp folder.
            if (size != manifest.SizeBytes || !Convert.ToHexString(hash).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                return "Installateur refusé : taille ou empreinte SHA-256 invalide";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return "Téléchargement de la mise à jour interrompu";
        }
        // Sent before the installer starts and its result is ignored; SendControl also reports
        // success when no companion is running.
        Companion.SendControl("EXIT_FOR_UPDATE");
        // UseShellExecute lets the shell launch the downloaded executable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return "Installateur non lancé : " + ex.Message; }
        return Started;
    }
}
