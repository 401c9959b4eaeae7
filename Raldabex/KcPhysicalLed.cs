/*
 * Draws a horizontal row of round LEDs across a rectangle and lights those whose position along
 * the row is at or below a 0–1 ratio. DrawBank works out spacing, size and centre for each diode
 * and asks the colour callback for that diode's fractional position. DrawDiode then paints halo,
 * housing, rim, lens and highlights back to front, so each layer covers the previous one.
 */
using System.Drawing.Drawing2D;
using Graphics = System.Drawing.Graphics;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace Raldabex;

internal static class KcPhysicalLed
{
    internal static void DrawBank(Graphics g, RectangleF bounds, float rpmRatio, int count, Func<float, Color> colorAt, int glow = 2)
    {
        if (bounds.Width < 12f || bounds.Height < 6f) return;
        rpmRatio = Math.Clamp(rpmRatio, 0f, 1f);
        // Math.Max keeps the division defined when count is 0; the loop then draws nothing.
        var pitch = bounds.Width / Math.Max(1, count);
        // Example: width 200, height 30, count 10 gives pitch 20 and min(18×.43, 30×.35) = 7.74,
        // which is inside the 2–18 clamp.
        var radius = Math.Clamp(Math.Min((pitch - 2f) * .43f, bounds.Height * .35f), 2f, 18f);
        for (var index = 0; index < count; index++)
        {
            var cx = bounds.X + pitch * (index + .5f);
            var cy = bounds.Y + bounds.Height * .53f;
            // f is the diode's centre fraction: with 4 diodes it is .125, .375, .625 and .875, so
            // a ratio of .5 lights the first two.
            var f = (index + .5f) / count;
            DrawDiode(g, cx, cy, radius, colorAt(f), f <= rpmRatio, glow);
        }
    }

    private static void DrawDiode(Graphics g, float x, float y, float r, Color c, bool on, int glow)
    {
        // Halo rings go from largest to smallest so the smaller, denser ones sit on top. Alpha is
        // glow×9/(i+1) kept within 3–38, so glow 2 gives 4, 6 and 9.
        if (on && glow > 0)
            for (var i = 3; i >= 1; i--)
            {
                var gr = r + i * (1.8f + glow * .72f);
                using var halo = new SolidBrush(Color.FromArgb(Math.Min(Math.Max(3, glow * 9 / (i + 1)), 38), c));
                g.FillEllipse(halo, x - gr, y - gr, gr * 2, gr * 2);
            }
        // Dark housing extends 1.4 px past the rim so a border shows around the lens, lit or not.
        using (var body = new SolidBrush(Color.FromArgb(17, 22, 29))) g.FillEllipse(body, x - r - 1.4f, y - r - 1.4f, (r + 1.4f) * 2, (r + 1.4f) * 2);
        using (var pen = new Pen(on ? Color.FromArgb(220, c) : Color.FromArgb(65, 79, 99), Math.Max(.7f, r * .12f))) g.DrawEllipse(pen, x - r, y - r, r * 2, r * 2);
        var dot = new RectangleF(x - r * .78f, y - r * .78f, r * 1.56f, r * 1.56f);
        using (var lens = new SolidBrush(on ? Color.FromArgb(255, c) : Color.FromArgb(35, 46, 58))) g.FillEllipse(lens, dot);
        if (on)
        {
            using (var hot = new SolidBrush(Color.FromArgb(225, 255, 255, 255))) g.FillEllipse(hot, x - r * .29f, y - r * .31f, r * .58f, r * .58f);
            using (var shine = new SolidBrush(Color.FromArgb(160, 255, 255, 255))) g.FillEllipse(shine, x - r * .38f, y - r * .59f, r * .36f, r * .19f);
        }
        else using (var glass = new SolidBrush(Color.FromArgb(50, 158, 175, 188))) g.FillEllipse(glass, x - r * .35f, y - r * .52f, r * .32f, r * .18f);
    }
}
