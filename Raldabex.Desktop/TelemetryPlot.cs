/*
 * A WinForms control that draws one telemetry channel from a sample list, as a line, dots, bars or
 * line plus dots, inside fixed margins. SetPoints, Metric and RenderStyle each store a value and
 * invalidate the control. OnPaint then rebuilds everything from that state: sample index maps to
 * x, the channel value maps to y, and axis labels are drawn on top.
 */
#nullable disable
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Raldabex.Desktop;

internal sealed class TelemetryPlot : Control
{
    /// <summary>
    /// Channel index: 0 speed, 1 RPM, 2 throttle, 3 brake, 4 gear, and any other value fuel. It is
    /// not clamped here.
    /// </summary>
    private int metric;
    private int renderStyle;
    private List<LocalTelemetrySample> points = [];

    public int RenderStyle
    {
        get => renderStyle;
        // Clamped to 0 line, 1 dots, 2 bars, 3 line plus dots; for example, 9 becomes 3.
        set { renderStyle = Math.Clamp(value, 0, 3); Invalidate(); }
    }

    public int Metric { get => metric; set { metric = value; Invalidate(); } }

    internal void SetPoints(List<LocalTelemetrySample> data)
    {
        // Compares by reference, so passing the same list object again does not repaint, even if
        // its contents changed.
        if (points == data) return;
        points = data;
        Invalidate();
    }

    public TelemetryPlot()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(9, 14, 22);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Fixed margins leave room for the title, y labels and footer; if the plot area is under
        // 30 px in either direction, nothing is drawn.
        int left = 65, right = Width - 25, top = 47, bottom = Height - 52;
        if (right - left < 30 || bottom - top < 30) return;
        using var grid = new Pen(Color.FromArgb(41, 61, 81));
        using var axis = new SolidBrush(Color.FromArgb(207, 207, 210));
        using var font = new Font("Segoe UI", 10F);
        string[] labels = ["km/h", "RPM", "%", "%", "rapport", "L"];
        // The label index is clamped, so metric 7 shows "L", matching the fuel fallback in Value.
        g.DrawString("TÉLÉMÉTRIE LOCALE   ·   " + labels[Math.Clamp(metric, 0, labels.Length - 1)], font, axis, left, 22f);
        for (int i = 0; i <= 4; i++) { float y = top + (bottom - top) * i / 4f; g.DrawLine(grid, left, y, right, y); }
        if (points.Count == 0) { g.DrawString("Aucune mesure enregistrée pour cette session. Les nouvelles sessions seront tracées automatiquement.", font, axis, left, top + 40f); return; }
        // Throttle and brake use a fixed 100 ceiling. Other channels use the peak plus 10%, and
        // never less than 1; for example, a 250 km/h peak gives 275.
        float max = metric is 2 or 3 ? 100f : Math.Max(1f, points.Max(Value) * 1.10f);
        // Gear gets at least 6, so a top gear of 5 (5.5 after headroom) still scales to 6.
        if (metric == 4) max = Math.Max(6f, max);
        Pen line = new(Color.FromArgb(255, 146, 28), 3.1f) { LineJoin = LineJoin.Round };
        try
        {
            PointF[] path = new PointF[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                // A single sample sits at the left edge, which avoids dividing by zero.
                float x = left + (right - left) * (points.Count == 1 ? 0f : i / (float)(points.Count - 1));
                // Clamping keeps negative or over-ceiling values inside the plot.
                float y = bottom - (bottom - top) * Math.Clamp(Value(points[i]) / max, 0f, 1f);
                path[i] = new PointF(x, y);
            }
            if (path.Length > 1 && renderStyle is 0 or 3) g.DrawLines(line, path);
            if (renderStyle is 1 or 3)
            {
                // Thins dots to about 260; for example, 1000 points gives a stride of 3 and 334
                // dots.
                int every = Math.Max(1, path.Length / 260);
                using var fill = new SolidBrush(Color.FromArgb(255, 180, 64));
                for (int i = 0; i < path.Length; i += every) g.FillEllipse(fill, path[i].X - 2.5f, path[i].Y - 2.5f, 5f, 5f);
            }
            if (renderStyle == 2)
            {
                // Bar width is the plot width over the sample count, limited to 1–4 px.
                using var bar = new Pen(Color.FromArgb(255, 146, 28), Math.Clamp((right - left) / (float)Math.Max(1, path.Length), 1f, 4f));
                // Stride is the count over the larger of 40 and the pixel width; for example, 2000
                // samples across 500 px draws every 4th bar.
                int every = Math.Max(1, path.Length / Math.Max(40, right - left));
                for (int i = 0; i < path.Length; i += every) g.DrawLine(bar, path[i].X, bottom, path[i].X, path[i].Y);
            }
            for (int i = 0; i <= 4; i++)
            {
                // Labels run from max at the top grid line down to 0 in quarters.
                float v = max * (4 - i) / 4f;
                g.DrawString(v.ToString("0", CultureInfo.InvariantCulture), font, axis, 5, top + (bottom - top) * i / 4f - 9);
            }
            g.DrawString($"{points.Count:N0} points affichés · données privées sur ton PC", font, axis, left, bottom + 22f);
        }
        finally { line.Dispose(); }
        // A local function, so it captures the current metric and is also used by points.Max to
        // find the peak.
        float Value(LocalTelemetrySample s) => metric switch { 0 => s.SpeedKmh, 1 => s.Rpm, 2 => s.Throttle * 100f, 3 => s.Brake * 100f, 4 => s.Gear, _ => s.Fuel };
    }
}
