using System.Text.Json;
using System.Text.RegularExpressions;

namespace Raldabex.Desktop;

/// <summary>
/// The start-up modes start the companion only for a current pairing: association.json passing
/// the same offline rules as CheckPairedDeviceAsync (token, gateway host, expiry in the future).
/// </summary>
internal static class KcStartupLock
{
    internal static bool HasCurrentAccess()
    {
        try
        {
            var info = new FileInfo(Path.Combine(Program.DataDirectory, "association.json"));
            if (!info.Exists || info.Length < 25 || info.Length > 8192) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(info.FullName));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("deviceToken", out var token) && Regex.IsMatch(token.GetString() ?? "", "^[A-Za-z0-9_-]{43}$")
                && root.TryGetProperty("apiUrl", out var api) && Uri.TryCreate(api.GetString(), UriKind.Absolute, out var uri)
                && uri.Scheme == "https" && uri.Host.Equals("telemetry-gateway.example", StringComparison.OrdinalIgnoreCase)
                && root.TryGetProperty("expiresAt", out var expires) && DateTimeOffset.TryParse(expires.GetString(), out var expiry) && expiry > DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
    }
}
