/*
 * Checks three rule sets without any UI: server detection from the text of a game ini file, the
 * session recorder's rules for sampling, laps and session splits, and the career score formula.
 * The assembly attribute turns off parallel runs for the whole test assembly. The recorder tests
 * depend on that because they change the XDG_DATA_HOME process variable, and other tests share the
 * data directory and the UI thread. Frames come from Frame, a helper that the desktop tests also
 * use to record real sessions.
 */
using Raldabex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Raldabex.Tests;

public class AcServerDetectorTests
{
    [Fact]
    public void RemoteBlockWithActiveKnownServerIsDetected()
    {
        // The first SERVER_IP sits in RACE and is ignored; REMOTE still counts with a full-line
        // comment, a trailing "; on" after ACTIVE=1 and spaces around the equals sign, and its
        // address maps to the known server name.
        var server = AcServerDetector.Parse("[RACE]\r\nSERVER_IP=1.2.3.4\r\n[REMOTE]\r\n; comment\r\nACTIVE=1 ; on\r\nSERVER_IP = 203.0.113.10\r\n");
        Assert.Equal("Sample Server", server?.Name);
    }

    /// <summary>
    /// Each case breaks one condition: ACTIVE=0, an address not in the known list, SERVER_IP moved
    /// into another section, and a value that is not an address.
    /// </summary>
    [Theory]
    [InlineData("[REMOTE]\nACTIVE=0\nSERVER_IP=203.0.113.10")]
    [InlineData("[REMOTE]\nACTIVE=1\nSERVER_IP=198.51.100.7")]
    [InlineData("[REMOTE]\nACTIVE=1\n[RACE]\nSERVER_IP=203.0.113.10")]
    [InlineData("[REMOTE]\nACTIVE=1\nSERVER_IP=not-an-ip")]
    public void InactiveUnknownOrOutsideRemoteIsNotDetected(string ini) => Assert.Null(AcServerDetector.Parse(ini));
}

public class LocalSessionRecorderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary data home, so recorded sessions never mix between
    /// tests.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "raldabex-tests-" + Guid.NewGuid().ToString("N"));
    private readonly DateTimeOffset start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public LocalSessionRecorderTests()
    {
        Harness.Ensure();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public void Dispose()
    {
        // Restores the shared data home used by the other test classes; a failed delete of the
        // temporary folder is ignored.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Harness.DataHome);
        try { Directory.Delete(home, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only the values the rules look at are parameters and the rest stay fixed; lastLap fills two
    /// constructor slots, and the default speed keeps the car moving.
    /// </summary>
    internal static AcFrame Frame(DateTimeOffset at, int laps = 0, int lastLap = 0, int tyresOut = 0, float damage = 0, string track = "spa", string server = "sample-server-203-0-113-10-28093", float speed = 180) =>
        new(at, track, "ks_porsche", 2, speed, 7000, 4, .8f, 0, .1f, 40, 2, laps, lastLap, lastLap, 3, server, "Sample Server Race", tyresOut, damage);

    [Fact]
    public void RecordsSamplesLapsTrackLimitsAndDamageIntoSavedSession()
    {
        var recorder = new LocalSessionRecorder();
        // The recorder puts its folder under XDG_DATA_HOME, so its files land in the temporary
        // home.
        Assert.StartsWith(Path.Combine(home, "BravaVo", "Raldabex"), recorder.DirectoryPath);
        var t = start;
        recorder.Record(Frame(t));
        recorder.Record(Frame(t = t.AddMilliseconds(100)));             // under 240 ms: no sample
        recorder.Record(Frame(t = t.AddMilliseconds(250), tyresOut: 3));
        recorder.Record(Frame(t = t.AddMilliseconds(250), tyresOut: 4)); // second frame out: one excursion
        recorder.Record(Frame(t = t.AddMilliseconds(250), tyresOut: 4)); // same excursion
        recorder.Record(Frame(t = t.AddMilliseconds(250), damage: 5));   // +5 damage while moving
        recorder.Record(Frame(t = t.AddMilliseconds(250), laps: 1, lastLap: 95_000, damage: 5));
        recorder.Record(Frame(t = t.AddMilliseconds(250), laps: 2, lastLap: 92_000, damage: 5));
        recorder.Record(Frame(t = t.AddMilliseconds(250), laps: 5, lastLap: 91_000, damage: 5)); // jump: no lap
        recorder.Flush();

        var session = Assert.Single(recorder.History());
        // Eight of the nine frames become samples: only the one 100 ms after the first is skipped.
        Assert.Equal(8, session.SampleCount);
        Assert.Equal(1, session.TrackLimitExcursions);
        Assert.Equal(1, session.DamageEvents);
        // Laps 0→1 and 1→2 each record their lap time and the 2→5 jump records none, yet
        // CompletedLaps follows the counter to 5 and BestLapMs takes the frame's 91,000.
        Assert.Equal(new[] { 95_000, 92_000 }, session.LapTimes.Select(l => l.TimeMs));
        // The excursion and the damage both came before lap 1 ended, so they are charged to the
        // first lap, leaving only the second lap clean.
        Assert.Equal((1, 1), (session.LapTimes[0].TrackLimitExcursions, session.LapTimes[0].DamageEvents));
        Assert.Equal(1, session.CleanObservedLaps);
        Assert.Equal(5, session.CompletedLaps);
        Assert.Equal(91_000, session.BestLapMs);
        // The samples file holds one JSON line per sample, matching SampleCount.
        Assert.Equal(8, File.ReadAllLines(Path.Combine(recorder.DirectoryPath, session.Id + ".samples.jsonl")).Length);
    }

    [Fact]
    public void TrackChangeGapAndLapCounterRestartStartNewSessions()
    {
        var recorder = new LocalSessionRecorder();
        var t = start;
        recorder.Record(Frame(t, laps: 3));
        recorder.Record(Frame(t = t.AddSeconds(1), laps: 1));            // counter went back
        recorder.Record(Frame(t = t.AddSeconds(1), laps: 1, track: "monza"));
        recorder.Record(Frame(t = t.AddSeconds(9), laps: 1, track: "monza")); // gap over 8 s
        recorder.Flush();
        // Four sessions result: the first one, one after the counter fell from 3 to 1, one on the
        // new track, and one after the 9 s gap.
        Assert.Equal(4, recorder.History().Count);
    }

    [Fact]
    public void LapTimesOutsideOneSecondToOneHourAreDropped()
    {
        var recorder = new LocalSessionRecorder();
        recorder.Record(Frame(start));
        recorder.Record(Frame(start.AddSeconds(1), laps: 1, lastLap: 500));
        recorder.Record(Frame(start.AddSeconds(2), laps: 2, lastLap: 3_600_001));
        // 500 ms is under one second and 3,600,001 ms is just over an hour, so both are dropped
        // and neither counts as an observed lap.
        Assert.Empty(recorder.Current!.LapTimes);
        Assert.Equal(0, recorder.Current.ObservedLaps);
    }
}

public class LocalCareerScoreTests
{
    /// <summary>
    /// The defaults describe a nine-minute, 10 km race with two clean laps on a KC server.
    /// </summary>
    private static LocalSession Session(string serverId = "kc", double seconds = 540, double km = 10, int laps = 2, int clean = 2, string name = "KC Race") =>
        new() { KcServerId = serverId, DurationSeconds = seconds, DistanceKm = km, ObservedLaps = laps, CleanObservedLaps = clean, KcServerName = name };

    [Fact]
    public void ScoreAddsDurationDistanceLapsAndCompetitiveBonus()
    {
        // 10 + 8 (9 minutes) + 20 (10 km) + 12 (2 laps) + 6 (2 clean laps on a race server)
        Assert.Equal(56, LocalCareerScore.Calculate(Session()));
        // Changing only the name from Race to Freeroam removes the 6-point competitive bonus,
        // which leaves 50.
        Assert.Equal(50, LocalCareerScore.Calculate(Session(name: "KC Freeroam")));
        // Ten hours, 500 km and 50 clean laps still score only 180, the value the test fixes for
        // very long sessions.
        Assert.Equal(180, LocalCareerScore.Calculate(Session(seconds: 36_000, km: 500, laps: 50, clean: 50)));
    }

    /// <summary>
    /// Each row zeroes the score on one count: no server id, 59 seconds, or 0.4 km with no laps.
    /// </summary>
    [Theory]
    [InlineData("", 540, 10, 2)]
    [InlineData("kc", 59, 10, 2)]
    [InlineData("kc", 540, .4, 0)]
    public void NoServerShortOrStillSessionScoresNothing(string serverId, double seconds, double km, int laps) =>
        Assert.Equal(0, LocalCareerScore.Calculate(Session(serverId, seconds, km, laps)));
}
