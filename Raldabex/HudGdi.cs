/*
 * Builds rounded-rectangle outlines as GDI+ paths and fills or strokes them through Graphics
 * extension methods, disposing each temporary path once drawn.
 */
using System.Drawing.Drawing2D;
using Graphics = System.Drawing.Graphics;

namespace Raldabex;

internal static class HudGdi
{
    internal static void FillRoundedRectangleSafe(this Graphics g, Brush brush, RectangleF rect, float radius)
    {
        using var path = Rounded(rect, radius);
        g.FillPath(brush, path);
    }

    internal static void DrawRoundedRectangleSafe(this Graphics g, Pen pen, RectangleF rect, float radius)
    {
        using var path = Rounded(rect, radius);
        g.DrawPath(pen, path);
    }

    private static GraphicsPath Rounded(RectangleF r, float corner)
    {
        var path = new GraphicsPath();
        // The arc box is twice the radius, capped by the shorter side so opposite corners never
        // overlap; a 10×40 rect with radius 8 gets c = 10. Below one pixel, a plain rectangle is
        // used instead.
        var c = Math.Min(Math.Min(r.Width, r.Height), corner * 2f);
        if (c < 1f) { path.AddRectangle(r); return path; }
        path.AddArc(r.Left, r.Top, c, c, 180, 90);
        path.AddArc(r.Right - c, r.Top, c, c, 270, 90);
        path.AddArc(r.Right - c, r.Bottom - c, c, c, 0, 90);
        path.AddArc(r.Left, r.Bottom - c, c, c, 90, 90);
        path.CloseFigure();
        return path;
    }
}
