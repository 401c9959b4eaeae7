/*
 * Shows a borderless, topmost overlay that covers one screen and paints telemetry widgets whose
 * positions and sizes are stored as fractions of the window. Callers push frames through
 * UpdateFrame, and each frame triggers a repaint; OnPaint treats data older than six seconds as
 * inactive and draws zeros or placeholder text instead. The window ignores the mouse until edit
 * mode is switched on by a global hotkey or the context menu. In edit mode widgets can be dragged
 * or resized with Ctrl+wheel. Each layout or style change is written to a JSON file, which the
 * constructor reads back.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace Raldabex;

internal sealed class KcOverlayWindow : Form
{
    /// <summary>
    /// This colour is both the background and the TransparencyKey, so every pixel painted exactly
    /// this colour is see-through; widget drawing must avoid it.
    /// </summary>
    private static readonly Color KeyColor = Color.FromArgb(1, 2, 3);
    private static readonly Color KcOrange = Color.FromArgb(255, 120, 0);
    private static readonly Color White = Color.FromArgb(245, 249, 255);
    private static readonly Color Dim = Color.FromArgb(157, 171, 188);
    /// <summary>
    /// The layout file lives under the user's local application data; SaveLayout creates the folder
    /// when needed.
    /// </summary>
    private readonly string settingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BravaVo", "Raldabex", "hud-layout.json");
    /// <summary>
    /// Starts with the DASHBOARD preset, which LoadLayout may replace. List order matters: painting
    /// follows list order, and hit tests use LastOrDefault, so the widget drawn on top is the one
    /// the mouse grabs.
    /// </summary>
    private readonly List<HudItem> items = NewPreset("DASHBOARD");
    private AcFrame? frame;
    /// <summary>
    /// Copied from the frame's Timestamp; OnPaint compares it with UtcNow to decide whether data is
    /// still live.
    /// </summary>
    private DateTimeOffset lastFrame;
    private string offline = "En attente de session Assetto Corsa";
    /// <summary>
    /// Drag state: an empty dragKey means no drag is in progress, and original holds the widget's
    /// fractional rectangle at mouse-down.
    /// </summary>
    private System.Drawing.Point dragOrigin;
    private RectangleF original;
    private string dragKey = "";
    private bool edit;
    private bool hotkeyRegistered;
    private bool closeHotkeyRegistered;
    /// <summary>
    /// Glow level for the LED bank, cycled 0 to 3; 0 also suppresses the white outline drawn near
    /// the rev limit.
    /// </summary>
    private int led = 2;
    /// <summary>
    /// Window opacity in percent. CycleOpacity steps through 100, 85, 70, 55 and LoadLayout clamps
    /// it to 55–100.
    /// </summary>
    private int opacityPercent = 85;
    /// <summary>
    /// Index 0–3 that selects Accent, the LED colour theme and PaletteName; 0 is the orange
    /// default.
    /// </summary>
    private int palette;
    /// <summary>
    /// When true, widgets are drawn without the dark gradient panel behind them.
    /// </summary>
    private bool floating = true;
    /// <summary>
    /// Full-scale value for the RPM strip; values below 1000 are treated as 1000.
    /// </summary>
    public int MaxRpm { get; set; } = 10_000;
    /// <summary>
    /// Saved with the layout as width x height of the screen, e.g. "1920x1080".
    /// </summary>
    private string screenId = "";
    private readonly ContextMenuStrip menu = new();

    /// <summary>
    /// Win32 calls used by SetEditing to read and rewrite the extended window style, and by
    /// OnShown/OnFormClosing for global hotkeys.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)] private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint key);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// TRANSPARENT lets mouse input fall through to the window below, TOOLWINDOW keeps the overlay
    /// out of the task switcher, and LAYERED backs Opacity and TransparencyKey.
    /// </summary>
    private const int EX_TRANSPARENT = 0x20, EX_TOOLWINDOW = 0x80, EX_LAYERED = 0x00080000, GWL_EXSTYLE = -20;
    /// <summary>
    /// The hotkey ids are per-window identifiers that WndProc matches against WParam of WM_HOTKEY.
    /// </summary>
    private const int WM_HOTKEY = 0x0312, HOTKEY_ID = 0x4B43, HOTKEY_CLOSE_ID = 0x4B44;
    /// <summary>
    /// Ctrl+Shift+F8 toggles edit mode; Ctrl+Shift+F9 closes the overlay.
    /// </summary>
    private const uint MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, VK_F8 = 0x77, VK_F9 = 0x78;
    /// <summary>
    /// FRAMECHANGED makes Windows re-read the changed style, while NOMOVE, NOSIZE and NOZORDER
    /// leave position, size and stacking untouched.
    /// </summary>
    private const uint FRAMECHANGED = 0x0020, NOMOVE = 0x0002, NOSIZE = 0x0001, NOZORDER = 0x0004;

    public bool Editing => edit;
    public int LedLevel => led;
    public int OpacityPercent => opacityPercent;
    /// <summary>
    /// Any index other than 1–3 falls back to the default name.
    /// </summary>
    public string PaletteName => palette switch { 1 => "GT GREEN", 2 => "ICE BLUE", 3 => "ENDURANCE", _ => "KC ORANGE" };
    public bool Floating => floating;
    /// <summary>
    /// Showing the overlay does not take focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            // The styles are set when the window is created, so it starts click-through before
            // SetEditing runs.
            var p = base.CreateParams; p.ExStyle |= EX_TRANSPARENT | EX_TOOLWINDOW | EX_LAYERED; return p;
        }
    }

    /// <summary>
    /// The screen index is clamped to the screens that exist: with two screens, index 5 picks
    /// screen 1 and -3 picks screen 0. The window takes that screen's full bounds. LoadLayout runs
    /// before the menu is built, so the toggles' initial check marks reflect the saved visibility.
    /// </summary>
    public KcOverlayWindow(int index)
    {
        Text = "KC RALDABEX.APPS - HUD in-game";
        // Double buffering keeps the frequent Invalidate-driven repaints from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        BackColor = KeyColor; TransparencyKey = KeyColor; DoubleBuffered = true;
        StartPosition = FormStartPosition.Manual;
        var screens = Screen.AllScreens;
        var safeIndex = Math.Clamp(index, 0, screens.Length - 1);
        WindowState = FormWindowState.Normal;
        Bounds = screens[safeIndex].Bounds;
        Opacity = opacityPercent / 100d;
        screenId = $"{Bounds.Width}x{Bounds.Height}";
        palette = 0;
        floating = true;
        LoadLayout();
        menu.Items.Add("Dashboard PREMIUM (style cockpit)", null, (_, _) => ApplyPreset("DASHBOARD"));
        menu.Items.Add("Disposition GT3", null, (_, _) => ApplyPreset("GT3"));
        menu.Items.Add("Disposition minimaliste", null, (_, _) => ApplyPreset("MINIMAL"));
        menu.Items.Add("Disposition course", null, (_, _) => ApplyPreset("RACE"));
        menu.Items.Add("Disposition endurance", null, (_, _) => ApplyPreset("ENDURANCE"));
        menu.Items.Add("Disposition centre GT", null, (_, _) => ApplyPreset("CENTER"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Changer ambiance LED", null, (_, _) => CyclePalette());
        menu.Items.Add("Alterner modules flottants / panneaux", null, (_, _) => ToggleFloating());
        menu.Items.Add(new ToolStripSeparator());
        // Live per-module toggles, persisted with the layout. The list mirrors
        // the widgets actually paintable below.
        string[] knownIds = { "dial", "vehicle", "quick", "speed", "gear", "rpm", "pedals", "session", "fuel", "steer", "throttle", "brake" };
        // Each handler looks the widget up by id at click time rather than holding a HudItem,
        // because ApplyPreset and LoadLayout replace the objects in items. If the current layout
        // lacks that id, for example "dial" after a non-dashboard preset, the toggle changes
        // nothing.
        foreach (var id in knownIds)
        {
            var option = new ToolStripMenuItem("Afficher : " + LabelFor(id))
            {
                Checked = items.FirstOrDefault(i => i.Id == id)?.Visible ?? false,
                CheckOnClick = true
            };
            // CheckOnClick flips Checked, which raises this handler. The Opening re-sync below
            // also assigns Checked and raises it, so that path saves the layout as well.
            option.CheckedChanged += (_, _) =>
            {
                var target = items.FirstOrDefault(t => t.Id == id);
                if (target is null) return;
                target.Visible = option.Checked;
                SaveLayout();
                Invalidate();
            };
            menu.Items.Add(option);
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Verrouiller / modifier (Ctrl+Maj+F8)", null, (_, _) => SetEditing(!edit));
        menu.Items.Add("FERMER LE HUD (Ctrl+Maj+F9)", null, (_, _) => Close());
        menu.Items.Add("Réinitialiser disposition", null, (_, _) => ApplyPreset("DASHBOARD"));
        // Re-sync the per-module toggle menu state each time the user opens it.
        menu.Opening += (_, _) =>
        {
            // Menu items do not store their widget id, so they are matched by label text. This
            // relies on LabelFor returning a distinct label for each id. Checked is only assigned
            // when it differs, which avoids needless saves through CheckedChanged.
            foreach (var control in menu.Items)
            {
                if (control is not ToolStripMenuItem mi) continue;
                if (!mi.Text.StartsWith("Afficher : ", StringComparison.Ordinal)) continue;
                foreach (var candidate in items)
                {
                    if (mi.Text == "Afficher : " + LabelFor(candidate.Id))
                    {
                        if (mi.Checked != candidate.Visible) mi.Checked = candidate.Visible;
                        break;
                    }
                }
            }
        };
        ContextMenuStrip = menu;
        MouseDown += BeginDrag; MouseMove += Drag;
        // The layout is saved once when the drag ends, not on every mouse move.
        MouseUp += (_, _) => { if (dragKey.Length > 0) { dragKey = ""; SaveLayout(); } };
        // Ctrl+wheel resizes the topmost visible widget under the cursor, only in edit mode. Each
        // notch scales by 1.08 or 0.92; for example, W .20 becomes .216. W is held to .06–.80 and
        // H to .035–.60. Scaling is anchored at the top-left corner, so Clamp then pulls the
        // widget back inside the window.
        MouseWheel += (_, e) =>
        {
            if (!edit || (ModifierKeys & Keys.Control) == 0) return;
            var widget = items.LastOrDefault(i => i.Visible && BoundsOf(i).Contains(e.Location));
            if (widget is null) return;
            var factor = e.Delta > 0 ? 1.08f : 0.92f;
            widget.W = Math.Clamp(widget.W * factor, .06f, .80f); widget.H = Math.Clamp(widget.H * factor, .035f, .60f);
            Clamp(widget); SaveLayout(); Invalidate();
        };
    }

    protected override void OnShown(EventArgs e)
    {
        // The RegisterHotKey results are kept so OnFormClosing only unregisters hotkeys that
        // succeeded. If a combination is already taken, that hotkey stays inert, but the menu
        // still works.
        base.OnShown(e); hotkeyRegistered = RegisterHotKey(Handle, HOTKEY_ID, MOD_CONTROL | MOD_SHIFT, VK_F8);
        // A dedicated in-game keyboard shortcut gives every tester a predictable
        // way to close a forgotten overlay without opening the Raldabex control
        // panel or hunting for the right-click menu.
        closeHotkeyRegistered = RegisterHotKey(Handle, HOTKEY_CLOSE_ID, MOD_CONTROL | MOD_SHIFT, VK_F9);
        // Runs once the handle exists, so the click-through style is applied to the live window
        // and the overlay starts locked.
        SetEditing(false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Hotkeys are released while the handle is still valid, and the flags are reset so a
        // second close does not unregister again.
        if (hotkeyRegistered) { UnregisterHotKey(Handle, HOTKEY_ID); hotkeyRegistered = false; }
        if (closeHotkeyRegistered) { UnregisterHotKey(Handle, HOTKEY_CLOSE_ID); closeHotkeyRegistered = false; }
        SaveLayout(); base.OnFormClosing(e);
    }
    protected override void WndProc(ref Message m)
    {
        // WParam of WM_HOTKEY carries the id passed to RegisterHotKey; the close id is checked
        // first.
        if (m.Msg == WM_HOTKEY && m.WParam == (IntPtr)HOTKEY_CLOSE_ID) { Close(); return; }
        if (m.Msg == WM_HOTKEY && m.WParam == (IntPtr)HOTKEY_ID) { SetEditing(!edit); return; }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Editing clears EX_TRANSPARENT so the window receives the clicks and wheel events that drag
    /// and resize need; locking sets it again so input passes through. Before the handle exists,
    /// only the flag is stored and CreateParams supplies the style. SetWindowPos with FRAMECHANGED
    /// makes the new style take effect. Invalidate shows or hides the close card.
    /// </summary>
    public void SetEditing(bool active)
    {
        edit = active;
        if (IsHandleCreated)
        {
            var style = GetWindowLongPtr(Handle, GWL_EXSTYLE).ToInt64();
            var v = active ? style & ~(long)EX_TRANSPARENT : style | EX_TRANSPARENT;
            SetWindowLongPtr(Handle, GWL_EXSTYLE, (IntPtr)v);
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, FRAMECHANGED | NOMOVE | NOSIZE | NOZORDER);
        }
        Invalidate();
    }
    /// <summary>
    /// Cycles 0→1→2→3→0.
    /// </summary>
    public void CycleLed() { led = (led + 1) % 4; SaveLayout(); Invalidate(); }
    public void CyclePalette() { palette = (palette + 1) % 4; SaveLayout(); Invalidate(); }
    public void ToggleFloating() { floating = !floating; SaveLayout(); Invalidate(); }
    /// <summary>
    /// Steps 85→70→55→100→85. Any other value, such as 90 from a saved file, jumps to 100. The new
    /// opacity applies immediately.
    /// </summary>
    public void CycleOpacity() { opacityPercent = opacityPercent switch { 85 => 70, 70 => 55, 100 => 85, _ => 100 }; Opacity = opacityPercent / 100d; SaveLayout(); }
    public void UpdateFrame(AcFrame f) { frame = f; lastFrame = f.Timestamp; Invalidate(); }
    public void SetOffline(string why) { offline = why; Invalidate(); }
    /// <summary>
    /// Replaces every widget, discarding custom positions and visibility. Only DASHBOARD also
    /// resets palette, floating mode and opacity; an unknown name gets the unmodified base list
    /// from NewPreset.
    /// </summary>
    public void ApplyPreset(string preset) { items.Clear(); items.AddRange(NewPreset(preset)); if (preset == "DASHBOARD") { palette = 0; floating = true; opacityPercent = 85; Opacity = .85; } SaveLayout(); Invalidate(); }

    /// <summary>
    /// Only a left click in edit mode acts. The top-right area (right of Width-151, y 12–55)
    /// matches the close card painted in OnPaint, and clicking it closes the overlay. Otherwise the
    /// last visible widget containing the point is grabbed, which is the one painted on top.
    /// </summary>
    private void BeginDrag(object? sender, MouseEventArgs e)
    {
        if (!edit || e.Button != MouseButtons.Left) return;
        if (e.X >= Width - 151 && e.Y >= 12 && e.Y <= 55) { Close(); return; }
        var widget = items.LastOrDefault(i => i.Visible && BoundsOf(i).Contains(e.Location));
        if (widget is null) return;
        dragKey = widget.Id; dragOrigin = e.Location; original = new RectangleF(widget.X, widget.Y, widget.W, widget.H);
    }

    private void Drag(object? sender, MouseEventArgs e)
    {
        if (!edit || dragKey.Length == 0 || e.Button != MouseButtons.Left) return;
        var widget = items.FirstOrDefault(i => i.Id == dragKey); if (widget is null) return;
        // The pixel delta is converted to a fraction of the window. For example, on a 1920 px wide
        // window, moving 192 px adds 0.1 to X. Math.Max(1, …) avoids dividing by zero on a
        // zero-size window.
        widget.X = original.X + (float)(e.X - dragOrigin.X) / Math.Max(1, Width);
        widget.Y = original.Y + (float)(e.Y - dragOrigin.Y) / Math.Max(1, Height);
        Clamp(widget); Invalidate();
    }
    /// <summary>
    /// Keeps the rectangle inside the unit square: with W .3, an X of .9 becomes .7. If W exceeds
    /// 1, the upper bound becomes 0 and X is pinned at 0.
    /// </summary>
    private static void Clamp(HudItem item) { item.X = Math.Clamp(item.X, 0, Math.Max(0, 1 - item.W)); item.Y = Math.Clamp(item.Y, 0, Math.Max(0, 1 - item.H)); }
    /// <summary>
    /// Converts the fractional layout to pixels for the current window size.
    /// </summary>
    private RectangleF BoundsOf(HudItem w) => new(w.X * Width, w.Y * Height, w.W * Width, w.H * Height);

    private void LoadLayout()
    {
        try
        {
            // With no file, the DASHBOARD preset and field defaults stay in place.
            if (!File.Exists(settingsFile)) return;
            var saved = JsonSerializer.Deserialize<HudState>(File.ReadAllText(settingsFile));
            if (saved is null) return;
            // A malformed or partial layout must never erase the built-in,
            // hardware-validated telemetry cluster. Only accept geometry that is
            // a positive finite rectangle. This preserves cockpit stability.
            if (saved.Items?.Count > 0 && saved.Items.All(i => i.W > .01f && i.H > .01f && float.IsFinite(i.X) && float.IsFinite(i.Y)))
            {
                // Unknown ids are dropped. Built-in DASHBOARD widgets missing from the file are
                // appended hidden, so their menu toggles can still find them.
                var restored = saved.Items.Where(i => new[] { "dial", "vehicle", "quick", "speed", "gear", "rpm", "pedals", "session", "fuel", "steer", "throttle", "brake" }.Contains(i.Id)).ToList();
                if (restored.Count > 0)
                {
                    items.Clear();
                    foreach (var item in restored) { Clamp(item); items.Add(item); }
                    foreach (var fallback in NewPreset("DASHBOARD"))
                        if (!items.Any(i => i.Id == fallback.Id)) { fallback.Visible = false; items.Add(fallback); }
                }
            }
            led = Math.Clamp(saved.Led, 0, 3);
            opacityPercent = Math.Clamp(saved.Opacity, 55, 100);
            palette = Math.Clamp(saved.Palette, 0, 3);
            floating = saved.Floating;
            // Files written before version 2 deserialize LayoutVersion as 0, and they get floating
            // mode and 85% opacity forced.
            if (saved.LayoutVersion < 2) { floating = true; opacityPercent = 85; }
            Opacity = opacityPercent / 100d;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
    }

    /// <summary>
    /// Called on nearly every change, including each wheel notch and each menu toggle. The JSON
    /// goes to a .tmp file first and is then moved over the real file, so an interrupted write
    /// leaves the previous layout intact. IO and permission errors are swallowed, so a failed save
    /// is silent.
    /// </summary>
    private void SaveLayout()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            var temporaryFile = settingsFile + ".tmp";
            // Writing LayoutVersion 2 keeps the next LoadLayout from applying the legacy reset.
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(new HudState { Items = items, Led = led, Opacity = opacityPercent, Screen = screenId, Palette = palette, Floating = floating, LayoutVersion = 2 }));
            File.Move(temporaryFile, settingsFile, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Stable, human-readable menu label for each widget id.
    private static string LabelFor(string id) => id switch
    {
        "speed" => "Vitesse", "gear" => "Rapport", "rpm" => "LED régime", "pedals" => "Gaz / frein",
        "session" => "Circuit / voiture", "fuel" => "Carburant", "steer" => "Volant",
        "throttle" => "Accélérateur", "brake" => "Frein", "dial" => "Compteur circulaire",
        "vehicle" => "Silhouette du véhicule", "quick" => "Etat de course", _ => id
    };

    /// <summary>
    /// Builds new HudItem objects on every call, so the live list never shares instances with a
    /// preset. The base list has no dial, vehicle or quick widget. DASHBOARD returns its own list;
    /// the other names adjust the base list, and unknown names return it unchanged.
    /// </summary>
    private static List<HudItem> NewPreset(string name)
    {
        var list = new List<HudItem> { new("session", .016f, .035f, .270f, .108f), new("fuel", .80f, .035f, .18f, .10f), new("gear", .365f, .742f, .12f, .192f), new("speed", .49f, .742f, .18f, .192f), new("rpm", .285f, .925f, .44f, .06f), new("pedals", .80f, .730f, .18f, .18f), new("steer", .80f, .56f, .18f, .12f) { Visible = false }, new("throttle", .66f, .78f, .10f, .12f) { Visible = false }, new("brake", .76f, .78f, .10f, .12f) { Visible = false } };
        if (name == "DASHBOARD")
            return new List<HudItem> { new("quick", .018f, .058f, .295f, .118f), new("session", .018f, .185f, .295f, .105f), new("vehicle", .333f, .650f, .288f, .235f), new("dial", .687f, .619f, .286f, .316f), new("pedals", .033f, .741f, .255f, .185f), new("rpm", .339f, .911f, .326f, .075f), new("fuel", .792f, .063f, .177f, .102f), new("gear", .612f, .779f, .078f, .150f), new("speed", .495f, .790f, .155f, .160f) { Visible = false }, new("steer", .044f, .569f, .220f, .12f) { Visible = false }, new("throttle", .04f, .79f, .09f, .12f) { Visible = false }, new("brake", .13f, .79f, .09f, .12f) { Visible = false } };
        if (name == "MINIMAL") { list.First(x => x.Id == "gear").X = .40f; list.First(x => x.Id == "speed").X = .525f; foreach (var x in list) if (x.Id is "session" or "fuel" or "pedals") x.Visible = false; }
        if (name == "RACE") { list.First(x => x.Id == "gear").X = .015f; list.First(x => x.Id == "gear").Y = .72f; list.First(x => x.Id == "speed").X = .14f; list.First(x => x.Id == "speed").Y = .72f; list.First(x => x.Id == "rpm").X = .02f; list.First(x => x.Id == "rpm").W = .43f; }
        if (name == "ENDURANCE") { list.First(x => x.Id == "rpm").Y = .07f; list.First(x => x.Id == "rpm").X = .3f; list.First(x => x.Id == "rpm").W = .45f; list.First(x => x.Id == "gear").Y = .72f; list.First(x => x.Id == "fuel").Y = .16f; list.First(x => x.Id == "steer").Visible = true; }
        if (name == "CENTER") { list.First(x => x.Id == "gear").X = .435f; list.First(x => x.Id == "speed").X = .565f; list.First(x => x.Id == "rpm").X = .33f; list.First(x => x.Id == "rpm").W = .45f; list.First(x => x.Id == "pedals").Visible = false; list.First(x => x.Id == "session").Visible = false; list.First(x => x.Id == "fuel").Visible = false; }
        return list;
    }

    /// <summary>
    /// Clearing with the key colour keeps every area no widget paints transparent.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(KeyColor);
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Live only when a frame exists and its timestamp is under six seconds old; otherwise
        // widgets get null data.
        var active = frame is not null && DateTimeOffset.UtcNow - lastFrame < TimeSpan.FromSeconds(6);
        foreach (var item in items.Where(i => i.Visible)) DrawWidget(g, item, BoundsOf(item), active);
        // The close card uses the same rectangle that BeginDrag tests for the close click.
        if (edit) { var card = new Rectangle(Width - 151, 12, 135, 43); using var fill = new SolidBrush(Color.FromArgb(226, 25, 21, 23)); HudGdi.FillRoundedRectangleSafe(g, fill, card, 12); using var font = new Font("Segoe UI", 11, FontStyle.Bold); using var text = new SolidBrush(Color.FromArgb(255, 220, 210)); g.DrawString("X  FERMER HUD", font, text, card.X + 12, card.Y + 12); }
    }

    private Color Accent => palette switch { 1 => Color.FromArgb(96, 255, 128), 2 => Color.FromArgb(74, 208, 255), 3 => Color.FromArgb(255, 205, 90), _ => KcOrange };
    /// <summary>
    /// position is the LED's place along the bank, 0 to 1. Themes 1 and 2 switch from one colour to
    /// another at .76 or .73. Themes 0 and 3 share a four-band ramp: for example, .5 gives amber,
    /// .9 gives red, and .96 and above gives white.
    /// </summary>
    private static Color LedColor(float position, int theme)
    {
        if (theme == 1) return position < .76f ? Color.FromArgb(95, 255, 124) : Color.FromArgb(255, 70, 80);
        if (theme == 2) return position < .73f ? Color.FromArgb(80, 208, 255) : Color.FromArgb(255, 90, 138);
        if (position < .45f) return Color.FromArgb(46, 245, 132);
        if (position < .69f) return Color.FromArgb(255, 194, 45);
        if (position < .86f) return Color.FromArgb(255, 111, 23);
        return position < .96f ? Color.FromArgb(255, 61, 65) : Color.White;
    }
    /// <summary>
    /// Draws the widest, faintest pen first. With strength 2: i=2 uses alpha 12 and width 6.2, then
    /// i=1 uses alpha 24 and width 3.6.
    /// </summary>
    private static void GlowRounded(Graphics g, RectangleF rect, float radius, Color c, int strength = 2)
    { for (int i = strength; i >= 1; i--) using (var p = new Pen(Color.FromArgb(Math.Clamp(24 / i, 4, 30), c), 1f + i * 2.6f)) HudGdi.DrawRoundedRectangleSafe(g, p, rect, radius); }
    private static void NeonSegments(Graphics g, RectangleF bounds, float ratio, int segments, int theme, int glow)
    {
        // The theme is bound into the colour callback, so the LED bank asks LedColor for each
        // segment's colour by position.
        KcPhysicalLed.DrawBank(g, bounds, ratio, segments, pos => LedColor(pos, theme), glow);
    }

    /// <summary>
    /// Widgets smaller than 35×20 px are skipped entirely. When data is stale, live is null and
    /// every readout falls back to 0 or placeholder text. padX is 7.5% of the width clamped to 6–22
    /// px, and label is 13% of the height clamped to 10–17 px. The dial, vehicle and quick widgets
    /// use their own drawing methods.
    /// </summary>
    private void DrawWidget(Graphics g, HudItem item, RectangleF b, bool active)
    {
        if (b.Width < 35 || b.Height < 20) return;
        var accent = Accent;
        var live = active ? frame : null;
        if (!floating)
            using (var panel = new LinearGradientBrush(b, Color.FromArgb(19, 25, 34), Color.FromArgb(8, 10, 16), LinearGradientMode.Vertical))
                HudGdi.FillRoundedRectangleSafe(g, panel, b, Math.Min(19f, b.Height * .15f));
        float padX = Math.Clamp(b.Width * .075f, 6f, 22f), label = Math.Clamp(b.Height * .13f, 10f, 17f);
        if (item.Id == "dial") { DrawCircularGauge(g, b, live); return; }
        if (item.Id == "vehicle") { DrawVehicle(g, b, live); return; }
        if (item.Id == "quick") { DrawQuick(g, b, active, live); return; }
        if (item.Id == "speed")
        {
            DrawText(g, "SPEED", b.X + padX, b.Y + 6, label, accent, true);
            DrawText(g, $"{Math.Max(0, (live?.SpeedKmh ?? 0)):0}", b.X + padX, b.Y + b.Height * .19f, Math.Clamp(b.Height * .57f, 24, 116), White, true);
            DrawText(g, "KM/H", b.Right - Math.Min(b.Width * .29f, 62), b.Bottom - 24, Math.Clamp(b.Height * .13f, 10, 18), accent, true);
            return;
        }
        if (item.Id == "gear")
        {
            DrawText(g, "GEAR", b.X + padX, b.Y + 6, label, Dim, true);
            // Negative gears show as R and 0 shows as N.
            var gear = live?.Gear ?? 0; var gearLabel = gear < 0 ? "R" : gear == 0 ? "N" : gear.ToString();
            DrawText(g, gearLabel, b.X + b.Width * .20f, b.Y + b.Height * .17f, Math.Clamp(b.Height * .65f, 29, 138), accent, true);
            return;
        }
        if (item.Id == "rpm")
        {
            // For example, 7500 rpm with MaxRpm 10000 gives a ratio of .75. A MaxRpm of 500 would
            // use 1000, and the ratio is clamped to 0–1.
            var rpm = live?.Rpm ?? 0; float ratio = Math.Clamp((float)rpm / Math.Max(1000, MaxRpm), 0, 1);
            DrawText(g, $"ENGINE    {rpm:N0} RPM", b.X + padX, b.Y + 2, Math.Clamp(b.Height * .23f, 10, 22), White, true);
            var strip = new RectangleF(b.X + padX, b.Y + b.Height * .54f, Math.Max(4, b.Width - 2 * padX), Math.Max(6, b.Height * .27f));
            NeonSegments(g, strip, ratio, 28, palette, led);
            // Above 98% of full scale, and with glow enabled, the strip gets a white outline.
            if (ratio > .98f && led > 0) using (var neon = new Pen(Color.FromArgb(190, Color.White), 2.5f)) g.DrawRectangle(neon, strip.X, strip.Y, strip.Width, strip.Height);
        }
        else if (item.Id == "pedals")
        {
            DrawText(g, "THROTTLE  /  BRAKE", b.X + padX, b.Y + 8, label, Dim, true);
            float x = b.X + padX, w = Math.Max(4, b.Width - padX * 2);
            DrawMeter(g, x, b.Y + b.Height * .41f, w, b.Height * .12f, live?.Throttle ?? 0, Color.FromArgb(75, 244, 145));
            // Throttle and brake are shown as fractions times 100; DrawMeter clamps the bar itself
            // to 0–1.
            DrawText(g, $"{(live?.Throttle ?? 0) * 100:0}%", x, b.Y + b.Height * .28f, Math.Clamp(b.Height * .12f, 11, 18), White, true);
            DrawMeter(g, x, b.Y + b.Height * .76f, w, b.Height * .12f, live?.Brake ?? 0, Color.FromArgb(255, 73, 83));
            DrawText(g, $"{(live?.Brake ?? 0) * 100:0}%", x, b.Y + b.Height * .63f, Math.Clamp(b.Height * .12f, 11, 18), White, true);
        }
        else if (item.Id == "session")
        {
            DrawText(g, "KC / RALDABEX.APPS     " + (active ? "● LIVE" : "○ STANDBY"), b.X + padX, b.Y + 7, label, accent, true);
            // Long track and car names are cut to 34 characters with an ellipsis.
            DrawText(g, Short(live?.Track ?? "CIRCUIT EN ATTENTE", 34), b.X + padX, b.Y + b.Height * .36f, Math.Clamp(b.Height * .19f, 12, 22), White, true);
            DrawText(g, Short(live?.Car ?? "ASSETTO CORSA", 34), b.X + padX, b.Y + b.Height * .67f, Math.Clamp(b.Height * .16f, 11, 18), Dim);
        }
        else if (item.Id == "fuel")
        {
            DrawText(g, "FUEL", b.X + padX, b.Y + 7, label, accent, true);
            DrawText(g, $"{Math.Max(0, live?.Fuel ?? 0):0.0} L", b.X + padX, b.Y + b.Height * .28f, Math.Clamp(b.Height * .38f, 18, 53), White, true);
        }
        else if (item.Id == "steer")
        {
            DrawText(g, "STEERING ANGLE", b.X + padX, b.Y + 6, label, accent, true);
            // The value is converted from radians to degrees with an explicit sign: 0.5 shows as
            // +29°.
            DrawText(g, $"{(live?.Steering ?? 0) * 180 / Math.PI:+0;-0;0}°", b.X + padX, b.Y + b.Height * .35f, Math.Clamp(b.Height * .30f, 15, 38), White, true);
        }
        else if (item.Id is "throttle" or "brake")
        {
            var isThrottle = item.Id == "throttle"; var c = isThrottle ? Color.FromArgb(55, 242, 130) : Color.FromArgb(255, 81, 89);
            // The standalone pedal widgets clamp their value to 0–1 before drawing both the text
            // and the bar.
            var v = Math.Clamp(isThrottle ? live?.Throttle ?? 0 : live?.Brake ?? 0, 0, 1);
            DrawText(g, isThrottle ? "THROTTLE" : "BRAKE", b.X + padX, b.Y + 6, label, c, true);
            DrawText(g, $"{v * 100:0}%", b.X + padX, b.Y + b.Height * .33f, Math.Clamp(b.Height * .28f, 16, 44), White, true);
            DrawMeter(g, b.X + padX, b.Bottom - Math.Max(12, b.Height * .2f), b.Width - padX * 2, Math.Max(5, b.Height * .09f), v, c);
        }
    }

    private void DrawCircularGauge(Graphics g, RectangleF b, AcFrame? f)
    {
        // side is the largest square fitting 88% of the width and 90% of the height; the arc is
        // inset 11% within it.
        var side = Math.Min(b.Width * .88f, b.Height * .90f); var x = b.X + (b.Width - side) * .5f; var y = b.Y + (b.Height - side) * .49f;
        var arc = new RectangleF(x + side * .11f, y + side * .11f, side * .78f, side * .78f);
        // 360 km/h is full scale, so 180 km/h gives a ratio of .5 and a 130° lit sweep.
        var speed = Math.Max(0, f?.SpeedKmh ?? 0); float ratio = Math.Clamp(speed / 360f, 0, 1);
        // GDI+ measures angles clockwise from the +x axis, so a 260° sweep starting at 140° leaves
        // the gap at the bottom.
        using (var track = new Pen(Color.FromArgb(70, 92, 112), Math.Max(2, side * .037f))) g.DrawArc(track, arc, 140, 260);
        using (var glow = new Pen(Color.FromArgb(52, Accent), Math.Max(8, side * .09f))) g.DrawArc(glow, arc, 140, 260 * ratio);
        using (var active = new Pen(Accent, Math.Max(3, side * .023f))) g.DrawArc(active, arc, 140, 260 * ratio);
        // 21 ticks spaced 13° apart span the 260° arc. Every fifth tick is longer and thicker, and
        // a tick lights when i/20 ≤ ratio.
        for (int i = 0; i <= 20; i++)
        {
            float angle = (140 + i * 13) * MathF.PI / 180f, cx = arc.X + arc.Width * .5f, cy = arc.Y + arc.Height * .5f;
            float inner = side * (i % 5 == 0 ? .330f : .345f), outer = side * .363f; bool on = i / 20f <= ratio;
            using var tick = new Pen(on ? Accent : Dim, i % 5 == 0 ? 2.3f : 1);
            g.DrawLine(tick, cx + inner * MathF.Cos(angle), cy + inner * MathF.Sin(angle), cx + outer * MathF.Cos(angle), cy + outer * MathF.Sin(angle));
        }
        DrawCentered(g, $"{speed:0}", b.X + b.Width * .5f, b.Y + b.Height * .395f, Math.Clamp(side * .235f, 27, 92), White, true);
        DrawCentered(g, "KM/H", b.X + b.Width * .5f, b.Y + b.Height * .645f, Math.Clamp(side * .070f, 10, 18), Accent, true);
        DrawText(g, "KC / SPEED", b.X + 10, b.Y + 7, Math.Clamp(b.Height * .058f, 11, 16), Dim, true);
    }

    private void DrawVehicle(Graphics g, RectangleF b, AcFrame? f)
    {
        // Body width and height each take the smaller of two limits, so the silhouette keeps its
        // proportions in wide or tall boxes.
        float cx = b.X + b.Width * .5f, cy = b.Y + b.Height * .56f, bodyW = Math.Min(b.Width * .75f, b.Height * 1.45f), bodyH = Math.Min(b.Height * .67f, b.Width * .53f);
        var body = new RectangleF(cx - bodyW * .5f, cy - bodyH * .40f, bodyW, bodyH * .75f);
        using (var brush = new LinearGradientBrush(body, Color.FromArgb(64, 80, 94), Color.FromArgb(6, 11, 16), LinearGradientMode.Vertical))
            HudGdi.FillRoundedRectangleSafe(g, brush, body, Math.Min(35, bodyH * .3f));
        var cabin = new RectangleF(cx - bodyW * .22f, body.Top + bodyH * .08f, bodyW * .44f, bodyH * .21f);
        using (var fill = new SolidBrush(Color.FromArgb(9, 17, 23))) HudGdi.FillRoundedRectangleSafe(g, fill, cabin, 8);
        float wingY = body.Top + bodyH * .44f;
        using var spoiler = new Pen(Color.FromArgb(255, 86, 111), Math.Max(3, bodyH * .038f)); g.DrawLine(spoiler, body.X + bodyW * .08f, wingY, body.X + bodyW * .36f, wingY + bodyH * .032f); g.DrawLine(spoiler, body.Right - bodyW * .08f, wingY, body.Right - bodyW * .36f, wingY + bodyH * .032f);
        DrawText(g, "VEHICLE / VIEW", b.X + 12, b.Y + 6, Math.Clamp(b.Height * .09f, 11, 17), Accent, true);
        DrawCentered(g, Short(f?.Car ?? "ASSETTO CORSA", 24), cx, b.Bottom - Math.Clamp(bodyH * .18f, 16, 25), Math.Clamp(b.Height * .085f, 10, 19), White, true);
    }

    /// <summary>
    /// Here live is the freshness flag and f is the frame, which is the reverse of DrawWidget's
    /// naming.
    /// </summary>
    private void DrawQuick(Graphics g, RectangleF b, bool live, AcFrame? f)
    {
        DrawText(g, "RALDABEX  /  PILOT STATUS", b.X + 12, b.Y + 8, Math.Clamp(b.Height * .13f, 11, 17), Accent, true);
        DrawText(g, live ? "● LIVE TELEMETRY" : "○ STANDBY", b.X + 12, b.Y + b.Height * .40f, Math.Clamp(b.Height * .18f, 14, 28), White, true);
        DrawText(g, "AC SHARED MEMORY  ·  " + (live ? $"{f?.Rpm ?? 0:N0} RPM" : "EN ATTENTE"), b.X + 12, b.Y + b.Height * .72f, Math.Clamp(b.Height * .11f, 10, 17), Dim);
    }

    /// <summary>
    /// The string is measured so it can be centred horizontally; y is its top edge.
    /// </summary>
    private static void DrawCentered(Graphics g, string content, float centerX, float y, float fontSize, Color color, bool bold)
    {
        using var font = new Font("Segoe UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        var size = g.MeasureString(content, font);
        g.DrawString(content, font, brush, centerX - size.Width * .5f, y);
    }

    /// <summary>
    /// The track is always drawn; a zero fill returns early so no zero-width rounded rectangle is
    /// filled.
    /// </summary>
    private static void DrawMeter(Graphics g, float x, float y, float w, float h, float percent, Color c)
    {
        var background = new RectangleF(x, y, w, h);
        using var track = new SolidBrush(Color.FromArgb(32, 39, 47)); HudGdi.FillRoundedRectangleSafe(g, track, background, Math.Min(5, h * .3f));
        float fill = Math.Max(0, w * Math.Clamp(percent, 0, 1)); if (fill <= 0) return;
        var bar = new RectangleF(x, y, fill, h);
        using var brush = new LinearGradientBrush(bar, Color.FromArgb(235, c), c, LinearGradientMode.Vertical); HudGdi.FillRoundedRectangleSafe(g, brush, bar, Math.Min(5, h * .3f));
    }

    /// <summary>
    /// Keeps max-1 characters plus an ellipsis: Short("CIRCUIT", 5) gives "CIRC…". Assumes max is
    /// at least 1.
    /// </summary>
    private static string Short(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
    /// <summary>
    /// Sizes are in pixels, so text scales with the widget dimensions computed by callers.
    /// </summary>
    private static void DrawText(Graphics g, string s, float x, float y, float size, Color color, bool bold = false)
    { using var font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); using var brush = new SolidBrush(color); g.DrawString(s, font, brush, x, y); }
    /// <summary>
    /// The persisted JSON shape. Initializers supply defaults for properties missing from the file,
    /// and LayoutVersion defaults to 0, which LoadLayout treats as a legacy layout.
    /// </summary>
    internal sealed class HudState { public List<HudItem>? Items { get; set; } public int Led { get; set; } = 2; public int Opacity { get; set; } = 85; public string Screen { get; set; } = ""; public int Palette { get; set; } public bool Floating { get; set; } = true; public int LayoutVersion { get; set; } }
    /// <summary>
    /// X, Y, W and H are fractions of the window. The parameterless constructor serves JSON
    /// deserialization, and Visible defaults to true for saved items that omit it.
    /// </summary>
    internal sealed class HudItem { public HudItem() { } public HudItem(string id, float x, float y, float w, float h) { Id = id; X = x; Y = y; W = w; H = h; } public string Id { get; set; } = ""; public float X { get; set; } public float Y { get; set; } public float W { get; set; } public float H { get; set; } public bool Visible { get; set; } = true; }
}
