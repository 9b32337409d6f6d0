using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// One rendering toolbox for the dark console style: colours, fonts and a glow.
/// </summary>
internal static class Look {
    public static readonly Color Gold   = Color.FromArgb(248, 200, 116);
    public static readonly Color Ember  = Color.FromArgb(222, 134, 50);
    public static readonly Color Neon   = Color.FromArgb(72, 228, 255);

    public static readonly Color Ink    = Color.FromArgb(242, 240, 236);
    public static readonly Color Soft   = Color.FromArgb(202, 208, 220);
    public static readonly Color Dim    = Color.FromArgb(142, 152, 170);
    public static readonly Color Faint  = Color.FromArgb(96, 106, 124);
    public static readonly Color Bad    = Color.FromArgb(255, 136, 112);
    public static readonly Color Good   = Color.FromArgb(100, 234, 172);

    private static PrivateFontCollection pfc;
    private static IntPtr fontMem = IntPtr.Zero;
    private static System.Collections.Generic.HashSet<string> installed;

    /// <summary>True when this PC has the family installed.</summary>
    public static bool Has(string family) {
        // Installed families are read once and cached, and matched case-insensitively. A font
        // installed after the first call is not seen.
        if (installed == null) {
            installed = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = new InstalledFontCollection())
                foreach (FontFamily f in c.Families) installed.Add(f.Name);
        }
        return installed.Contains(family);
    }

    /// <summary>The embedded fantasy face, for titles and wordmarks only.</summary>
    public static FontFamily Title() {
        if (pfc == null) {
            pfc = new PrivateFontCollection();
            using (Stream s = Program.Res("title.ttf")) {
                if (s != null) {
                    byte[] b;
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); b = ms.ToArray(); }
                    // The font bytes are copied to unmanaged memory held in a static field. The
                    // private collection reads from that block, so it has to stay allocated for as
                    // long as the family is in use.
                    fontMem = Marshal.AllocCoTaskMem(b.Length);
                    Marshal.Copy(b, 0, fontMem, b.Length);
                    pfc.AddMemoryFont(fontMem, b.Length);
                }
            }
        }
        // If the resource is missing or yields no family, installed serifs are tried in this
        // order, then the generic serif.
        if (pfc.Families.Length > 0) return pfc.Families[0];
        foreach (string n in new[] { "Cinzel", "Trajan Pro", "Georgia" })
            if (Has(n)) return new FontFamily(n);
        return FontFamily.GenericSerif;
    }

    /// <summary>
    /// Modern UI face: Bahnschrift when present, otherwise Segoe UI at the closest weight.
    /// </summary>
    public static Font Sans(float px, string weight) {
        bool bold = weight == "Bold";
        // Weights are looked up as separate family names, so "SemiBold" asks for "Bahnschrift
        // SemiBold". An empty weight and "Bold" both use the base family, with Bold applied
        // through FontStyle.
        string bahn = "Bahnschrift" + (weight == "" || bold ? "" : " " + weight);
        if (Has(bahn)) return new Font(bahn, px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        string seg = weight == "Light" || weight == "SemiLight" ? "Segoe UI Light"
                   : weight == "SemiBold" ? "Segoe UI Semibold" : "Segoe UI";
        // Sizes are in pixels, not points, so text keeps its size across DPI settings.
        return new Font(Has(seg) ? seg : "Segoe UI", px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// A rounded rectangle path. Radius is capped at half the shorter side so the corners meet
    /// cleanly on a circle instead of overshooting across a small rect.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float rad) {
        GraphicsPath p = new GraphicsPath();
        // D is the corner diameter. For example, rad 12 on a 40x16 rect gives D = min(24, 16) =
        // 16, so the short ends become full semicircles.
        float D = Math.Min(rad * 2f, Math.Min(r.Width, r.Height));
        // Below half a pixel the arcs would be degenerate, so a plain rectangle is used instead.
        // Empty or negative sizes also take this path.
        if (D <= 0.5f) { p.AddRectangle(r); return p; }
        p.AddArc(r.X, r.Y, D, D, 180, 90);
        p.AddArc(r.Right - D, r.Y, D, D, 270, 90);
        p.AddArc(r.Right - D, r.Bottom - D, D, D, 0, 90);
        p.AddArc(r.X, r.Bottom - D, D, D, 90, 90);
        p.CloseFigure();
        return p;
    }
    public static void Fill(Graphics g, RectangleF r, float rad, Color c) {
        using (GraphicsPath p = Round(r, rad))
        using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
    }
    public static void Edge(Graphics g, RectangleF r, float rad, Color c, float w = 1) {
        using (GraphicsPath p = Round(r, rad))
        using (Pen pen = new Pen(c, w)) g.DrawPath(pen, p);
    }

    /// <summary>
    /// Bloom: paint the content into a small offscreen bitmap, then composite it softly scaled
    /// back onto the target under it. Downsampling the glow is what reads as light rather than a
    /// dirty halo.
    /// </summary>
    public static void Glow(Graphics g, RectangleF area, float k, Action<Graphics> paint) {
        // k must be positive. The bitmap is the area divided by k plus a 2-pixel margin on each
        // side for the blur to spread into. For example, 200x50 at k = 4 gives 54x17.
        int w = (int)Math.Ceiling(area.Width / k) + 4, h = (int)Math.Ceiling(area.Height / k) + 4;
        using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb)) {
            using (Graphics bg = Graphics.FromImage(bmp)) {
                bg.SmoothingMode = SmoothingMode.AntiAlias;
                bg.TextRenderingHint = TextRenderingHint.AntiAlias;
                bg.ScaleTransform(1f / k, 1f / k);
                // The translation runs before the scale, so it is given in area units. This puts
                // the area's corner at bitmap pixel (2,2).
                bg.TranslateTransform(2f * k - area.X, 2f * k - area.Y);
                paint(bg);
            }
            // The caller's modes are saved and restored, so only this draw uses the bilinear
            // upscale.
            InterpolationMode im = g.InterpolationMode; PixelOffsetMode pm = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using (ImageAttributes ia = new ImageAttributes()) {
                ia.SetWrapMode(WrapMode.TileFlipXY);   // never sample an edge-clamped border
                // The destination is scaled back up by k and offset by the same margin, which
                // keeps the glow centred on the area.
                RectangleF d = new RectangleF(area.X - 2f * k, area.Y - 2f * k, w * k, h * k);
                g.DrawImage(bmp,
                    new[] { d.Location, new PointF(d.Right, d.Top), new PointF(d.Left, d.Bottom) },
                    new RectangleF(0, 0, w, h), GraphicsUnit.Pixel, ia);
            }
            g.InterpolationMode = im; g.PixelOffsetMode = pm;
        }
    }

    /// <summary>
    /// Draws text with letter tracking, one glyph at a time. Accepts a null brush to measure only.
    /// </summary>
    public static float Spaced(Graphics g, string s, Font f, Brush b, float x, float y, float track) {
        float start = x;
        foreach (char c in s) {
            // GenericTypographic measures a lone space as zero width. A space therefore advances
            // by about a third of the font size plus tracking.
            if (c == ' ') { x += f.Size * 0.32f + track; continue; }
            string one = c.ToString();
            if (b != null) g.DrawString(one, f, b, x, y, StringFormat.GenericTypographic);
            x += g.MeasureString(one, f, PointF.Empty, StringFormat.GenericTypographic).Width + track;
        }
        // Tracking after the last glyph is dropped. The end x is returned, not the width, and an
        // empty string returns x unchanged.
        return x > start ? x - track : x;
    }

    /// <summary>One line, ellipsised.</summary>
    public static StringFormat OneLine(StringAlignment a) {
        StringFormat f = new StringFormat(StringFormat.GenericTypographic);
        f.Alignment = a;
        f.Trimming = StringTrimming.EllipsisCharacter;
        // The caller owns and disposes the returned format.
        f.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
        return f;
    }

    public static string Day(string iso) {
        DateTime d;
        // Only exact yyyy-MM-dd parses. Any other input, null included, is returned as given.
        if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d)) return iso;
        return d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
