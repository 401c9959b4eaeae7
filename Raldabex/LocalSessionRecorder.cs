/*
 * Turns a stream of telemetry frames into per-session records on local disk. Record starts a new
 * session when track, car or server id changes, when frames pause for over 8 s, or when the lap
 * counter drops. It keeps one sample per 240 ms and accumulates distance, peaks, track-limit
 * excursions, damage events and lap times, rescoring XP each sample. Buffered samples are appended
 * to a .samples.jsonl file and the summary is rewritten as JSON about every 2 s of frame time and
 * on each Flush. History reads summaries back.
 */
using System.Text.Json;

namespace Raldabex;
internal sealed record LocalTelemetryPoint(string Timestamp, float SpeedKmh, int Rpm, int Gear, float Throttle, float Brake, float Steering, float Fuel);

internal sealed record LocalLap(int Number, int TimeMs, string FinishedAt, int TrackLimitExcursions, int DamageEvents);

internal static class LocalCareerScore
{
    /// <summary>
    /// Returns 0 without a server id, under 60 s, or with under 0.5 km and no laps. Otherwise it
    /// adds: 10 plus 2 per full 2 minutes (to 20), 2 per km (to 60), 6 per lap (to 60), and 3 per
    /// clean lap (to 30) on servers named with Race or Rally. Example: 600 s, 4.3 km, 3 clean laps
    /// on a Race server gives 20+8+18+9 = 55.
    /// </summary>
    public static int Calculate(LocalSession session)
    {
        if (string.IsNullOrWhiteSpace(session.KcServerId) || session.DurationSeconds < 60 || (session.DistanceKm < .5d && session.ObservedLaps == 0)) return 0;
        var duration = 10 + Math.Min(20, (int)(session.DurationSeconds / 120d) * 2);
        var distance = Math.Min(60, (int)Math.Floor(session.DistanceKm * 2d));
        var laps = Math.Min(60, session.ObservedLaps * 6);
        var competitive = session.KcServerName.Contains("Race", StringComparison.OrdinalIgnoreCase) || session.KcServerName.Contains("Rally", StringComparison.OrdinalIgnoreCase) ? Math.Min(30, session.CleanObservedLaps * 3) : 0;
        return Math.Clamp(duration + distance + laps + competitive, 0, 180);
    }
}

internal sealed class LocalSession
{
    /// <summary>
    /// AverageSpeedKmh is the mean of sampled speeds (negatives stored as 0), not distance over
    /// duration.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Track { get; set; } = ""; public string Car { get; set; } = ""; public DateTimeOffset StartedAt { get; set; } public DateTimeOffset EndedAt { get; set; } public double DurationSeconds { get; set; } public double DistanceKm { get; set; } public double SpeedSum { get; set; } public int SampleCount { get; set; } public float PeakSpeedKmh { get; set; } public int PeakRpm { get; set; } public bool OfficialKC { get; set; } public int SessionType { get; set; } public int CompletedLaps { get; set; } public int LastLapMs { get; set; } public int BestLapMs { get; set; } public int Position { get; set; } public string KcServerId { get; set; } = ""; public string KcServerName { get; set; } = ""; public double AverageSpeedKmh => SampleCount == 0 ? 0 : SpeedSum / SampleCount;
    public int ObservedLaps { get; set; } public int CleanObservedLaps { get; set; } public int TrackLimitExcursions { get; set; } public int DamageEvents { get; set; } public float DamageIncrease { get; set; } public int LocalCareerXp { get; set; } public List<LocalLap> LapTimes { get; set; } = [];
}

internal sealed class LocalSessionRecorder
{
    private readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaVo", "Raldabex", "sessions-local");
    private readonly List<LocalTelemetryPoint> pending = [];
    /// <summary>
    /// lastFrame follows every frame, lastSample only kept samples; MinValue means none yet.
    /// </summary>
    private LocalSession? current; private DateTimeOffset lastSample = DateTimeOffset.MinValue, lastDiskWrite = DateTimeOffset.MinValue, lastFrame = DateTimeOffset.MinValue; public string LastError { get; private set; } = "";
    /// <summary>
    /// previousGameLaps and previousDamage at -1 mean no baseline yet. The per-lap counters are
    /// cleared at each lap boundary, so a lap is clean only if both stay 0.
    /// </summary>
    private int previousGameLaps = -1, outsideFrames, lapTrackEvents, lapDamageEvents; private bool excursionActive; private float previousDamage = -1f; private DateTimeOffset lastDamageEvent = DateTimeOffset.MinValue;
    public string DirectoryPath => directory;
    public LocalSessionRecorder() { Directory.CreateDirectory(directory); }
    public LocalSession? Current => current;
    public void Record(AcFrame frame)
    {
        var now = frame.Timestamp;
        // A falling lap counter means the game restarted its session. All tracking state is reset
        // so nothing carries into the new record.
        if (current is null || frame.Track != current.Track || frame.Car != current.Car || now - lastFrame > TimeSpan.FromSeconds(8) || frame.KcServerId != current.KcServerId || (previousGameLaps >= 0 && frame.CompletedLaps < previousGameLaps))
        { Flush(); current = new LocalSession { Car = frame.Car, Track = frame.Track, StartedAt = now, EndedAt = now, KcServerId = frame.KcServerId, KcServerName = frame.KcServerName, SessionType = frame.SessionType }; lastSample = DateTimeOffset.MinValue; previousGameLaps = -1; outsideFrames = lapTrackEvents = lapDamageEvents = 0; excursionActive = false; previousDamage = -1f; lastDamageEvent = DateTimeOffset.MinValue; }
        lastFrame = now;
        // Frames closer than 240 ms to the last kept sample only refresh lastFrame.
        if (now - lastSample < TimeSpan.FromMilliseconds(240)) return;
        // Elapsed is 0 on the first sample and capped at 1.25 s, so a stall adds no distance jump;
        // 100 km/h over 0.25 s adds about 0.0069 km.
        var elapsed = lastSample == DateTimeOffset.MinValue ? 0 : Math.Clamp((now - lastSample).TotalSeconds, 0, 1.25);
        lastSample = now;
        current.EndedAt = now;
        current.DurationSeconds = Math.Max(0, (now - current.StartedAt).TotalSeconds);
        current.DistanceKm += Math.Max(0, frame.SpeedKmh) * elapsed / 3600d;
        current.SpeedSum += Math.Max(0, frame.SpeedKmh);
        current.SampleCount++;
        pending.Add(new(now.ToString("O"), frame.SpeedKmh, frame.Rpm, frame.Gear, frame.Throttle, frame.Brake, frame.Steering, frame.Fuel));
        current.PeakSpeedKmh = Math.Max(current.PeakSpeedKmh, frame.SpeedKmh);
        current.PeakRpm = Math.Max(current.PeakRpm, frame.Rpm);
        // An excursion counts once after three or more tyres are out on two consecutive samples.
        // It can count again only after a sample with fewer out. A negative reading leaves the
        // state unchanged.
        if (frame.TyresOut >= 3) { outsideFrames++; if (outsideFrames >= 2 && !excursionActive) { excursionActive = true; current.TrackLimitExcursions++; lapTrackEvents++; } }
        else if (frame.TyresOut >= 0) { outsideFrames = 0; excursionActive = false; }
        if (frame.DamageTotal >= 0)
        {
            // Rises under 1000 add to DamageIncrease. A rise of 1.5 or more above 5 km/h is an
            // event, at most one per 1.5 s.
            if (previousDamage >= 0) { var increase = frame.DamageTotal - previousDamage; if (increase > 0 && increase < 1000) current.DamageIncrease += increase; if (increase >= 1.5f && increase < 1000 && frame.SpeedKmh > 5 && now - lastDamageEvent > TimeSpan.FromSeconds(1.5)) { current.DamageEvents++; lapDamageEvents++; lastDamageEvent = now; } }
            previousDamage = frame.DamageTotal;
        }
        // A lap is taken only when the counter rises by exactly one. Times outside 1 s to 1 h are
        // skipped, but the per-lap counters still reset.
        if (previousGameLaps >= 0 && frame.CompletedLaps == previousGameLaps + 1)
        {
            var raw = frame.LastLapMs;
            if (raw is >= 1000 and <= 3_600_000) { current.ObservedLaps++; if (lapTrackEvents == 0 && lapDamageEvents == 0) current.CleanObservedLaps++; if (current.LapTimes.Count < 160) current.LapTimes.Add(new(frame.CompletedLaps, raw, now.ToString("O"), lapTrackEvents, lapDamageEvents)); }
            lapTrackEvents = lapDamageEvents = 0;
        }
        previousGameLaps = frame.CompletedLaps;
        current.CompletedLaps = Math.Max(current.CompletedLaps, frame.CompletedLaps);
        current.LocalCareerXp = LocalCareerScore.Calculate(current);
        current.LastLapMs = frame.LastLapMs > 0 ? frame.LastLapMs : current.LastLapMs;
        // Keeps the smallest positive best lap seen; 0 means none yet.
        if (frame.BestLapMs > 0) current.BestLapMs = current.BestLapMs == 0 ? frame.BestLapMs : Math.Min(current.BestLapMs, frame.BestLapMs);
        current.Position = frame.Position;
        // Throttled by frame timestamps, so bursts of frames still write at most about every 2 s.
        if (now - lastDiskWrite > TimeSpan.FromSeconds(2)) { Save(current); lastDiskWrite = now; }
    }
    /// <summary>
    /// Meant to be called when no frame arrives; it closes the session after 8 s of silence.
    /// </summary>
    public void NoFrame() { if (current is not null && DateTimeOffset.UtcNow - lastFrame > TimeSpan.FromSeconds(8)) Flush(); }
    public void Flush()
    {
        if (current is not null) Save(current);
        // Samples the save could not write are dropped here along with the session state.
        current = null; pending.Clear(); lastSample = DateTimeOffset.MinValue; previousGameLaps = -1; outsideFrames = lapTrackEvents = lapDamageEvents = 0; excursionActive = false; previousDamage = -1f;
    }
    private void Save(LocalSession item)
    {
        try
        {
            var path = Path.Combine(directory, item.Id + ".json");
            var tempPath = path + ".tmp";
            // Samples are appended before the summary is written. The summary goes to a .tmp file
            // and is moved over the .json, so the file is replaced in one step rather than
            // rewritten in place.
            if (pending.Count > 0) { var samplePath = Path.Combine(directory, item.Id + ".samples.jsonl"); var batch = string.Join("\n", pending.Select(point => JsonSerializer.Serialize(point))) + "\n"; File.AppendAllText(samplePath, batch); pending.Clear(); }
            File.WriteAllText(tempPath, JsonSerializer.Serialize(item));
            File.Move(tempPath, path, true);
            LastError = "";
            try { File.Delete(Path.Combine(directory, "last-error.txt")); } catch (IOException) { }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // I/O and permission failures are kept in LastError and last-error.txt instead of
            // being thrown; a later successful save deletes that file.
            LastError = "Enregistrement local impossible : " + error.Message;
            try { File.WriteAllText(Path.Combine(directory, "last-error.txt"), LastError); } catch { }
        }
    }
    public IReadOnlyList<LocalSession> History(int count = 100)
    {
        var result = new List<LocalSession>();
        try
        {
            // Takes the most recently written files, skips unreadable ones, official sessions and
            // sessions without samples, then orders them by start time.
            foreach (var path in Directory.EnumerateFiles(directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(count))
            {
                try { var item = JsonSerializer.Deserialize<LocalSession>(File.ReadAllText(path)); if (item is not null && !item.OfficialKC && item.SampleCount > 0) result.Add(item); }
                catch (JsonException) { }
                catch (IOException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return result.OrderByDescending(x => x.StartedAt).ToArray();
    }
}
