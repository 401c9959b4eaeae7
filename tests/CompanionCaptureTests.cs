/*
 * Drives the companion app and its dashboard end to end under xUnit. An AcSharedMemory writer
 * plays Assetto Corsa frames, the harness creates and drives windows on its UI thread, and the KC
 * services are steered and read through Harness.Kc with names that match the stub's /control/
 * routes. The capture tests check the files the companion writes and the local session it records.
 * Once paired, they also check what the companion relays, syncs and uploads. The display tests
 * open a fresh dashboard in each test's constructor and call its private handlers and fields
 * directly to check full screen, layout, the saved HUD layout and the HUD's hotkey.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AssettoCorsaStandIn;
using Xunit;

namespace Raldabex.Tests;

public class CompanionCaptureTests : IDisposable
{
    /// <summary>
    /// The pairing file is deleted before and after each test, so a companion does not start from a
    /// pairing left by another test.
    /// </summary>
    private readonly string association = Path.Combine(Harness.DataDirectory, "association.json");
    private readonly AcSharedMemory game = new();
    private Companion? companion;

    public CompanionCaptureTests()
    {
        Harness.Ensure();
        File.Delete(association);
    }

    public void Dispose()
    {
        if (companion != null) Harness.Dispose(companion);
        game.Dispose();
        File.Delete(association);
        // Reset clears roles and results but not members or device tokens, so each test grants the
        // role it needs again.
        Harness.Kc("reset", new { });
    }

    /// <summary>
    /// Every frame is on monza in the same car; only the time, status, lap count, last lap,
    /// tyres-out count and first damage value vary between calls.
    /// </summary>
    private static AcInputFrame Frame(int ms, int laps = 0, int lastLap = 0, int tyresOut = 0, float damage = 0, int status = 2) =>
        new(ms, status, 150, 6500, 4, .75f, 0, .1f, 30, 2, laps, lastLap, lastLap, 2, tyresOut, [damage, 0, 0, 0], "ks_ferrari_488_gt3", "monza");

    [Fact]
    public void LiveCaptureWritesLiveFileStateAndRecordsLapsLimitsAndDamage()
    {
        // The status 1 frame is written before the companion opens and is expected to show up as
        // the replay text in telemetry-state.json.
        game.Write(Frame(0, status: 1));
        companion = Harness.Ui(() => { var c = new Companion(null); c.Show(); return c; });
        var state = Path.Combine(Harness.DataDirectory, "telemetry-state.json");
        Harness.WaitFor(() => File.Exists(state) && File.ReadAllText(state).Contains("Assetto Corsa en replay"), "replay status");

        // Sixteen frames 250 ms apart cover 0 to 3750 ms. Tyres out is 4 only for frames 4 to 7,
        // one run. Damage turns 20 at frame 9 and stays there. The lap count turns 1 at frame 12
        // with a 95 000 ms last lap. Each is one change, giving the (1, 1, 1) checked below.
        var frames = Enumerable.Range(0, 16).Select(i => Frame(i * 250, laps: i >= 12 ? 1 : 0, lastLap: i >= 12 ? 95_000 : 0, tyresOut: i is >= 4 and <= 7 ? 4 : 0, damage: i >= 9 ? 20 : 0)).ToList();
        // Playback is awaited so every frame has been written before the capture state and live
        // file are read.
        game.PlayAsync(frames, CancellationToken.None).GetAwaiter().GetResult();
        Harness.WaitFor(() => File.ReadAllText(state).Contains("\"capturing\":true"), "capture state");
        var live = JsonNode.Parse(File.ReadAllText(Path.Combine(Harness.DataDirectory, "live-telemetry.json")))!;
        Assert.Equal("monza", (string?)live["track"]);
        Assert.Equal(3, (int)live["gear"]!);
        Assert.StartsWith("AC EN DIRECT - 150 km/h", Harness.Ui(() => ((Label)Harness.Field(companion, "status")!).Text));

        // The field is cleared after disposal so the test's Dispose does not dispose the companion
        // twice; a fresh LocalSessionRecorder is then expected to list the saved session.
        Harness.Dispose(companion);
        companion = null;
        var session = new LocalSessionRecorder().History().First(s => s.Track == "monza");
        Assert.Equal((1, 1, 1), (session.ObservedLaps, session.TrackLimitExcursions, session.DamageEvents));
        Assert.True(File.Exists(Path.Combine(Harness.DataDirectory, "sessions-local", session.Id + ".samples.jsonl")));
    }

    [Fact]
    public void PairedMemberRelaysLiveSyncsHistoryAndUploadsTelemetryOfMatchedResult()
    {
        var id = Harness.NewDiscordId();
        Harness.Kc("member-role", new { discordId = id, granted = true });
        var link = Harness.PairLink(id);
        var start = DateTimeOffset.UtcNow;
        // The 24 frames span 6 s and playback is not awaited, so the companion opens and gains
        // access while the game is still writing.
        _ = game.PlayAsync(Enumerable.Range(0, 24).Select(i => Frame(i * 250)).ToList(), CancellationToken.None);
        companion = Harness.Ui(() => { var c = new Companion(link); c.Show(); return c; });
        Harness.WaitFor(() => (bool)Harness.Property(companion, "AccessAllowed")!, "member access", 30);
        Harness.WaitFor(() => Harness.Kc("state")["received"]!["live"] != null, "live relay");

        // The official result of that drive; the next results poll matches the saved samples to it.
        Harness.WaitFor(() => ((LocalSessionRecorder)Harness.Field(companion, "recorder")!).Current?.SampleCount >= 12, "recorded samples");
        var resultId = "result-" + id;
        // The result runs from 1 s before the drive began to 1 s after now, so the recorded
        // samples fall inside its window.
        Harness.Kc("result", new { discordId = id, id = resultId, track = "monza|gp", car = "ks_ferrari_488_gt3", started = start.AddSeconds(-1).ToUnixTimeMilliseconds(), ended = DateTimeOffset.UtcNow.AddSeconds(1).ToUnixTimeMilliseconds() });
        // Setting lastUploadCheck to the earliest possible time makes the companion treat its last
        // results check as long past.
        Harness.Ui(() => Harness.SetField(companion, "lastUploadCheck", DateTimeOffset.MinValue));
        Harness.WaitFor(() => Harness.Kc("state")["telemetry"]![resultId] != null, "telemetry upload", 40);
        Assert.True(Harness.Kc("state")["telemetry"]![resultId]!.AsArray().Count >= 2);
        Harness.WaitFor(() => Harness.Kc("state")["received"]!["local-sessions"]?["sessions"]!.AsArray().Any(s => (string?)s!["track"] == "monza") == true, "history sync", 40);
    }
}

public class CompanionDisplayTests : IDisposable
{
    /// <summary>
    /// These user32 imports read the HUD's window style and test whether its hotkey is taken.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly string layout = Path.Combine(Harness.DataDirectory, "hud-layout.json");
    private readonly DashboardWindow dashboard;

    public CompanionDisplayTests()
    {
        Harness.Ensure();
        File.Delete(layout);
        dashboard = Harness.Ui(() => { var d = new DashboardWindow(new LocalSessionRecorder()); d.Show(); return d; });
    }

    public void Dispose() => Harness.Ui(dashboard.Dispose);

    /// <summary>
    /// Reads the dashboard's private overlay field on the UI thread; it is null once the HUD has
    /// closed.
    /// </summary>
    private KcOverlayWindow? Overlay => Harness.Ui(() => (KcOverlayWindow?)Harness.Field(dashboard, "overlay"));

    // The toolbar is hidden in full screen, where PerformClick does nothing; the click itself is raised.
    private static void Click(object owner, string button) => Harness.Ui(() => Harness.Call(Harness.Field(owner, button)!, "OnClick", EventArgs.Empty));

    [Fact]
    public void DashboardStartsFullScreenAndSwitchesLayoutAndSessionsTab()
    {
        var canvas = (DashboardCanvas)Harness.Field(dashboard, "canvas")!;
        // The dashboard is expected to open full screen and on top. Escape then leaves full
        // screen, and the alwaysTop button puts it back on top.
        Harness.WaitFor(() => (bool)Harness.Field(dashboard, "isFullscreen")! && dashboard.TopMost, "full screen");
        Harness.Ui(() => Harness.Call(dashboard, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
        Assert.False(Harness.Ui(() => dashboard.TopMost));
        Click(dashboard, "alwaysTop");
        Assert.True(Harness.Ui(() => dashboard.TopMost));

        // A screen listed at start-up and unplugged since: full screen takes the last screen left.
        Harness.Ui(() => { var monitors = (ComboBox)Harness.Field(dashboard, "monitors")!; monitors.SelectedIndex = monitors.Items.Add("Ecran 9"); });
        // F11 re-enters full screen, which Escape left above, with the stale screen entry
        // selected.
        Harness.Ui(() => Harness.Call(dashboard, "OnKeyDown", new KeyEventArgs(Keys.F11)));
        Assert.Equal(Screen.AllScreens.Last().Bounds, Harness.Ui(() => dashboard.Bounds));

        Click(dashboard, "layout");
        Assert.True(canvas.Compact);
        Assert.Equal(new Size(700, 335), Harness.Ui(() => dashboard.ClientSize));

        Click(dashboard, "history");
        Assert.IsType<LocalHistoryWindow>(Harness.Field(dashboard, "historyEmbedded"));
        Assert.False(Harness.Ui(() => canvas.Visible));
    }

    [Fact]
    public void HudSettingsAndDraggedLayoutAreSavedAndLoadedAgain()
    {
        Click(dashboard, "hud");
        var hud = Overlay!;
        // Preset index 3 and one click on each of the four buttons are expected to give LED level
        // 3, 70 % opacity, the GT GREEN palette and Floating off.
        Harness.Ui(() => ((ComboBox)Harness.Field(dashboard, "hudPreset")!).SelectedIndex = 3);
        Click(dashboard, "ledHud");
        Click(dashboard, "alphaHud");
        Click(dashboard, "paletteHud");
        Click(dashboard, "floatingHud");
        Assert.Equal((3, 70, "GT GREEN", false), Harness.Ui(() => (hud.LedLevel, hud.OpacityPercent, hud.PaletteName, hud.Floating)));

        // Edit mode, then drag the gear module 100 px right.
        Harness.Ui(() => hud.SetEditing(true));
        var gear = Harness.Ui(() => ((List<KcOverlayWindow.HudItem>)Harness.Field(hud, "items")!).First(i => i.Id == "gear"));
        // Module positions are fractions of the HUD size, so this is the gear centre in pixels.
        // Moving 100 px on a HUD 1000 px wide should add 0.1 to X, checked to three decimals.
        var from = Harness.Ui(() => new System.Drawing.Point((int)((gear.X + gear.W / 2) * hud.Width), (int)((gear.Y + gear.H / 2) * hud.Height)));
        var x = gear.X;
        Harness.Ui(() => Harness.Call(hud, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0)));
        Harness.Ui(() => Harness.Call(hud, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, from.X + 100, from.Y, 0)));
        Harness.Ui(() => Harness.Call(hud, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, from.X + 100, from.Y, 0)));
        var moved = Harness.Ui(() => gear.X);
        Assert.Equal(x + 100f / Harness.Ui(() => hud.Width), moved, 3);

        // Closing the HUD writes hud-layout.json. Reopening it must restore both the settings and
        // the dragged position.
        Harness.Ui(dashboard.CloseHud);
        Assert.True(File.Exists(layout));
        Click(dashboard, "hud");
        var reloaded = Overlay!;
        Assert.Equal((3, 70, "GT GREEN", false), Harness.Ui(() => (reloaded.LedLevel, reloaded.OpacityPercent, reloaded.PaletteName, reloaded.Floating)));
        Assert.Equal(moved, Harness.Ui(() => ((List<KcOverlayWindow.HudItem>)Harness.Field(reloaded, "items")!).First(i => i.Id == "gear").X), 3);

        // Module toggle from the HUD menu, then the close card of edit mode.
        Harness.Ui(() => reloaded.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Afficher : Volant").Checked = true);
        Assert.True(Harness.Ui(() => ((List<KcOverlayWindow.HudItem>)Harness.Field(reloaded, "items")!).First(i => i.Id == "steer").Visible));
        // The toggle is saved at once: the file already lists the steering module as visible with
        // no close in between.
        Assert.True(System.Text.Json.JsonSerializer.Deserialize<KcOverlayWindow.HudState>(File.ReadAllText(layout))!.Items!.First(i => i.Id == "steer").Visible);
        Harness.Ui(() => reloaded.SetEditing(true));
        // In edit mode, a press 100 px from the right edge and 30 px down lands on the close card,
        // which disposes the HUD.
        Harness.Ui(() => Harness.Call(reloaded, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, reloaded.Width - 100, 30, 0)));
        Assert.True(Harness.Ui(() => reloaded.IsDisposed));
    }

    [Fact]
    public void HudEditModeTogglesClickThroughAndCloseHotkeyClosesIt()
    {
        Click(dashboard, "hud");
        var hud = Overlay!;
        var handle = Harness.Ui(() => hud.Handle);
        // Index -20 reads the extended window style, and bit 0x20 (WS_EX_TRANSPARENT) lets clicks
        // pass through. It is set while viewing and cleared in edit mode.
        Assert.NotEqual(0L, GetWindowLongPtrW(handle, -20).ToInt64() & 0x20);
        Harness.Ui(() => hud.SetEditing(true));
        Assert.Equal(0L, GetWindowLongPtrW(handle, -20).ToInt64() & 0x20);

        // Ctrl+Shift+F9 belongs to the HUD while it is open.
        Assert.False(RegisterHotKey(new IntPtr(77), 1, 0x0006, 0x78));
        // 0x0312 is WM_HOTKEY, carrying 0x4B44 as wParam; handling it is expected to close and
        // dispose the HUD and clear the dashboard's overlay field.
        Harness.Ui(() => Harness.Call(hud, "WndProc", Message.Create(handle, 0x0312, new IntPtr(0x4B44), IntPtr.Zero)));
        Assert.True(Harness.Ui(() => hud.IsDisposed));
        Assert.Null(Overlay);
        Assert.True(RegisterHotKey(new IntPtr(77), 1, 0x0006, 0x78));
        UnregisterHotKey(new IntPtr(77), 1);
    }
}
