/*
 * Provides a three-pane WinForms view of locally recorded Assetto Corsa data: a list of saved
 * sessions, a chart for one session, and a live readout. ShowView sets the shared mode field,
 * shows the matching pane and refreshes it straight away. Two timers run while the control is
 * visible, and each one checks the mode so that only one of them does work. RefreshData reads
 * summary JSON files from the sessions-local folder and fills either the table or the chart, and
 * it calls ReadSamples for the selected session's sample lines. UpdateLive polls a single live
 * JSON file in the data directory and tolerates it being missing, stale or half-written.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Raldabex.Desktop;

/// <summary>
/// Hosts all three panes in one control; exactly one pane is visible at a time, and the mode field
/// records which.
/// </summary>
internal sealed class LocalWorkspace : UserControl
{
    /// <summary>
    /// Folder holding one summary .json per session plus an id.samples.jsonl file of samples; it is
    /// created on demand before it is read or opened.
    /// </summary>
    private readonly string sessionsDir = Path.Combine(Program.DataDirectory, "sessions-local");
    private readonly DataGridView table = new();
    private readonly TelemetryPlot chart = new();
    private readonly Label status = new();
    private readonly Label metrics = new();
    private readonly ComboBox measurement = new();
    private readonly ComboBox graphStyle = new();
    private readonly ComboBox graphSize = new();
    private readonly Panel graphHost = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(11, 11, 13),
        AutoScroll = true
    };
    private readonly Panel sessionsPane = new() { Dock = DockStyle.Fill };
    private readonly Panel livePane = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Label activeRun = new();
    private readonly Label activeSpeed = new();
    private readonly Label activeGear = new();
    private readonly Label activeRpm = new();
    private readonly Label activeInputs = new();
    /// <summary>
    /// Fast 500 ms poll that only does work in live mode, so the live readout tracks the game
    /// closely.
    /// </summary>
    private readonly System.Windows.Forms.Timer liveRefresh = new() { Interval = 500 };
    private readonly Panel telemetryPane = new() { Dock = DockStyle.Fill, Visible = false };
    /// <summary>
    /// Slow 3500 ms poll for the sessions and telemetry modes, where rereading the folder more
    /// often would cost file I/O for little gain.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 3500 };
    /// <summary>
    /// Callback handed in by the owner and run by the "Chronos officiels KC" button; this control
    /// does nothing else with it.
    /// </summary>
    private readonly Action official;
    /// <summary>
    /// Session id to summary, rebuilt on every RefreshData from the filtered list; it is used to
    /// check that selectedId still exists.
    /// </summary>
    private readonly Dictionary<string, LocalSummary> sessionMap = new();
    /// <summary>
    /// Id of the session shown in telemetry mode, taken from a double-clicked row's Tag; empty
    /// means none is chosen yet.
    /// </summary>
    private string selectedId = "";
    /// <summary>
    /// Holds "sessions", "telemetry" or "live"; ShowView maps any other name to "sessions".
    /// </summary>
    private string mode = "sessions";
    /// <summary>
    /// Single-entry sample cache keyed by id, file length and last write time; the starting length
    /// of -1 can never match a real file, so the first read always loads.
    /// </summary>
    private string cachedSampleId = "";
    private long cachedSampleBytes = -1;
    private DateTime cachedSampleModified = DateTime.MinValue;
    private List<LocalTelemetrySample> cachedSamples = new();
    /// <summary>
    /// Summary cache keyed by full file path; an entry is reused only while the file's last write
    /// time is unchanged.
    /// </summary>
    private readonly Dictionary<string, (DateTime Modified, LocalSummary Summary)> cachedSummaries = new();

    /// <summary>
    /// The sessions pane starts visible and the other two start hidden, which matches the initial
    /// mode of "sessions".
    /// </summary>
    internal LocalWorkspace(Action showOfficial)
    {
        official = showOfficial;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(11, 11, 13);
        ForeColor = Color.White;
        BuildSessions();
        BuildTelemetry();
        BuildLive();
        Controls.Add(sessionsPane);
        Controls.Add(telemetryPane);
        Controls.Add(livePane);
        // Both timers keep running while the control is visible, so these mode checks are what
        // stop them both refreshing on the same view.
        refresh.Tick += (_, _) => { if (Visible && mode != "live") RefreshData(); };
        liveRefresh.Tick += (_, _) => { if (Visible && mode == "live") UpdateLive(); };
        // Showing the control refreshes at once rather than waiting up to 3.5 s for the first
        // tick; hiding it stops both timers so no file polling happens offscreen.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                refresh.Start();
                liveRefresh.Start();
                if (mode == "live") UpdateLive(); else RefreshData();
            }
            else
            {
                refresh.Stop();
                liveRefresh.Stop();
            }
        };
    }

    /// <summary>
    /// Shared large title strip docked to the top of each pane.
    /// </summary>
    private static Label Heading(string title) => new()
    {
        Text = title,
        Dock = DockStyle.Top,
        Height = 80,
        Font = new Font("Segoe UI Semibold", 23, FontStyle.Bold),
        ForeColor = Color.FromArgb(246, 249, 253),
        BackColor = Color.FromArgb(13, 19, 29),
        Padding = new Padding(24, 20, 0, 0)
    };

    /// <summary>
    /// Shared flat toolbar button style, used for every navigation and action button.
    /// </summary>
    private static Button ActionButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Height = 36,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold),
        BackColor = Color.FromArgb(29, 40, 54),
        ForeColor = Color.FromArgb(255, 150, 43),
        Margin = new Padding(7, 4, 7, 4),
        Padding = new Padding(8, 2, 8, 2)
    };

    /// <summary>
    /// Builds the saved-sessions pane. Controls are added with the Fill table first and the title
    /// last, so WinForms docks the title at the very top, then the toolbar and subtitle, the status
    /// at the bottom, and the table takes the remaining space.
    /// </summary>
    private void BuildSessions()
    {
        var title = Heading("Mes sessions enregistrées");
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(13, 19, 29), Padding = new Padding(14, 6, 0, 0) };
        var refreshButton = ActionButton("Actualiser les sessions");
        refreshButton.Click += (_, _) => RefreshData();
        var activeButton = ActionButton("●  SÉANCE AC EN DIRECT");
        activeButton.Click += (_, _) => ShowView("live");
        var folderButton = ActionButton("Ouvrir le dossier de sauvegarde");
        // Creating the folder first lets the shell open it even before any session has been saved.
        folderButton.Click += (_, _) =>
        {
            Directory.CreateDirectory(sessionsDir);
            Process.Start(new ProcessStartInfo(sessionsDir) { UseShellExecute = true });
        };
        var officialButton = ActionButton("Chronos officiels KC");
        officialButton.Click += (_, _) => official();
        toolbar.Controls.Add(activeButton);
        toolbar.Controls.Add(refreshButton);
        toolbar.Controls.Add(folderButton);
        toolbar.Controls.Add(officialButton);
        var subtitle = new Label
        {
            Dock = DockStyle.Top,
            Height = 42,
            ForeColor = Color.FromArgb(200, 200, 205),
            Text = "SESSIONS ASSETTO CORSA  •  DONNÉES ENREGISTRÉES  •  CHRONOS OFFICIELS KC : CLASSEMENTS SERVEUR",
            BackColor = Color.FromArgb(13, 19, 29),
            Padding = new Padding(25, 12, 0, 0)
        };
        status.Dock = DockStyle.Bottom;
        status.Height = 53;
        status.ForeColor = Color.DarkOrange;
        status.Padding = new Padding(17, 12, 0, 0);
        table.Dock = DockStyle.Fill;
        table.BackgroundColor = Color.FromArgb(9, 14, 22);
        table.Font = new Font("Segoe UI", 10);
        table.RowTemplate.Height = 42;
        table.GridColor = Color.FromArgb(43, 57, 72);
        table.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        table.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        table.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        table.RowTemplate.DefaultCellStyle.Padding = new Padding(11, 3, 6, 3);
        table.BorderStyle = BorderStyle.None;
        table.RowHeadersVisible = false;
        table.ReadOnly = true;
        table.MultiSelect = false;
        table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        table.AllowUserToAddRows = false;
        table.AllowUserToDeleteRows = false;
        table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        table.EnableHeadersVisualStyles = false;
        table.DefaultCellStyle.BackColor = Color.FromArgb(18, 25, 35);
        table.DefaultCellStyle.ForeColor = Color.White;
        table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(99, 51, 17);
        table.DefaultCellStyle.SelectionForeColor = Color.White;
        table.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(28, 39, 54);
        table.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        table.ColumnHeadersHeight = 50;
        table.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold);
        table.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(24, 33, 46);
        table.DefaultCellStyle.SelectionForeColor = Color.White;
        // The column order must match the order of values passed to table.Rows.Add in RefreshData.
        table.Columns.Add("date", "Date");
        table.Columns.Add("track", "Circuit");
        table.Columns.Add("car", "Voiture");
        table.Columns.Add("time", "Durée");
        table.Columns.Add("distance", "Distance");
        table.Columns.Add("speed", "Vitesse max");
        table.Columns.Add("rpm", "Régime max");
        // Header clicks report RowIndex -1 and are ignored. The row Tag holds the session id
        // written by RefreshData, and switching to telemetry then reloads the data for that id.
        table.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                selectedId = table.Rows[e.RowIndex].Tag as string ?? "";
                ShowView("telemetry");
            }
        };
        sessionsPane.Controls.Add(table);
        sessionsPane.Controls.Add(status);
        sessionsPane.Controls.Add(subtitle);
        sessionsPane.Controls.Add(toolbar);
        sessionsPane.Controls.Add(title);
    }

    /// <summary>
    /// Builds the telemetry pane using the same docking order: the chart host fills the space, the
    /// metrics strip sits at the bottom, and the notes and toolbar are at the top.
    /// </summary>
    private void BuildTelemetry()
    {
        var title = Heading("Télémétrie enregistrée · solo et serveur");
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, BackColor = Color.FromArgb(13, 19, 29), Padding = new Padding(14, 6, 0, 0) };
        var backButton = ActionButton("← Mes sessions enregistrées");
        backButton.Click += (_, _) => ShowView("sessions");
        var activeButton = ActionButton("● AC EN DIRECT");
        activeButton.Click += (_, _) => ShowView("live");
        measurement.DropDownStyle = ComboBoxStyle.DropDownList;
        measurement.Width = 160;
        measurement.Margin = new Padding(10, 10, 10, 0);
        measurement.Items.AddRange(new object[] { "Vitesse km/h", "Régime RPM", "Accélérateur %", "Frein %", "Rapport", "Carburant L" });
        measurement.SelectedIndex = 0;
        // The selected index, not the item text, is forwarded to the chart, so reordering these
        // items changes which value is plotted.
        measurement.SelectedIndexChanged += (_, _) => chart.Metric = measurement.SelectedIndex;
        toolbar.Controls.Add(backButton);
        toolbar.Controls.Add(activeButton);
        toolbar.Controls.Add(measurement);
        graphStyle.DropDownStyle = ComboBoxStyle.DropDownList;
        graphStyle.Width = 150;
        graphStyle.Margin = new Padding(10, 10, 10, 0);
        graphStyle.Items.AddRange(new object[] { "Courbe", "Diodes / points", "Histogramme", "Courbe + points" });
        graphStyle.SelectedIndex = 0;
        // As with the measurement list, the chart receives the index, so the item order defines
        // each style's number.
        graphStyle.SelectedIndexChanged += (_, _) => chart.RenderStyle = graphStyle.SelectedIndex;
        graphSize.DropDownStyle = ComboBoxStyle.DropDownList;
        graphSize.Width = 165;
        graphSize.Margin = new Padding(10, 10, 10, 0);
        // The pixel heights in these labels are the values that SetGraphSize applies.
        graphSize.Items.AddRange(new object[] { "Compact · 220 px", "Moyen · 340 px", "Détaillé · 480 px" });
        graphSize.SelectedIndex = 0;
        graphSize.SelectedIndexChanged += (_, _) => SetGraphSize();
        toolbar.Controls.Add(graphStyle);
        toolbar.Controls.Add(graphSize);
        var comparisonNote = new Label
        {
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new Padding(17, 4, 0, 0),
            ForeColor = Color.FromArgb(200, 200, 205),
            Text = "Données locales privées, indépendantes de Discord, du Worker et de sTracker."
        };
        metrics.Dock = DockStyle.Bottom;
        metrics.Height = 85;
        metrics.Padding = new Padding(17, 10, 0, 0);
        metrics.ForeColor = Color.FromArgb(246, 249, 253);
        metrics.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        metrics.BackColor = Color.FromArgb(18, 25, 35);
        // The chart starts at the compact 220 px height, which matches index 0 of graphSize.
        chart.Dock = DockStyle.Top;
        chart.Height = 220;
        graphHost.Controls.Add(chart);
        telemetryPane.Controls.Add(graphHost);
        telemetryPane.Controls.Add(metrics);
        telemetryPane.Controls.Add(comparisonNote);
        telemetryPane.Controls.Add(toolbar);
        telemetryPane.Controls.Add(title);
    }

    private void SetGraphSize()
    {
        // Index 1 gives 340 and index 2 gives 480; index 0 or anything else falls back to 220.
        // Invalidate redraws the chart at its new height.
        chart.Height = graphSize.SelectedIndex switch { 1 => 340, 2 => 480, _ => 220 };
        chart.Invalidate();
    }

    /// <summary>
    /// Builds a centred, filled label with a fixed panel background, for use in table layouts.
    /// </summary>
    private static Label DataLabel(string caption, int fontSize, Color fg) => new()
    {
        Text = caption,
        AutoSize = false,
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI Semibold", fontSize, FontStyle.Bold),
        ForeColor = fg,
        BackColor = Color.FromArgb(17, 25, 36),
        TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(8),
        Padding = new Padding(6)
    };

    /// <summary>
    /// Builds the live pane. The grid places speed, gear and RPM across the top row (60 %) and the
    /// inputs label across all three columns of the bottom row (40 %).
    /// </summary>
    private void BuildLive()
    {
        var title = Heading("Assetto Corsa — Télémétrie en direct");
        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 55,
            BackColor = Color.FromArgb(13, 19, 29),
            Padding = new Padding(16, 4, 0, 0)
        };
        var history = ActionButton("Historique local");
        history.Click += (_, _) => ShowView("sessions");
        var graph = ActionButton("Graphiques enregistrés");
        graph.Click += (_, _) => ShowView("telemetry");
        nav.Controls.Add(history);
        nav.Controls.Add(graph);
        activeRun.Dock = DockStyle.Top;
        activeRun.Height = 84;
        activeRun.Padding = new Padding(25, 15, 10, 0);
        activeRun.BackColor = Color.FromArgb(14, 19, 28);
        activeRun.ForeColor = Color.White;
        activeRun.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        activeRun.Text = "● Recherche d'une session locale Assetto Corsa...";
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 390,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = Color.FromArgb(9, 14, 22),
            Padding = new Padding(17)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        activeSpeed.Font = new Font("Segoe UI Semibold", 48, FontStyle.Bold);
        activeGear.Font = new Font("Segoe UI Semibold", 58, FontStyle.Bold);
        activeRpm.Font = new Font("Segoe UI Semibold", 29, FontStyle.Bold);
        // Common styling is applied to the four value labels first, and individual fonts and the
        // orange gear colour override it afterwards.
        foreach (var label in new[] { activeSpeed, activeGear, activeRpm, activeInputs })
        {
            label.BackColor = Color.FromArgb(18, 27, 40);
            label.ForeColor = Color.White;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Margin = new Padding(9);
        }
        activeGear.ForeColor = Color.FromArgb(255, 141, 0);
        // These placeholders match the texts UpdateLive writes when no recent data exists.
        activeSpeed.Text = "— km/h";
        activeGear.Text = "N";
        activeRpm.Text = "— RPM";
        activeInputs.Font = new Font("Segoe UI Semibold", 17, FontStyle.Bold);
        activeInputs.Text = "Gaz / Frein  —";
        grid.Controls.Add(activeSpeed, 0, 0);
        grid.Controls.Add(activeGear, 1, 0);
        grid.Controls.Add(activeRpm, 2, 0);
        grid.Controls.Add(activeInputs, 0, 1);
        grid.SetColumnSpan(activeInputs, 3);
        var note = new Label
        {
            Dock = DockStyle.Top,
            Height = 65,
            ForeColor = Color.FromArgb(186, 202, 218),
            Padding = new Padding(25, 14, 10, 0),
            Text = "Lecture directe du compagnon PC. Les séances solo restent privées ; seuls les résultats authentifiés par un serveur KC alimentent les classements."
        };
        livePane.Controls.Add(note);
        livePane.Controls.Add(grid);
        livePane.Controls.Add(activeRun);
        livePane.Controls.Add(nav);
        livePane.Controls.Add(title);
    }

    /// <summary>
    /// Reads the live snapshot into the labels. I/O, JSON and access errors are swallowed, which
    /// leaves the previous display in place until the next 500 ms tick tries again.
    /// </summary>
    private void UpdateLive()
    {
        try
        {
            var path = Path.Combine(Program.DataDirectory, "live-telemetry.json");
            // A missing file, or one not written in the last 7 s, resets every label to the
            // waiting state; a file last written 10 s ago counts as stale.
            if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromSeconds(7))
            {
                activeRun.Text = "● EN ATTENTE · Lance Assetto Corsa avec Content Manager et le compagnon RALDABEX";
                activeSpeed.Text = "— km/h";
                activeGear.Text = "N";
                activeRpm.Text = "— RPM";
                activeInputs.Text = "Aucune mesure récente";
                return;
            }

            // Sizes outside 10 to 8192 bytes return early without resetting, so the last good
            // frame stays on screen.
            var size = new FileInfo(path).Length;
            if (size < 10 || size > 8192)
                return;

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // These helpers turn missing or wrongly typed properties into 0 or "", so a partial
            // payload still displays. Speed also rejects NaN and infinity, and it is reused for
            // throttle, brake and fuel.
            static float Speed(JsonElement root, string key)
            {
                return root.TryGetProperty(key, out var value) && value.TryGetSingle(out var number) && float.IsFinite(number)
                    ? number
                    : 0;
            }

            static int Int(JsonElement root, string key)
                => root.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;

            static string Str(JsonElement root, string key)
                => root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";

            // The file's write time is not enough on its own: the payload's own timestamp must
            // also parse and fall within 7 s, or the frame is skipped.
            if (!root.TryGetProperty("timestamp", out var stamp)
                || !DateTimeOffset.TryParse(stamp.GetString(), out var captured)
                || DateTimeOffset.UtcNow - captured > TimeSpan.FromSeconds(7))
                return;

            var speedValue = Speed(root, "speedKmh");
            var rpmValue = Int(root, "rpm");
            var gearValue = Int(root, "gear");
            // Any out-of-range value drops the whole frame, so mixed fields from one bad read are
            // never shown.
            if (speedValue < -20 || speedValue > 1500 || rpmValue < 0 || rpmValue > 30000)
                return;
            var car = Str(root, "car");
            // The values "0" or an empty string mean the car is not known yet, so a placeholder is
            // shown instead.
            if (car is "0" or "")
                car = "Véhicule en cours d'identification";
            activeRun.Text = "● SESSION AC EN DIRECT    " + Str(root, "track") + "  ·  " + car;
            activeSpeed.Text = $"{speedValue:F0} km/h";
            // Gear 0 shows "N", any negative value shows "R", and a positive value prints as is,
            // so 3 shows "3" and -1 shows "R".
            activeGear.Text = gearValue == 0 ? "N" : gearValue < 0 ? "R" : gearValue.ToString();
            activeRpm.Text = $"{rpmValue:N0} RPM";
            // Throttle and brake are scaled from fractions, so 0.42 prints as "42%"; fuel keeps
            // one decimal.
            activeInputs.Text = $"ACCÉLÉRATEUR {Speed(root, "throttle") * 100:F0}%        FREIN {Speed(root, "brake") * 100:F0}%        CARBURANT {Speed(root, "fuel"):F1} L";
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Shows the pane for the normalized mode and refreshes it right away, so a switch never shows
    /// stale content until the next tick.
    /// </summary>
    internal void ShowView(string name)
    {
        mode = name == "telemetry" ? "telemetry" : name == "live" ? "live" : "sessions";
        sessionsPane.Visible = mode == "sessions";
        telemetryPane.Visible = mode == "telemetry";
        livePane.Visible = mode == "live";
        if (mode == "live")
            UpdateLive();
        else
            RefreshData();
    }

    /// <summary>
    /// Scans up to 5000 summary files, newest by write time first, and skips files over 64 KB. It
    /// keeps the sessions that show any activity, sorts them by start time and rebuilds sessionMap,
    /// then fills the table or the chart depending on the mode.
    /// </summary>
    internal void RefreshData()
    {
        try
        {
            Directory.CreateDirectory(sessionsDir);
            var errorPath = Path.Combine(sessionsDir, "last-error.txt");
            var storageError = File.Exists(errorPath) ? File.ReadAllText(errorPath) : "";
            var sessions = new List<LocalSummary>();
            foreach (var file in Directory.EnumerateFiles(sessionsDir, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(5000))
            {
                // An I/O, JSON or access error on one file skips only that file; the rest of the
                // scan continues.
                try
                {
                    var info = new FileInfo(file);
                    if (info.Length > 64 * 1024)
                        continue;
                    LocalSummary? item;
                    // A cache hit needs an exact write-time match; any rewrite of the file forces
                    // it to be deserialized again.
                    if (cachedSummaries.TryGetValue(file, out var cached) && cached.Modified == info.LastWriteTimeUtc)
                    {
                        item = cached.Summary;
                    }
                    else
                    {
                        item = JsonSerializer.Deserialize<LocalSummary>(File.ReadAllText(file));
                        if (item != null)
                            cachedSummaries[file] = (info.LastWriteTimeUtc, item);
                    }

                    // A summary is listed only if some field shows activity. For example, zero
                    // samples, zero laps, BestLapMs 0 and null LapTimes hide it, because a null
                    // Count compared with 0 is false.
                    if (item != null
                        && (item.SampleCount > 0 || item.CompletedLaps > 0 || item.ObservedLaps > 0 || item.BestLapMs > 0 || item.LapTimes?.Count > 0))
                    {
                        sessions.Add(item);
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            // The final order follows the session start time, not the file write time used to
            // limit the scan.
            sessions = sessions.OrderByDescending(s => s.StartedAt).ToList();
            sessionMap.Clear();
            foreach (var item in sessions)
                sessionMap[item.Id] = item;

            if (mode == "sessions")
            {
                // The selected id is saved before the rows are cleared and reselected afterwards,
                // so the 3.5 s timer does not drop the user's choice. If that session has
                // vanished, nothing stays selected.
                var keepSelection = table.SelectedRows.Count > 0 ? table.SelectedRows[0].Tag as string : null;
                table.Rows.Clear();
                foreach (var item in sessions)
                {
                    // Negative durations are clamped to zero before formatting.
                    var duration = TimeSpan.FromSeconds(Math.Max(0, item.DurationSeconds));
                    var index = table.Rows.Add(
                        item.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                        item.Track,
                        item.Car,
                        duration.ToString(@"hh\:mm\:ss"),
                        $"{item.DistanceKm:0.00} km",
                        $"{item.PeakSpeedKmh:0} km/h",
                        $"{item.PeakRpm:N0}");
                    table.Rows[index].Tag = item.Id;
                }
                table.ClearSelection();
                foreach (DataGridViewRow row in table.Rows)
                {
                    if ((row.Tag as string) == keepSelection)
                    {
                        row.Selected = true;
                        break;
                    }
                }
                // The priority is a storage error first, then the empty-folder hint, then the
                // session count.
                status.Text = storageError.Length > 0
                    ? "ERREUR SAUVEGARDE : " + storageError
                    : sessions.Count == 0
                        ? "Aucune session locale enregistrée pour le moment. Lance une session sur piste avec le compagnon actif."
                        : $"{sessions.Count} session(s) enregistrée(s) · Double-clique sur une session pour voir son graphique.";
            }
            else
            {
                // In telemetry mode a missing or vanished selection falls back to the newest
                // session, which is the first in the sorted list.
                if (selectedId.Length == 0 || !sessionMap.ContainsKey(selectedId))
                    selectedId = sessions.FirstOrDefault()?.Id ?? "";
                if (selectedId.Length == 0)
                {
                    // With no sessions at all, the chart is cleared and a hint replaces the
                    // metrics.
                    chart.SetPoints(new List<LocalTelemetrySample>());
                    metrics.Text = "Aucune session sauvegardée. Roule avec Assetto Corsa et le compagnon actif.";
                    return;
                }
                var session = sessionMap[selectedId];
                // Repeated ticks on an unchanged samples file return the cached list from
                // ReadSamples without reparsing.
                chart.SetPoints(ReadSamples(selectedId));
                metrics.Text = $"{session.Track}  ·  {session.Car}   |   {session.StartedAt.ToLocalTime():dd/MM/yyyy HH:mm}\n"
                    + $"{session.SampleCount:N0} mesures · {TimeSpan.FromSeconds(session.DurationSeconds):hh\\:mm\\:ss} · "
                    + $"Vitesse max {session.PeakSpeedKmh:F0} km/h · RPM max {session.PeakRpm:N0}"
                    + (storageError.Length > 0 ? "\nERREUR : " + storageError : "");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Folder-level failures are reported in the sessions status label.
            status.Text = "Accès au stockage local impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Loads one session's samples as JSON lines and reduces them to at most 2000 points for
    /// plotting.
    /// </summary>
    private List<LocalTelemetrySample> ReadSamples(string id)
    {
        var result = new List<LocalTelemetrySample>();
        // Only a 32-hex-digit "N" form Guid is accepted, so the id contains no separators or dots
        // and the combined path stays inside sessionsDir.
        if (!Guid.TryParseExact(id, "N", out _))
            return result;
        var path = Path.Combine(sessionsDir, id + ".samples.jsonl");
        if (!File.Exists(path))
            return result;
        try
        {
            var info = new FileInfo(path);
            // The cache is valid only when the id, length and write time all match; it returns the
            // same list instance.
            if (cachedSampleId == id && cachedSampleBytes == info.Length && cachedSampleModified == info.LastWriteTimeUtc)
                return cachedSamples;

            // Lines are parsed one by one, so a malformed line is skipped without losing the
            // others. A sample is kept only if its speed is finite and its RPM is between 0 and
            // 30000, and reading stops after 120000 kept samples.
            foreach (var line in File.ReadLines(path))
            {
                try
                {
                    var sample = JsonSerializer.Deserialize<LocalTelemetrySample>(line);
                    if (sample != null
                        && float.IsFinite(sample.SpeedKmh)
                        && sample.Rpm is >= 0 and <= 30000)
                    {
                        result.Add(sample);
                        if (result.Count >= 120_000)
                            break;
                    }
                }
                catch (JsonException) { }
            }
            // Picks 2000 evenly spaced samples at index i*(n-1)/1999, computed in 64 bits, which
            // keeps the first and last. For n = 5000, i = 1 gives 2 and i = 1999 gives 4999.
            if (result.Count > 2000)
            {
                var source = result;
                result = Enumerable.Range(0, 2000)
                    .Select(i => source[(int)((long)i * (source.Count - 1) / 1999)])
                    .ToList();
            }
            // The cache is only updated after a complete read; an I/O failure returns whatever was
            // read so far and leaves the previous cache intact.
            cachedSampleId = id;
            cachedSampleBytes = info.Length;
            cachedSampleModified = info.LastWriteTimeUtc;
            cachedSamples = result;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return result;
    }
}
