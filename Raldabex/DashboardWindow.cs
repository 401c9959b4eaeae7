/*
 * A WinForms main window shows live telemetry frames on a docked canvas, with a toolbar of buttons
 * and drop-downs for layout, fullscreen, pinning, dashboard style, maximum RPM and target monitor.
 * Frames and offline notices passed to UpdateFrame and SetOffline go to the canvas and also to a
 * separate HUD overlay window when one is open. The overlay field is cleared whenever that window
 * closes, and UpdateHudButtons re-reads the overlay state to enable and label the HUD controls. A
 * local sessions view can replace the canvas inside the same content panel. Fullscreen saves the
 * bounds, border and topmost flag and restores them on exit, and the window enters fullscreen when
 * it is first shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Raldabex;

sealed class DashboardWindow : Form
{
    readonly LocalSessionRecorder recorder;
    /// <summary>
    /// Non-null only while the sessions view is embedded; the canvas stays hidden during that time.
    /// </summary>
    LocalHistoryWindow? historyEmbedded;
    /// <summary>
    /// Null when no HUD is open; it is reset by the overlay's FormClosed handler, by CloseHud and
    /// by ToggleHud.
    /// </summary>
    KcOverlayWindow? overlay;
    readonly DashboardCanvas canvas = new() { Dock = DockStyle.Fill };
    readonly Panel contentArea = new() { Dock = DockStyle.Fill };
    readonly FlowLayoutPanel toolbar = new()
    {
        Dock = DockStyle.Top,
        Height = 112,
        Padding = new Padding(12, 10, 8, 5),
        WrapContents = true,
        BackColor = Color.FromArgb(12, 17, 26)
    };
    readonly Button layout = MakeButton("MODE COMPACT"), fullscreen = MakeButton("PLEIN ECRAN  F11"),
        alwaysTop = MakeButton("TOUJOURS VISIBLE"), history = MakeButton("MES SESSIONS LOCALES"),
        hud = MakeButton("HUD TRANSPARENT IN-GAME"), editHud = MakeButton("DEPLACER / VERROUILLER"),
        ledHud = MakeButton("LEDs ++"), alphaHud = MakeButton("OPACITE"),
        paletteHud = MakeButton("COULEURS LED"), floatingHud = MakeButton("STYLE HUD");
    readonly ComboBox dashboardMode = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 150,
        Height = 32,
        BackColor = Color.FromArgb(28, 34, 44),
        ForeColor = Color.White
    };
    readonly ComboBox hudPreset = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 142,
        Height = 31,
        BackColor = Color.FromArgb(32, 32, 35),
        ForeColor = Color.White
    };
    readonly ComboBox monitors = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 164,
        Height = 31,
        BackColor = Color.FromArgb(32, 32, 35),
        ForeColor = Color.White
    };
    readonly ComboBox rpmMax = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 90,
        Height = 31,
        BackColor = Color.FromArgb(32, 32, 35),
        ForeColor = Color.White
    };
    bool compact, isFullscreen;
    /// <summary>
    /// Captured on entering fullscreen and restored on leaving it; these values mean nothing while
    /// isFullscreen is false.
    /// </summary>
    Rectangle normalBounds;
    FormBorderStyle previousBorder;
    bool previousTopMost;

    internal DashboardWindow(LocalSessionRecorder store)
    {
        recorder = store;
        Text = "KC | RALDABEX.APPS — Dashboard local Assetto Corsa"; Icon = SystemIcons.Application;
        BackColor = Color.FromArgb(8,8,10); ForeColor = Color.White; StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(650, 320);
        ClientSize = new Size(1160, 690); KeyPreview = true;
        toolbar.Controls.Add(layout); toolbar.Controls.Add(fullscreen); toolbar.Controls.Add(alwaysTop);
        toolbar.Controls.Add(history); toolbar.Controls.Add(hud); toolbar.Controls.Add(editHud);
        toolbar.Controls.Add(ledHud); toolbar.Controls.Add(alphaHud); toolbar.Controls.Add(paletteHud);
        toolbar.Controls.Add(floatingHud);
        dashboardMode.Items.AddRange(new object[] { "DASH GT3", "DASH ENDURANCE", "DASH MINIMAL" });
        dashboardMode.SelectedIndex = 0;
        // The item order fixes the index passed to the canvas: 0 is GT3, 1 is endurance and 2 is
        // minimal.
        dashboardMode.SelectedIndexChanged += (_, _) => { canvas.DashboardMode = dashboardMode.SelectedIndex; canvas.Invalidate(); };
        toolbar.Controls.Add(dashboardMode);
        hudPreset.Items.AddRange(new object[] { "HUD PREMIUM", "HUD GT3", "HUD MINIMAL", "HUD COURSE", "HUD ENDURANCE", "HUD CENTRAL" });
        hudPreset.SelectedIndex = 0;
        toolbar.Controls.Add(hudPreset);
        // Entries are listed in Screen.AllScreens order, so SelectedIndex can be used directly as
        // a screen index, for example "Ecran 2 (1920x1080)" at index 1.
        foreach (var s in Screen.AllScreens.Select((s, i) => $"Ecran {i + 1} ({s.Bounds.Width}x{s.Bounds.Height})")) monitors.Items.Add(s);
        if (monitors.Items.Count > 0) monitors.SelectedIndex = 0;
        toolbar.Controls.Add(monitors);
        foreach (var v in new[] { 7000, 8000, 9000, 10000, 11000, 12000, 14000, 18000, 20000 }) rpmMax.Items.Add(v);
        // The change handler is attached only after this line, so this initial selection does not
        // push a value to the canvas.
        rpmMax.SelectedItem = 10000;
        rpmMax.SelectedIndexChanged += (_, _) =>
        {
            // The items are boxed ints, so the pattern both checks and unboxes the selection.
            if (rpmMax.SelectedItem is int value)
            {
                canvas.MaxRpm = value;
                // This keeps an open HUD in step; a HUD opened later copies canvas.MaxRpm when it
                // is created.
                if (overlay is not null) overlay.MaxRpm = value;
            }
            canvas.Invalidate();
        };
        toolbar.Controls.Add(rpmMax);
        contentArea.Controls.Add(canvas);
        // The toolbar is added last, so WinForms docks it at the top first and the fill panel
        // takes the remaining area.
        Controls.Add(contentArea); Controls.Add(toolbar);
        layout.Click += (_, _) => ToggleCompact();
        fullscreen.Click += (_, _) => ToggleFullscreen();
        alwaysTop.Click += (_, _) => { TopMost = !TopMost; alwaysTop.ForeColor = TopMost ? Color.DarkOrange : Color.White; alwaysTop.Text = TopMost ? "EPINGLE ✓" : "TOUJOURS VISIBLE"; };
        history.Click += (_, _) => ToggleSessionsTab();
        hud.Click += (_, _) => ToggleHud();
        // If no HUD is open, the null-conditional skips the whole call, including reading
        // overlay.Editing.
        editHud.Click += (_, _) => overlay?.SetEditing(!overlay.Editing);
        ledHud.Click += (_, _) => { overlay?.CycleLed(); UpdateHudButtons(); };
        alphaHud.Click += (_, _) => { overlay?.CycleOpacity(); UpdateHudButtons(); };
        paletteHud.Click += (_, _) => { overlay?.CyclePalette(); UpdateHudButtons(); };
        floatingHud.Click += (_, _) => { overlay?.ToggleFloating(); UpdateHudButtons(); };
        // Indexes 1 to 5 map to preset names, and index 0 or any other value falls back to
        // "DASHBOARD". Nothing happens while the HUD is closed.
        hudPreset.SelectedIndexChanged += (_, _) => { if (overlay is not null) overlay.ApplyPreset(hudPreset.SelectedIndex switch { 1 => "GT3", 2 => "MINIMAL", 3 => "RACE", 4 => "ENDURANCE", 5 => "CENTER", _ => "DASHBOARD" }); };
        monitors.SelectedIndexChanged += (_, _) =>
        {
            // This guards against no selection (-1) and against a screen that was removed after
            // the list was built.
            if (monitors.SelectedIndex < 0 || monitors.SelectedIndex >= Screen.AllScreens.Length) return;
            var area = Screen.AllScreens[monitors.SelectedIndex].WorkingArea;
            // In fullscreen the window covers the whole screen. Otherwise it is centred in the
            // working area: a 1920x1040 area with a 1176-pixel-wide window gives a left edge of
            // (1920-1176)/2 = 372.
            if (isFullscreen) Bounds = Screen.AllScreens[monitors.SelectedIndex].Bounds;
            else Location = new System.Drawing.Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        };
        UpdateHudButtons();
        // Shown fires once, so the dashboard opens in fullscreen on its first display.
        Shown += (_, _) => { if (!isFullscreen) ToggleFullscreen(); };
        // KeyPreview lets the form see these keys before the focused control does. Escape only
        // acts while in fullscreen.
        KeyDown += (_, e) => {
            if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && isFullscreen) { ToggleFullscreen(); e.Handled = true; }
            else if (e.KeyCode == Keys.C) { ToggleCompact(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Only opens a HUD; calling ToggleHud while one is live would close it instead.
    /// </summary>
    internal void OpenHud()
    {
        if (overlay is null || overlay.IsDisposed) ToggleHud();
    }

    internal void CloseHud()
    {
        // The FormClosed handler also nulls the field and refreshes the buttons. The refresh here
        // is skipped while the main form is being disposed, because this method also runs from
        // OnFormClosed.
        var current = overlay;
        if (current is not null && !current.IsDisposed) current.Close();
        overlay = null;
        if (!IsDisposed && !Disposing) UpdateHudButtons();
    }

    internal void ToggleHudEditing()
    {
        // With no HUD open, the first request opens one rather than toggling edit mode.
        if (overlay is null || overlay.IsDisposed) OpenHud();
        else overlay.SetEditing(!overlay.Editing);
    }

    /// <summary>
    /// Every toolbar button gets the same flat style, plus a hover colour that is reset on mouse
    /// leave.
    /// </summary>
    static Button MakeButton(string label)
    {
        var b = new Button
        {
            Text = label,
            AutoSize = true,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            Font = new("Segoe UI Semibold", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(237, 244, 250),
            BackColor = Color.FromArgb(31, 38, 49),
            Margin = new Padding(4, 2, 4, 2),
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 82, 101);
        b.MouseEnter += (_, _) => b.BackColor = Color.FromArgb(54, 64, 81);
        b.MouseLeave += (_, _) => b.BackColor = Color.FromArgb(31, 38, 49);
        return b;
    }

    internal void UpdateFrame(AcFrame frame)
    {
        // Updates after disposal are dropped. The frame is kept on the canvas so that a HUD opened
        // later can show the latest one at once.
        if (IsDisposed) return;
        canvas.Frame = frame; canvas.Invalidate(); overlay?.UpdateFrame(frame);
    }
    internal void SetOffline(string why)
    {
        if (IsDisposed) return;
        canvas.OfflineReason = why; canvas.Invalidate(); overlay?.SetOffline(why);
    }

    void ToggleSessionsTab()
    {
        // A second press closes and disposes the embedded view and shows the canvas again.
        if (historyEmbedded is not null)
        {
            contentArea.Controls.Remove(historyEmbedded);
            historyEmbedded.Close();
            historyEmbedded.Dispose();
            historyEmbedded = null;
            canvas.Visible = true;
            canvas.BringToFront();
            history.Text = "MES SESSIONS LOCALES";
            return;
        }
        // TopLevel must be false before a Form can be hosted as a child control inside
        // contentArea.
        historyEmbedded = new LocalHistoryWindow(recorder)
        {
            TopLevel = false,
            FormBorderStyle = FormBorderStyle.None,
            Dock = DockStyle.Fill,
            ShowInTaskbar = false
        };
        contentArea.Controls.Add(historyEmbedded);
        canvas.Visible = false;
        // A non-top-level form stays invisible until Show is called.
        historyEmbedded.Show();
        historyEmbedded.BringToFront();
        history.Text = "RETOUR TELEMETRIE";
    }

    void ToggleHud()
    {
        if (overlay is not null && !overlay.IsDisposed)
        { overlay.Close(); overlay = null; UpdateHudButtons(); return; }
        // No selection (-1) maps to the first screen, and an out-of-range index maps to the last.
        var idx = Math.Clamp(monitors.SelectedIndex, 0, Screen.AllScreens.Length - 1);
        overlay = new KcOverlayWindow(idx) { MaxRpm = canvas.MaxRpm };
        overlay.FormClosed += (_, _) => { overlay = null; UpdateHudButtons(); };
        overlay.Show();
        // The HUD receives the current frame right away instead of waiting for the next update.
        if (canvas.Frame is not null) overlay.UpdateFrame(canvas.Frame);
        UpdateHudButtons();
    }

    void UpdateHudButtons()
    {
        // The early return avoids touching controls while the form is closing, since CloseHud
        // calls this method.
        if (IsDisposed || Disposing) return;
        var visible = overlay is not null && !overlay.IsDisposed;
        hud.Text = visible ? "FERMER HUD IN-GAME" : "HUD TRANSPARENT IN-GAME";
        editHud.Enabled = visible; ledHud.Enabled = visible; alphaHud.Enabled = visible;
        paletteHud.Enabled = visible; floatingHud.Enabled = visible; hudPreset.Enabled = visible;
        if (visible)
        {
            // Here visible means overlay is non-null, which is why the null-forgiving operator is
            // used.
            ledHud.Text = $"LED NIVEAU {overlay!.LedLevel}/3";
            alphaHud.Text = $"OPACITE {overlay.OpacityPercent}%";
            paletteHud.Text = overlay.PaletteName;
            floatingHud.Text = overlay.Floating ? "HUD FLOTTANT" : "HUD PANNEAUX";
        }
    }
    /// <summary>
    /// Closing the main window also closes the HUD, so the overlay does not outlive it.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { CloseHud(); base.OnFormClosed(e); }

    void ToggleCompact()
    {
        // Fullscreen is left first so the new ClientSize applies to windowed bounds, not to the
        // screen bounds.
        if (isFullscreen) ToggleFullscreen();
        compact = !compact; canvas.Compact = compact;
        layout.Text = compact ? "MODE LARGE" : "MODE COMPACT";
        history.Visible = !compact; monitors.Visible = !compact; rpmMax.Visible = !compact; dashboardMode.Visible = !compact;
        // Compact mode hides four toolbar controls and shrinks the window to 700x335, with a
        // minimum of 570x265.
        MinimumSize = new Size(compact ? 570 : 650, compact ? 265 : 320);
        ClientSize = compact ? new Size(700, 335) : new Size(1160, 690);
        canvas.Invalidate();
    }

    void ToggleFullscreen()
    {
        if (!isFullscreen)
        {
            // The state is saved before anything changes, so leaving fullscreen can restore the
            // exact window.
            normalBounds = Bounds;
            previousBorder = FormBorderStyle;
            previousTopMost = TopMost;
            isFullscreen = true;
            // The border is removed before setting Bounds so the client area fills the screen.
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            toolbar.Visible = false;
            // With no monitor selected (-1) the first screen is used, and an index past the current
            // screen count (a screen unplugged since start-up) takes the last one.
            var index = Math.Clamp(monitors.SelectedIndex, 0, Screen.AllScreens.Length - 1);
            Bounds = Screen.AllScreens[index].Bounds;
            fullscreen.Text = "QUITTER PLEIN ECRAN  ESC";
        }
        else
        {
            isFullscreen = false;
            // The border is restored before Bounds, so the saved outer size, which includes the
            // frame, comes back unchanged.
            FormBorderStyle = previousBorder;
            TopMost = previousTopMost;
            toolbar.Visible = true;
            Bounds = normalBounds;
            fullscreen.Text = "PLEIN ECRAN  F11";
        }
        canvas.Invalidate();
    }
}
