/*
 * Uploads a photo the user picks to the community photo endpoint as a multipart transfer. The
 * file's size and signature are checked first, then an authenticated client is built from the
 * WebView2 cookies. An init call returns an upload id, 8 MiB parts are sent and each must be
 * confirmed by an etag, and the collected part list is posted to complete the upload. PhotoApi
 * builds every request and raises InvalidOperationException on a non-success status; the picker's
 * catch turns that into an ok/error object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form {
    private sealed partial record KcGarageRelease;
    /// <summary>
    /// With default System.Text.Json options, properties serialize under their names as written, so
    /// these lowercase names are the JSON keys; every string defaults to a non-null value.
    /// </summary>
    private sealed class LocalModDraft {
        public string id { get; set; } = "";
        public string title { get; set; } = "";
        public string kind { get; set; } = "other";
        public string category { get; set; } = "general";
        public string description { get; set; } = "";
        public string author { get; set; } = "FENLERO CARTEL";
        public string version { get; set; } = "1.0";
        public string license { get; set; } = "";
        public string source { get; set; } = "modsfire";
        public string filename { get; set; } = "";
        public string url { get; set; } = "";
        public string status { get; set; } = "pending";
        public string remoteDraftId { get; set; } = "";
        public string previewExt { get; set; } = "";
        public bool previewPublished { get; set; }
        public long size { get; set; }
    }
    /// <summary>
    /// Pairs a draft with its temporary file path and the number of bytes written to it.
    /// </summary>
    private sealed class PendingModFile {
        public LocalModDraft mod { get; set; } = new();
        public string tempPath { get; set; } = "";
        public long written { get; set; }
    }
    private sealed record UpdateInstallAnswer(bool ok, string error);
    private async Task<object> HandleCommunityPhotoPickAsync(string caption) {
        // Failures are returned as ok/error objects rather than thrown, and the role check runs
        // before any dialog opens.
        if (roleVerified is false) { return new { ok = false, error = "Connecte Discord KC" }; } using var dlg = new OpenFileDialog { Title = "RALDABEX · Publier une photo", Filter = "Photos|*.jpg;*.jpeg;*.png;*.webp", CheckFileExists = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) { return new { ok = false, error = "Annulé" }; }
        object? answer = null;
        try {
            var info = new FileInfo(dlg.FileName);
            // Accepts 100 bytes up to 524288000 bytes (500 × 1024 × 1024).
            if (info.Length is < 100 or > 524288000) { return new { ok = false, error = "Image de 500 Mo maximum" }; }
            using var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
            // PhotoMime is only consulted when at least 12 header bytes were read; Position is
            // reset so the upload starts from the file's first byte.
            var header = new byte[16]; int headerRead = await input.ReadAsync(header); input.Position = 0;
            string? mime = headerRead >= 12 ? PhotoMime(header) : null; if (mime is null) { return new { ok = false, error = "Image JPG, PNG ou WEBP valide requise" }; }
            if (web.CoreWebView2 is null) { return new { ok = false, error = "Discord indisponible" }; }
            using var client = await KcSessionVerifier.AuthenticatedClientAsync(web.CoreWebView2.CookieManager);
            // The four-minute timeout applies to each request sent through this client, not to the
            // whole upload.
            if (client is null) { return new { ok = false, error = "Reconnecte Discord KC" }; } client.Timeout = TimeSpan.FromMinutes(4);
            var start = await PhotoApi(client, "POST", "/init", new { size = info.Length, mime, caption = caption });
            // The id must parse as a GUID and is reformatted with "D", so only canonical
            // hex-and-dash text reaches the request paths.
            if (!start.TryGetProperty("id", out var startId) || !Guid.TryParse(startId.GetString(), out var uploadId)) { return new { ok = false, error = "Réponse R2 incorrecte" }; }
            string id = uploadId.ToString("D"); var parts = new List<object>(); var buffer = new byte[8388608]; int number = 0;
            while (input.Position < input.Length) {
                // ReadAsync may return fewer bytes than asked, so this loop keeps reading until
                // the 8388608-byte buffer is full or the stream ends; a 20 MiB file yields parts
                // 1, 2 and 3 of 8, 8 and 4 MiB.
                int n = 0; while (n < buffer.Length) { int r = await input.ReadAsync(buffer, n, buffer.Length - n); if (r == 0) break; n += r; }
                // A full buffer is sent as is, because the PUT is awaited before the buffer is
                // refilled; a shorter final part is copied to its exact length.
                if (n == 0) break; number++; var chunk = n == buffer.Length ? buffer : buffer.AsSpan(0, n).ToArray(); var part = await PhotoApi(client, "PUT", $"/{id}/part/{number}", null, chunk);
                // Progress is based on the stream position, so after part 1 of a 20 MiB file it
                // reports 100 × 8 / 20 = 40.
                if (!part.TryGetProperty("etag", out var etag) || etag.ValueKind != JsonValueKind.String) { return new { ok = false, error = "Segment R2 non confirmé" }; } parts.Add(new { part = number, etag = etag.GetString() }); SendPremiumEvent("community-upload-progress", new { percent = (int)(100.0 * input.Position / input.Length) });
            }
            // Parts are listed in upload order with their etags, numbered from 1.
            var complete = await PhotoApi(client, "POST", $"/{id}/complete", new { parts });
            answer = complete.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True ? new { ok = true, message = "Photo publiée dans le paddock KC" } : new { ok = false, error = "Photo non confirmée par le serveur" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { answer = new { ok = false, error = "Publication impossible : " + ex.Message }; }
        catch (HttpRequestException) { answer = new { ok = false, error = "Transfert interrompu, vérifie ta connexion internet" }; }
        catch (TaskCanceledException) { answer = new { ok = false, error = "Transfert trop long, vérifie ta connexion" }; }
        // Every path that reaches here has set answer in the try or in a catch; other exception
        // types propagate to the caller.
        return answer!;
    }
    private static async Task<JsonElement> PhotoApi(HttpClient client, string method, string path, object? data = null, byte[]? binary = null) {
        using var request = new HttpRequestMessage(new HttpMethod(method), "https://community-api.example/api/member/community/photos/upload" + path);
        request.Headers.TryAddWithoutValidation("Origin", "https://community-api.example");
        // Binary content takes precedence over data; a null data value is sent as an empty JSON
        // object.
        if (binary is not null) { request.Content = new ByteArrayContent(binary); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream"); }
        else request.Content = new StringContent(JsonSerializer.Serialize(data ?? new { }), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // The body is parsed before the status is checked, so the server's own error text can go
        // into the exception message.
        var root = await ReadOfficialJsonAsync(response, 100000);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(OfficialError(root, "Le serveur a refusé le transfert"));
        return root;
    }
}
