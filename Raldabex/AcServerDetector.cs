/*
 * Finds which known multiplayer server the game is set to join. It reads the [REMOTE] section of
 * race.ini under the user's Documents folder and matches its server IP against a fixed table.
 * TryDetect reads the disk at most once every two seconds and returns the cached result in
 * between. It caches null when the file is missing, over 64 KiB, unreadable or unmatched. All
 * matching logic sits in Parse, which works on any INI text.
 */
using System.Net;

namespace Raldabex;

/// <summary>
/// Lit la configuration multijoueur RESELLE par Assetto Corsa : Documents/Assetto Corsa/cfg/race.ini.
/// On ne lit jamais un jeton, un mot de passe ou un GUID : seules ACTIVE et SERVER_IP sont lues.
/// </summary>
internal static class AcServerDetector
{
    /// <summary>
    /// Keyed by the canonical string form of an IP address; only addresses listed here can yield a
    /// server.
    /// </summary>
    private static readonly Dictionary<string, DetectedKcServer> KnownServers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["203.0.113.10"] = new("sample-server-203-0-113-10-28093", "Sample Server", "203.0.113.10")
    };

    /// <summary>
    /// Shared across calls without locking; MinValue makes the very first call read the file.
    /// </summary>
    private static DetectedKcServer? cached;
    private static DateTimeOffset lastChecked = DateTimeOffset.MinValue;

    internal static DetectedKcServer? TryDetect()
    {
        // Within two seconds of the last check the previous result is returned, even when it is
        // null.
        if (DateTimeOffset.UtcNow - lastChecked < TimeSpan.FromSeconds(2))
            return cached;

        lastChecked = DateTimeOffset.UtcNow;
        // Cleared before reading so every early return below leaves null cached rather than a
        // stale server.
        cached = null;

        try
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The special Documents folder is tried first, then Documents under the user profile;
            // the first existing path wins.
            var raceIni = new[]
            {
                Path.Combine(documents, "Assetto Corsa", "cfg", "race.ini"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Assetto Corsa", "cfg", "race.ini")
            }.FirstOrDefault(File.Exists);

            if (raceIni is null || new FileInfo(raceIni).Length > 64 * 1024) return null;

            cached = Parse(File.ReadAllText(raceIni));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            cached = null;
        }

        return cached;
    }

    /// <summary>Testable par les fixtures : meme parseur que la lecture du jeu.</summary>
    internal static DetectedKcServer? Parse(string ini)
    {
        var inRemote = false;
        var active = false;
        var ip = "";

        // Splitting on LF alone still handles CRLF files because Trim removes the trailing CR.
        foreach (var rawLine in ini.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Any later section header switches inRemote off, so only keys inside [REMOTE] are
                // considered.
                inRemote = line.Equals("[REMOTE]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inRemote) continue;

            var separator = line.IndexOf('=');
            // Skips lines with no '=' and lines where '=' is the first character.
            if (separator < 1) continue;
            var key = line[..separator].Trim();
            // Everything after the first ';' in the value is dropped, so "ACTIVE = 1 ; on" yields
            // "1".
            var value = line[(separator + 1)..].Split(';')[0].Trim();
            // A repeated key overwrites the earlier one; ACTIVE counts only when its value is
            // exactly "1".
            if (key.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)) active = value == "1";
            if (key.Equals("SERVER_IP", StringComparison.OrdinalIgnoreCase)) ip = value;
        }

        // The parsed address is re-serialized so the lookup uses its canonical form; an inactive
        // section, an unparsable IP or an unknown address gives null.
        return active && IPAddress.TryParse(ip, out var parsed) && KnownServers.TryGetValue(parsed.ToString(), out var server)
            ? server
            : null;
    }
}
