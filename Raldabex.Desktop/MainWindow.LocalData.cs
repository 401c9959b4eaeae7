/*
 * Reads the app's local data files under Program.DataDirectory and turns them into anonymous
 * result objects: most carry an ok flag plus a French message on failure, while the capture and
 * telemetry readers return null instead. Each file is size-checked before parsing. Values taken
 * from the JSON are range-checked, truncated or clamped rather than trusted. IO, access and JSON
 * errors become ok=false or null rather than propagating. The session, capture and telemetry
 * readers depend on the shared roleVerified field, and PremiumStatus combines several of the
 * others into one status snapshot.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// A missing file counts as success with no values. Only keys listed in VisualPreferenceKeys
    /// are copied, and each is cloned because the JsonDocument is disposed when the method returns.
    /// </summary>
    private object ReadVisualPreferences()
    {
        try
        {
            if (!File.Exists(VisualPreferenceFile)) return new { ok = true, values = new Dictionary<string, JsonElement>() };
            var info = new FileInfo(VisualPreferenceFile);
            // The 32768-byte cap is checked from file metadata, so oversized files are rejected
            // without being read.
            if (info.Length > 32768) return new { ok = false, message = "Préférences locales trop volumineuses" };
            using var document = JsonDocument.Parse(File.ReadAllText(VisualPreferenceFile));
            // An array or scalar root is refused here, before TryGetProperty is called on it.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return new { ok = false, message = "Préférences locales invalides" };
            var values = new Dictionary<string, JsonElement>();
            foreach (var key in VisualPreferenceKeys)
                if (document.RootElement.TryGetProperty(key, out var value)) values[key] = value.Clone();
            return new { ok = true, values };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new { ok = false, message = "Lecture des préférences impossible" }; }
    }

    /// <summary>
    /// When roleVerified is false, the snapshot gives an empty username, authDiagnostic as the
    /// detail, and null telemetry and capture.
    /// </summary>
    private object PremiumStatus() => new
    {
        ok = true,
        authenticated = roleVerified,
        username = roleVerified ? verifiedDiscordName : "",
        membershipDetail = roleVerified ? "Rôle Membre KC vérifié" : authDiagnostic,
        companionRunning = CompanionIsRunning(),
        wallpaperUrl = GetWallpaperUrl(),
        telemetry = roleVerified ? ReadRecentTelemetry() : null,
        capture = roleVerified ? ReadCaptureDiagnostic() : null
    };

    /// <summary>
    /// Any exception from the process query is reported as not running.
    /// </summary>
    private static bool CompanionIsRunning()
    {
        try { return Process.GetProcessesByName("Raldabex.Companion").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Extensions are tried in the order jpg, png, webp, and the first existing file wins. The v
    /// query holds the file's last-write ticks, so the URL changes whenever the wallpaper is
    /// rewritten. Returns null when no file exists.
    /// </summary>
    private static string? GetWallpaperUrl()
    {
        foreach (var ext in new[] { "jpg", "png", "webp" })
        {
            var file = Path.Combine(Program.DataDirectory, "wallpaper." + ext);
            if (File.Exists(file)) return "https://raldabex-media.local/wallpaper." + ext + "?v=" + File.GetLastWriteTimeUtc(file).Ticks;
        }
        return null;
    }

    private object? ReadCaptureDiagnostic()
    {
        if (!roleVerified) return null;
        try
        {
            var path = Path.Combine(Program.DataDirectory, "telemetry-state.json");
            var info = new FileInfo(path);
            // Files outside 8 to 8192 bytes are ignored and produce null.
            if (!info.Exists || info.Length > 8192 || info.Length < 8) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            string Str(string key)
            {
                // A missing or non-string value becomes "", and longer strings are cut to their
                // first 300 characters.
                var raw = document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
                return raw.Length <= 300 ? raw : raw[..300];
            }
            // Only a JSON true literal counts, so the string "true" or the number 1 yields false.
            bool Bool(string key) => document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
            // A non-integer or out-of-int32 value gives 0, and the rest is clamped, so -5 becomes
            // 0 and 20,000,000 becomes 10,000,000.
            int Count(string key) => document.RootElement.TryGetProperty(key, out var value) && value.TryGetInt32(out var n) ? Math.Clamp(n, 0, 10_000_000) : 0;
            // This check runs before any helper is called, since TryGetProperty on a non-object
            // root throws InvalidOperationException.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            return new
            {
                capturing = Bool("capturing"),
                gameRunning = Bool("assettoCorsaDetected"),
                reason = Str("reason"),
                diskError = Str("recorderError"),
                currentSamples = Count("samples"),
                checkedAt = Str("updatedAt")
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Data must be fresh twice over: the file must have been written within the last 6 seconds,
    /// and its embedded timestamp must pass the check below.
    /// </summary>
    private object? ReadRecentTelemetry()
    {
        if (!roleVerified) return null;
        try
        {
            var path = Path.Combine(Program.DataDirectory, "live-telemetry.json");
            var info = new FileInfo(path);
            // The 8192-byte cap and the 10-byte minimum are checked on metadata before the file is
            // read.
            if (!info.Exists || info.Length > 8192 || info.Length < 10 || DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromSeconds(6)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            float Number(string key, float min, float max)
            {
                // Out-of-range values are replaced by 0, not clamped. A speedKmh of 1600 gives 0,
                // as do NaN and infinity.
                return document.RootElement.TryGetProperty(key, out var value) && value.TryGetSingle(out var n) && float.IsFinite(n) && n >= min && n <= max ? n : 0;
            }
            int Int(string key, int min, int max)
            {
                // The same zero-on-failure rule applies to integers: a gear of 13 reports 0.
                return document.RootElement.TryGetProperty(key, out var value) && value.TryGetInt32(out var n) && n >= min && n <= max ? n : 0;
            }
            string Str(string key)
            {
                var raw = document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
                return raw.Length <= 160 ? raw : raw[..160];
            }
            // Telemetry is accepted only if it is no more than 6 seconds old and no more than 1
            // minute in the future. A timestamp 10 seconds old returns null, as does a non-object
            // root, whose InvalidOperationException is caught below.
            if (!document.RootElement.TryGetProperty("timestamp", out var timestampValue) || timestampValue.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(timestampValue.GetString(), out var timestamp) || DateTimeOffset.UtcNow - timestamp > TimeSpan.FromSeconds(6) || timestamp > DateTimeOffset.UtcNow.AddMinutes(1)) return null;
            return new
            {
                active = true,
                timestamp = timestamp.ToString("O"),
                speedKmh = Number("speedKmh", -20, 1500),
                rpm = Int("rpm", 0, 30000),
                gear = Int("gear", -1, 12),
                throttle = Number("throttle", 0, 1),
                brake = Number("brake", 0, 1),
                fuel = Number("fuel", 0, 2000),
                car = Str("car"),
                track = Str("track"),
                kcServerId = Str("kcServerId"),
                kcServerName = Str("kcServerName"),
                sessionType = Int("sessionType", -1, 6),
                lap = Int("completedLaps", 0, 100_000),
                lastLapMs = Int("lastLapMs", 0, 86_400_000),
                bestLapMs = Int("bestLapMs", 0, 86_400_000),
                position = Int("position", 0, 1000),
                tyresOut = Int("tyresOut", -1, 4),
                damage = Number("damageTotal", -1, 40000)
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Each summary file is read on its own, so one unreadable or malformed file is skipped without
    /// failing the whole listing. The outer catch covers only errors from enumerating the
    /// directory.
    /// </summary>
    private object ReadLocalSessions()
    {
        var sessions = new List<LocalSummary>();
        if (!roleVerified) return new { ok = false, message = "Rôle Discord Membre non validé" };
        try
        {
            var directory = Path.Combine(Program.DataDirectory, "sessions-local");
            if (!Directory.Exists(directory)) return new { ok = true, sessions };
            // Every path is sorted by last-write time before Take, so the result is the 5000 most
            // recently written summaries, newest first.
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(5000))
            {
                try
                {
                    // Summaries over 64 KB are skipped silently.
                    if (new FileInfo(file).Length > 65536) continue;
                    var item = JsonSerializer.Deserialize<LocalSummary>(File.ReadAllText(file));
                    // A session with no samples, no laps, no best lap and no lap times is hidden.
                    // A null LapTimes makes that last test false rather than throwing.
                    if (item != null && (item.SampleCount > 0 || item.CompletedLaps > 0 || item.ObservedLaps > 0 || item.BestLapMs > 0 || item.LapTimes?.Count > 0))
                        sessions.Add(item);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            // The listing contains only the fields projected here, copied from each summary.
            return new
            {
                ok = true,
                sessions = sessions.Select(x => new
                {
                    x.Id, x.Car, x.Track, x.StartedAt, x.DistanceKm, x.SampleCount,
                    x.PeakSpeedKmh, x.PeakRpm, x.KcServerId, x.KcServerName,
                    x.OfficialKC, x.SessionType, x.CompletedLaps,
                    x.LastLapMs, x.BestLapMs, x.Position,
                    x.ObservedLaps, x.CleanObservedLaps, x.TrackLimitExcursions,
                    x.DamageEvents, x.DamageIncrease, x.LocalCareerXp, x.LapTimes
                }).ToList()
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, message = "Historique local indisponible" }; }
    }

    /// <summary>
    /// The identifier must be a 32-digit hex Guid in "N" format and entirely lowercase, so the
    /// built paths stay inside sessions-local and match the on-disk file names exactly.
    /// </summary>
    private object DeleteLocalSession(JsonElement request)
    {
        if (!roleVerified) return new { ok = false, message = "Rôle Discord Membre requis" };
        
        if (!request.TryGetProperty("sessionId", out var sid) || sid.ValueKind != JsonValueKind.String)
            return new { ok = false, message = "Identifiant de session manquant" };
            
        var sessionId = sid.GetString() ?? "";
        // For example, an uppercase form of a valid id parses as a Guid but fails the lowercase
        // comparison and is refused.
        if (!Guid.TryParseExact(sessionId, "N", out _) || sessionId != sessionId.ToLowerInvariant())
            return new { ok = false, message = "Identifiant de session invalide" };

        var directory = Path.Combine(Program.DataDirectory, "sessions-local");
        var summaryPath = Path.Combine(directory, sessionId + ".json");
        var samplesPath = Path.Combine(directory, sessionId + ".samples.jsonl");

        try
        {
            // Security checks: Directory and files must not be Reparse Points and must match the expected SessionId inside
            if (!Directory.Exists(directory) || new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return new { ok = false, message = "Répertoire local indisponible" };
                
            if (!File.Exists(summaryPath)) return new { ok = false, message = "Session introuvable" };
            
            var infoSummary = new FileInfo(summaryPath);
            if (infoSummary.Attributes.HasFlag(FileAttributes.ReparsePoint) || infoSummary.Length > 65536)
                return new { ok = false, message = "Résumé de session invalide" };

            var item = JsonSerializer.Deserialize<LocalSummary>(File.ReadAllText(summaryPath));
            // The Id stored inside the summary must equal the requested id, so a summary file that
            // belongs to another session is not deleted.
            if (item == null || item.Id != sessionId) return new { ok = false, message = "Session non reconnue" };

            // The samples file is deleted before the summary. If that delete fails, the summary
            // remains, and the session can still be listed and deleted later.
            if (File.Exists(samplesPath))
            {
                var infoSamples = new FileInfo(samplesPath);
                if (infoSamples.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return new { ok = false, message = "Fichier de mesures non autorisé" };
                File.Delete(samplesPath);
            }
            
            File.Delete(summaryPath);
            
            return new { ok = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Any IO failure ends here, including a file held open by an ongoing recording.
            return new { ok = false, message = "Suppression impossible (session peut-être en cours d'enregistrement)" };
        }
    }

    /// <summary>
    /// Loads a session's summary and a downsampled series of its samples. Unlike deletion, the id
    /// needs only to parse in "N" format, without the lowercase check.
    /// </summary>
    private object ReadLocalSessionSamples(JsonElement request)
    {
        if (!roleVerified) return new { ok = false, message = "Rôle Discord Membre requis" };
        if (!request.TryGetProperty("sessionId", out var id) || id.ValueKind != JsonValueKind.String) return new { ok = false, message = "Identifiant de session manquant" };
        var sessionId = id.GetString() ?? "";
        if (!Guid.TryParseExact(sessionId, "N", out _)) return new { ok = false, message = "Identifiant de session invalide" };
        var directory = Path.Combine(Program.DataDirectory, "sessions-local");
        var summaryPath = Path.Combine(directory, sessionId + ".json");
        var samplesPath = Path.Combine(directory, sessionId + ".samples.jsonl");
        try
        {
            if (!File.Exists(summaryPath)) return new { ok = false, message = "Cette session locale n'existe plus" };
            var info = new FileInfo(summaryPath);
            if (info.Length < 10 || info.Length > 65536) return new { ok = false, message = "Résumé de session invalide" };
            var item = JsonSerializer.Deserialize<LocalSummary>(File.ReadAllText(summaryPath));
            // The summary must match the requested id and contain some data. A null LapTimes makes
            // the middle test false, so that clause does not reject such a summary.
            if (item == null || item.Id != sessionId || (item.SampleCount < 1 && item.LapTimes?.Count == 0 && item.BestLapMs <= 0)) return new { ok = false, message = "Session locale non autorisée" };
            // A missing samples file is still a success, with an empty series and an explanatory
            // message.
            if (!File.Exists(samplesPath))
                return new { ok = true, session = item, samples = Array.Empty<object>(), count = 0, message = "Le résumé existe, mais le fichier des mesures détaillées est absent. Les anciens enregistrements peuvent ne pas contenir de courbes." };
            var detailInfo = new FileInfo(samplesPath);
            // Sample files over 40,000,000 bytes are refused before any line is read.
            if (detailInfo.Length > 40_000_000) return new { ok = false, message = "Session trop volumineuse pour l'affichage; les données restent sur le PC" };
            var points = new List<(int index, LocalTelemetrySample sample)>();
            // Stride-doubling downsampling: a sample is kept when its index is a multiple of
            // stride. When more than 2400 points are kept, stride doubles and points off the new
            // multiple are dropped. For example, 2401 points at stride 1 become 1201 points at
            // stride 2 (indices 0, 2 … 2400).
            int total = 0, stride = 1;
            LocalTelemetrySample? last = null;
            foreach (var line in File.ReadLines(samplesPath))
            {
                // Reading stops after 220,000 accepted samples. Skipped lines do not count toward
                // this limit.
                if (total >= 220_000) break;
                if (line.Length > 2048) continue;
                LocalTelemetrySample? parsed;
                try { parsed = JsonSerializer.Deserialize<LocalTelemetrySample>(line); }
                catch (JsonException) { continue; }
                // Samples with non-finite or out-of-range speed or rpm, or non-finite pedal,
                // steering or fuel values, are skipped and get no index. Gear and Timestamp are
                // not checked.
                if (parsed == null || !float.IsFinite(parsed.SpeedKmh) || parsed.SpeedKmh < -20 || parsed.SpeedKmh > 1500 ||
                    parsed.Rpm < 0 || parsed.Rpm > 30000 || !float.IsFinite(parsed.Throttle) || !float.IsFinite(parsed.Brake) ||
                    !float.IsFinite(parsed.Steering) || !float.IsFinite(parsed.Fuel)) continue;
                var index = total++;
                last = parsed;
                if (index % stride == 0)
                {
                    points.Add((index, parsed));
                    if (points.Count > 2400) { stride *= 2; points.RemoveAll(p => p.index % stride != 0); }
                }
            }
            // The final accepted sample is appended if downsampling dropped it, so the curve ends
            // on the last reading. With 5 samples at stride 2, index 4 is already kept and nothing
            // is added.
            if (last != null && (points.Count == 0 || points[^1].index != total - 1)) points.Add((total - 1, last));
            var samples = points.Select(p => new
            {
                t = p.sample.Timestamp,
                v = p.sample.SpeedKmh, r = p.sample.Rpm, g = p.sample.Gear,
                th = p.sample.Throttle, b = p.sample.Brake, s = p.sample.Steering, f = p.sample.Fuel
            }).ToArray();
            // count is the number of accepted samples, not the number of points returned.
            return new { ok = true, session = item, samples, count = total, message = total < 2 ? "Pas assez de mesures pour dessiner une courbe." : "" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new { ok = false, message = "Impossible de lire les mesures sauvegardées sur ce PC" };
        }
    }
}
