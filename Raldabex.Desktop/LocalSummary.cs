/*
 * Plain data holders for a recorded session summary, its per-lap entries and single telemetry
 * samples, with no logic of their own. String and list properties start as empty values rather
 * than null. TelemetryPlot reads the sample fields directly.
 */
#nullable disable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Raldabex.Desktop;

internal sealed class LocalSummary
{
    public string Id { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public double DurationSeconds { get; set; }
    public string Track { get; set; } = "";
    public string Car { get; set; } = "";
    public string KcServerId { get; set; } = "";
    public string KcServerName { get; set; } = "";
    public double DistanceKm { get; set; }
    public int SampleCount { get; set; }
    public float PeakSpeedKmh { get; set; }
    public int PeakRpm { get; set; }
    public bool OfficialKC { get; set; }
    public int SessionType { get; set; }
    public int CompletedLaps { get; set; }
    public int LastLapMs { get; set; }
    public int BestLapMs { get; set; }
    public int Position { get; set; }
    /// <summary>
    /// Starts as an empty list, so code can enumerate laps without a null check even when none were
    /// recorded.
    /// </summary>
    public List<LocalLapSummary> LapTimes { get; set; } = [];
    public int ObservedLaps { get; set; }
    public int CleanObservedLaps { get; set; }
    public int TrackLimitExcursions { get; set; }
    public int DamageEvents { get; set; }
    public float DamageIncrease { get; set; }
    public int LocalCareerXp { get; set; }
}
internal sealed class LocalLapSummary
{
    public int Number { get; set; }
    public int TimeMs { get; set; }
    public string FinishedAt { get; set; } = "";
    public int TrackLimitExcursions { get; set; }
    public int DamageEvents { get; set; }
}
internal sealed class LocalTelemetrySample
{
    /// <summary>
    /// Kept as text; TelemetryPlot orders samples by list position and never reads this value.
    /// </summary>
    public string Timestamp { get; set; } = "";
    public float SpeedKmh { get; set; }
    public int Rpm { get; set; }
    public int Gear { get; set; }
    /// <summary>
    /// TelemetryPlot multiplies Throttle and Brake by 100 and caps them at 100, so they are drawn
    /// as fractions of one.
    /// </summary>
    public float Throttle { get; set; }
    public float Brake { get; set; }
    public float Steering { get; set; }
    public float Fuel { get; set; }
}
