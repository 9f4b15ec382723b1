using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI;

/// <summary>Koyu tema: renkler, yazı tipi, DPI ölçeği ve GDI+ çizim yardımcıları.</summary>
internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(11, 15, 26);
    public static readonly Color Panel = Color.FromArgb(17, 23, 38);
    public static readonly Color PanelGlass = Color.FromArgb(24, 32, 52);
    public static readonly Color Card = Color.FromArgb(21, 28, 46);
    public static readonly Color CardHover = Color.FromArgb(30, 40, 64);
    public static readonly Color Line = Color.FromArgb(38, 48, 72);
    public static readonly Color BorderHi = Color.FromArgb(64, 78, 112);
    public static readonly Color Text = Color.FromArgb(226, 232, 240);
    public static readonly Color Muted = Color.FromArgb(148, 160, 184);
    public static readonly Color Ok = Color.FromArgb(34, 197, 94);
    public static readonly Color Warn = Color.FromArgb(245, 158, 11);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);
    public static readonly Color Blue = Color.FromArgb(59, 130, 246);
    public static readonly Color Brand = Color.FromArgb(234, 88, 12);
    public static readonly Color Brand2 = Color.FromArgb(251, 146, 60);
    public static readonly (Color, Color) LiveTone = (Color.FromArgb(5, 150, 105), Color.FromArgb(16, 185, 129));

    public static Font UiFont(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    private static readonly float Dpi = ScreenDpi();

    private static float ScreenDpi()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; }
        catch (Exception) { return 96f; }
    }

    /// <summary>96 DPI'daki pikseli ekranın ölçeğine çevirir.</summary>
    public static int S(Control? c, int px) => (int)Math.Round(px * Dpi / 96f);

    public static void InitDpiScaling(Form form)
    {
        form.AutoScaleDimensions = new SizeF(96f, 96f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
    }

    public static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    /// <summary>Kontrolün arkasında görünen renk: ilk saydam olmayan ata (kartın dolgusu).</summary>
    public static Color BackdropColor(Control? parent)
    {
        for (var c = parent; c != null; c = c.Parent)
        {
            if (c is CardPanel card) return card.Fill;
            if (c.BackColor.A == 255) return c.BackColor;
        }
        return Bg;
    }

    public static GraphicsPath Rounded(Rectangle r, int radius)
    {
        var p = new GraphicsPath();
        var d = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>Kenarlarda marka renginde yumuşak parıltı.</summary>
    public static void PaintAmbientGlow(Graphics g, Rectangle r, bool top = true, bool bottom = true)
    {
        if (r.Width < 4 || r.Height < 4) return;
        var h = Math.Max(2, r.Height / 3);
        if (top) Glow(g, new Rectangle(r.X, r.Y, r.Width, h), Brand2, 90f);
        if (bottom) Glow(g, new Rectangle(r.X, r.Bottom - h, r.Width, h), Blue, 270f);
    }

    /// <summary>Köşelerde parıltı (sol üst / sağ alt).</summary>
    public static void PaintAmbientGlow(Graphics g, Rectangle r, bool? topLeft, bool? bottomRight)
    {
        if (r.Width < 4 || r.Height < 4) return;
        var w = r.Width / 2;
        var h = r.Height / 2;
        if (topLeft == true) Glow(g, new Rectangle(r.X, r.Y, w, h), Brand2, 45f);
        if (bottomRight == true) Glow(g, new Rectangle(r.X + w, r.Y + h, w, h), Blue, 225f);
    }

    /// <summary>Üst ve alt yarıda parıltı (diyaloglar).</summary>
    public static void PaintAmbientGlow(Graphics g, RectangleF r, bool upper, bool lower) =>
        PaintAmbientGlow(g, Rectangle.Round(r), top: upper, bottom: lower);

    private static void Glow(Graphics g, Rectangle r, Color c, float angle)
    {
        using var b = new LinearGradientBrush(r, Color.FromArgb(22, c), Color.FromArgb(0, c), angle);
        g.FillRectangle(b, r);
    }

    /// <summary>Başlık şeridi: logonun çevresinde ışık, altta çizgi, üstte kayan parlama.</summary>
    public static void DrawHeaderBackdrop(Graphics g, Rectangle r, Point centre, float shimmer = -1f)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rad = Math.Max(8, r.Height);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(centre.X - rad, centre.Y - rad, rad * 2, rad * 2);
            using var halo = new PathGradientBrush(path) { CenterColor = Color.FromArgb(46, Brand2), SurroundColors = [Color.FromArgb(0, Brand2)] };
            g.FillPath(halo, path);
        }
        using (var stripe = new LinearGradientBrush(new Rectangle(r.X, r.Y, Math.Max(4, r.Width), 3), Brand, Brand2, 0f))
            g.FillRectangle(stripe, r.X, r.Y, r.Width, 3);
        if (shimmer >= 0 && shimmer <= 1.2f)
        {
            var x = r.X + (int)(r.Width * shimmer) - 60;
            using var shine = new LinearGradientBrush(new Rectangle(x, r.Y, 120, 4), Color.FromArgb(0, Color.White), Color.FromArgb(140, Color.White), 0f);
            shine.SetSigmaBellShape(0.5f);
            g.FillRectangle(shine, x, r.Y, 120, 3);
        }
        using var line = new Pen(Line);
        g.DrawLine(line, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    /// <summary>Drabedor logosu: marka gradyanlı yuvarlak kare içinde "D".</summary>
    public static void DrawLogo(Graphics g, Rectangle r)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Rounded(r, Math.Max(2, r.Width / 4)))
        using (var fill = new LinearGradientBrush(r, Brand, Brand2, 45f))
            g.FillPath(fill, path);
        using var font = new Font("Segoe UI", Math.Max(6f, r.Height * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("D", font, Brushes.White, r, sf);
    }

    public enum Glyph { None, Check, Copy, Support, LiveChat, Monitor, Chat, Upload, Power, Lock, Clock, Close, Send }

    /// <summary>Çizgi simgeleri; kutunun içine sığacak biçimde çizilir.</summary>
    public static void DrawGlyph(Graphics g, Glyph glyph, RectangleF r, Color color)
    {
        if (glyph == Glyph.None) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, Math.Max(1.4f, r.Width / 11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float X(float f) => r.X + r.Width * f;
        float Y(float f) => r.Y + r.Height * f;
        RectangleF Box(float x, float y, float w, float h) => new(X(x), Y(y), r.Width * w, r.Height * h);
        switch (glyph)
        {
            case Glyph.Check:
                g.DrawLines(pen, [new PointF(X(.15f), Y(.52f)), new PointF(X(.4f), Y(.76f)), new PointF(X(.86f), Y(.26f))]);
                break;
            case Glyph.Copy:
                g.DrawRectangle(pen, X(.1f), Y(.3f), r.Width * .58f, r.Height * .6f);
                g.DrawLines(pen, [new PointF(X(.32f), Y(.3f)), new PointF(X(.32f), Y(.1f)), new PointF(X(.9f), Y(.1f)), new PointF(X(.9f), Y(.7f)), new PointF(X(.68f), Y(.7f))]);
                break;
            case Glyph.Support:
                g.DrawArc(pen, Box(.15f, .12f, .7f, .7f), 180, 180);
                g.DrawRectangle(pen, X(.1f), Y(.45f), r.Width * .16f, r.Height * .3f);
                g.DrawRectangle(pen, X(.74f), Y(.45f), r.Width * .16f, r.Height * .3f);
                break;
            case Glyph.LiveChat:
            case Glyph.Chat:
                g.DrawLines(pen, [new PointF(X(.1f), Y(.15f)), new PointF(X(.9f), Y(.15f)), new PointF(X(.9f), Y(.7f)), new PointF(X(.45f), Y(.7f)), new PointF(X(.22f), Y(.9f)), new PointF(X(.25f), Y(.7f)), new PointF(X(.1f), Y(.7f)), new PointF(X(.1f), Y(.15f))]);
                if (glyph == Glyph.LiveChat)
                    using (var dot = new SolidBrush(color))
                        for (var i = 0; i < 3; i++) g.FillEllipse(dot, X(.27f + i * .2f), Y(.38f), r.Width * .08f, r.Width * .08f);
                break;
            case Glyph.Monitor:
                g.DrawRectangle(pen, X(.08f), Y(.12f), r.Width * .84f, r.Height * .56f);
                g.DrawLine(pen, X(.5f), Y(.68f), X(.5f), Y(.86f));
                g.DrawLine(pen, X(.3f), Y(.88f), X(.7f), Y(.88f));
                break;
            case Glyph.Upload:
                g.DrawLine(pen, X(.5f), Y(.12f), X(.5f), Y(.66f));
                g.DrawLines(pen, [new PointF(X(.28f), Y(.34f)), new PointF(X(.5f), Y(.12f)), new PointF(X(.72f), Y(.34f))]);
                g.DrawLines(pen, [new PointF(X(.12f), Y(.66f)), new PointF(X(.12f), Y(.88f)), new PointF(X(.88f), Y(.88f)), new PointF(X(.88f), Y(.66f))]);
                break;
            case Glyph.Power:
                g.DrawArc(pen, Box(.14f, .18f, .72f, .72f), -60, 300);
                g.DrawLine(pen, X(.5f), Y(.08f), X(.5f), Y(.5f));
                break;
            case Glyph.Lock:
                g.DrawArc(pen, Box(.28f, .08f, .44f, .5f), 180, 180);
                g.DrawRectangle(pen, X(.16f), Y(.42f), r.Width * .68f, r.Height * .48f);
                break;
            case Glyph.Clock:
                g.DrawEllipse(pen, Box(.08f, .08f, .84f, .84f));
                g.DrawLines(pen, [new PointF(X(.5f), Y(.26f)), new PointF(X(.5f), Y(.5f)), new PointF(X(.68f), Y(.62f))]);
                break;
            case Glyph.Close:
                g.DrawLine(pen, X(.2f), Y(.2f), X(.8f), Y(.8f));
                g.DrawLine(pen, X(.8f), Y(.2f), X(.2f), Y(.8f));
                break;
            case Glyph.Send:
                g.DrawPolygon(pen, [new PointF(X(.1f), Y(.45f)), new PointF(X(.9f), Y(.12f)), new PointF(X(.6f), Y(.9f)), new PointF(X(.45f), Y(.56f))]);
                g.DrawLine(pen, X(.45f), Y(.56f), X(.9f), Y(.12f));
                break;
        }
    }

    public static ModernButton MakeButton(string text, bool primary, Size size, Glyph glyph = Glyph.None) => new()
    {
        Text = text, Size = size, GlyphIcon = glyph,
        Tone = primary ? (Brand, Brand2) : (Card, CardHover),
        Font = UiFont(10f, FontStyle.Bold), ForeColor = primary ? Color.White : Text, Cursor = Cursors.Hand,
    };

    public static void StyleDarkMenu(ToolStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
        menu.BackColor = Panel;
        menu.ForeColor = Text;
        menu.Font = UiFont(9.5f);
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Panel;
        public override Color ImageMarginGradientBegin => Panel;
        public override Color ImageMarginGradientMiddle => Panel;
        public override Color ImageMarginGradientEnd => Panel;
        public override Color MenuItemSelected => CardHover;
        public override Color MenuItemBorder => BorderHi;
        public override Color MenuBorder => Line;
        public override Color SeparatorDark => Line;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>Windows 10/11'de koyu başlık çubuğu.</summary>
    public static void UseDarkTitleBar(Form form)
    {
        try
        {
            var on = 1;
            DwmSetWindowAttribute(form.Handle, 20, ref on, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
        }
        catch (Exception ex) { Log.Write("Koyu başlık uygulanamadı: " + ex.Message); }
    }

    /// <summary>Pencereyi bulunduğu ekranın çalışma alanına sığdırır ve ortalar.</summary>
    public static void FitScreen(Form form)
    {
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        form.Size = new Size(Math.Min(form.Width, work.Width), Math.Min(form.Height, work.Height));
        form.Location = new Point(work.X + (work.Width - form.Width) / 2, work.Y + (work.Height - form.Height) / 2);
    }

    /// <summary>Pencereyi 200 ms'de saydamdan belirginleştirir.</summary>
    public static void FadeIn(Form form)
    {
        form.Opacity = 0.2;
        var t = new System.Windows.Forms.Timer { Interval = 15 };
        t.Tick += (_, _) =>
        {
            if (form.IsDisposed || form.Opacity >= 1) { t.Dispose(); return; }
            form.Opacity = Math.Min(1, form.Opacity + 0.1);
        };
        t.Start();
    }

    public static readonly Icon AppIcon = MakeIcon(64);
    public static readonly Icon TrayIcon = MakeIcon(32);

    private static Icon MakeIcon(int size)
    {
        try
        {
            using var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) DrawLogo(g, new Rectangle(0, 0, size - 1, size - 1));
            return Icon.FromHandle(bmp.GetHicon());
        }
        catch (Exception ex)
        {
            Log.Write("Simge çizilemedi: " + ex.Message);
            return SystemIcons.Application;
        }
    }
}
