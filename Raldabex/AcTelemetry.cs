/*
 * Takes one snapshot of the game's physics, graphics and static shared-memory maps, opened
 * read-only on each call and disposed before returning. TryRead checks the graphics status first,
 * then reads physics values between two reads of a packet counter. It then validates or replaces
 * out-of-range fields and attaches whatever server AcServerDetector reports. For the handled
 * exception types, failures return false with a user-facing reason instead of throwing.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;

namespace Raldabex;

/// <summary>
/// Lit la memoire partagee ecrite par le processus Windows d'Assetto Corsa. Le Companion reste en lecture seule,
/// n'injecte rien et ne modifie pas la memoire du jeu.
///
/// Le serveur Kunos n'est resolu que si le mode multijoueur est actif ET si l'IP est connue.
/// </summary>
internal static class AcTelemetry
{
    /// <summary>Statut graphique : session en direct.</summary>
    private const int LiveStatus = 2;

    /// <summary>
    /// The bare name is tried only when the Local\ name is not found; if it also fails,
    /// FileNotFoundException reaches TryRead's handler.
    /// </summary>
    private static MemoryMappedFile Open(string name)
    {
        // Essaie d'abord l'espace de noms Local\, puis le nom nu.
        try { return MemoryMappedFile.OpenExisting("Local\\" + name, MemoryMappedFileRights.Read); }
        catch (FileNotFoundException) { return MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read); }
    }

    private static string Utf16(MemoryMappedViewAccessor view, int offset)
    {
        // 66 bytes decode as UTF-16LE to at most 33 characters; text after the first null
        // character is discarded and the rest trimmed.
        var bytes = new byte[66];
        view.ReadArray(offset, bytes, 0, bytes.Length);
        var value = Encoding.Unicode.GetString(bytes).Split('\0')[0].Trim();
        return value.Length > 64 ? value[..64] : value;
    }

    internal static bool TryRead(out AcFrame? frame, out string reason)
    {
        frame = null;
        try
        {
            using var physics = Open("acpmf_physics");
            using var graphics = Open("acpmf_graphics");
            using var staticMap = Open("acpmf_static");
            // Each view length covers the highest offset read from it: physics up to 244+4,
            // graphics up to 148+4, static up to 134+66 bytes.
            using var pView = physics.CreateViewAccessor(0, 248, MemoryMappedFileAccess.Read);
            using var gView = graphics.CreateViewAccessor(0, 160, MemoryMappedFileAccess.Read);
            using var sView = staticMap.CreateViewAccessor(0, 200, MemoryMappedFileAccess.Read);

            // Any status other than live returns here, so physics is never read while the status
            // differs from 2.
            var status = gView.ReadInt32(4);
            if (status != LiveStatus)
            {
                reason = status switch
                {
                    0 => "Assetto Corsa ouvert, session non demarree",
                    1 => "Assetto Corsa en replay",
                    3 => "Assetto Corsa en pause",
                    _ => "En attente d'une session sur piste"
                };
                return false;
            }

            // Read before the other physics fields so a change during the reads is caught by the
            // second read below.
            var packet = pView.ReadInt32(0);
            var speed = pView.ReadSingle(28);
            var rpm = pView.ReadInt32(20);
            var throttle = pView.ReadSingle(4);
            var brake = pView.ReadSingle(8);
            var steering = pView.ReadSingle(24);
            var fuel = pView.ReadSingle(12);
            // The raw value is shifted down by one, so raw 0 becomes -1 and raw 1 becomes 0.
            var gear = pView.ReadInt32(16) - 1;
            var track = Utf16(sView, 134);
            var car = Utf16(sView, 68);

            // Double lecture du packet physique : abandon si la trame a change entre-temps.
            if (packet != pView.ReadInt32(0))
            {
                reason = "Actualisation des donnees Assetto Corsa";
                return false;
            }

            // Empty names, non-finite floats, speed outside -20..1500 or rpm outside 0..30000
            // reject the whole frame.
            if (track.Length == 0 || car.Length == 0 ||
                !float.IsFinite(speed) || !float.IsFinite(throttle) || !float.IsFinite(brake) ||
                !float.IsFinite(steering) || !float.IsFinite(fuel) ||
                speed < -20 || speed > 1500 || rpm is < 0 or > 30000)
            {
                reason = "Donnees Assetto Corsa pas encore initialisees";
                return false;
            }

            var sessionType = gView.ReadInt32(8);
            var completedLaps = gView.ReadInt32(132);
            var lastLapMs = gView.ReadInt32(144);
            var bestLapMs = gView.ReadInt32(148);
            var position = gView.ReadInt32(136);
            // Secondary fields are not rejected but replaced: session type becomes -1, and laps,
            // lap times and position become 0; 86,400,000 ms is one day.
            if (sessionType is < -1 or > 6) sessionType = -1;
            if (completedLaps is < 0 or > 100000) completedLaps = 0;
            if (lastLapMs is < 0 or > 86_400_000) lastLapMs = 0;
            if (bestLapMs is < 0 or > 86_400_000) bestLapMs = 0;
            if (position is <= 0 or > 1000) position = 0;
            var tyresOut = pView.ReadInt32(244);
            // A negative count or a count above four becomes -1.
            if (tyresOut is < 0 or > 4) tyresOut = -1;
            var damage = 0f;
            var damageOk = true;
            // Sums the four floats at offsets 224 to 236; any non-finite, negative or over-10000
            // value makes the total -1, so 1, 2, NaN gives -1, not 3.
            for (var i = 0; i < 4; i++)
            {
                var value = pView.ReadSingle(224 + i * 4);
                if (!float.IsFinite(value) || value < 0 || value > 10000) { damageOk = false; break; }
                damage += value;
            }
            if (!damageOk) damage = -1;

            // May return a result cached up to two seconds earlier; with no server, Id and Name
            // become empty strings.
            var detected = AcServerDetector.TryDetect();
            // Throttle and brake are clamped to 0..1, while steering and fuel pass through
            // unchanged.
            frame = new AcFrame(
                DateTimeOffset.UtcNow, track, car, status, speed, rpm, gear,
                Math.Clamp(throttle, 0f, 1f), Math.Clamp(brake, 0f, 1f),
                steering, fuel, sessionType, completedLaps, lastLapMs, bestLapMs, position,
                detected?.Id ?? "", detected?.Name ?? "", tyresOut, damage);
            reason = "Telemetrie locale disponible";
            return true;
        }
        catch (FileNotFoundException)
        {
            // Reached when a map is found under neither the Local\ name nor the bare name.
            reason = "Assetto Corsa non detecte : lance une session sur piste dans Content Manager";
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            reason = "Lecture memoire refusee : lance RALDABEX et Assetto Corsa dans la meme session Windows";
            return false;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            // Only the exception type name is shown in the reason.
            reason = $"Memoire partagee indisponible : {ex.GetType().Name}";
            return false;
        }
    }
}
