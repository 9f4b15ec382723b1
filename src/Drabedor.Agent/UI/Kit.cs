using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI;

/// <summary>Yuvarlak köşeli, gradyanlı düğme; solunda isteğe bağlı simge.</summary>
internal sealed class ModernButton : Button
{
    private (Color, Color) _tone = (Theme.Card, Theme.CardHover);
    private bool _hover;

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Dolgu gradyanının iki rengi.</summary>
    public (Color, Color) Tone
    {
        get => _tone;
        set { _tone = value; BackColor = value.Item1; Invalidate(); }
    }

    public Theme.Glyph GlyphIcon { get; set; }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.BackdropColor(Parent));
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // Çağıran BackColor'ı değiştirdiyse (ör. tehlike düğmesi) düz o renk
        var (a, b) = BackColor == _tone.Item1 ? _tone : (BackColor, BackColor);
        if (_hover && Enabled) { a = Theme.Blend(a, Color.White, .08f); b = Theme.Blend(b, Color.White, .08f); }
        if (!Enabled) { a = Theme.Blend(a, Theme.Bg, .5f); b = Theme.Blend(b, Theme.Bg, .5f); }
        using (var path = Theme.Rounded(r, Theme.S(this, 10)))
        {
            using (var fill = new LinearGradientBrush(r, a, b, 0f)) g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(60, Theme.BorderHi));
            g.DrawPath(pen, path);
        }
        var fore = Enabled ? ForeColor : Theme.Muted;
        var text = new Rectangle(Padding.Left, 0, Width - Padding.Horizontal, Height);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak |
                    (TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
        if (GlyphIcon != Theme.Glyph.None)
        {
            var gs = Math.Min(Theme.S(this, 18), Height / 2);
            var tw = TextRenderer.MeasureText(Text, Font).Width;
            var gx = TextAlign == ContentAlignment.MiddleLeft ? Padding.Left : Math.Max(Theme.S(this, 8), (Width - tw - gs - Theme.S(this, 8)) / 2);
            Theme.DrawGlyph(g, GlyphIcon, new RectangleF(gx, (Height - gs) / 2f, gs, gs), fore);
            text = new Rectangle(gx + gs + Theme.S(this, 8), 0, Width - gx - gs - Theme.S(this, 12), Height);
            flags = (flags & ~TextFormatFlags.HorizontalCenter) | TextFormatFlags.Left;
        }
        TextRenderer.DrawText(g, Text, Font, text, fore, flags);
    }
}

/// <summary>Yuvarlak köşeli kart: dolgu, kenar, isteğe bağlı üst vurgu çizgisi.</summary>
internal sealed class CardPanel : Panel
{
    private Color _fill = Theme.Card, _border = Theme.Line;
    private Color? _accent;
    private bool _hover, _glow;

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public Color Fill { get => _fill; set { _fill = value; Invalidate(); } }
    public Color Border { get => _border; set { _border = value; Invalidate(); } }
    public Color? AccentTop { get => _accent; set { _accent = value; Invalidate(); } }
    public int Radius { get; set; } = 16;
    /// <summary>Fare üstündeyken dolgu açılır.</summary>
    public bool HoverHighlight { get; set; }
    /// <summary>Kenarın çevresinde marka renginde ışık.</summary>
    public bool ActiveGlow { get => _glow; set { _glow = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; if (HoverHighlight) Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    {
        // Alt kontrole geçiş de MouseLeave verir: imleç hâlâ kartın içindeyse vurgu kalsın
        _hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
        if (HoverHighlight) Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(Theme.BackdropColor(Parent));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        var radius = Theme.S(this, Radius);
        using var path = Theme.Rounded(r, radius);
        using (var fill = new SolidBrush(HoverHighlight && _hover ? Theme.Blend(_fill, Color.White, .05f) : _fill)) g.FillPath(fill, path);
        if (_glow)
            using (var halo = new Pen(Color.FromArgb(70, Theme.Brand2), 3f)) g.DrawPath(halo, path);
        using (var pen = new Pen(_border)) g.DrawPath(pen, path);
        if (_accent is { } accent)
        {
            g.SetClip(path);
            using var stripe = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(4, Width), 3), accent, Color.FromArgb(0, accent), 0f);
            g.FillRectangle(stripe, 0, 0, Width, Theme.S(this, 3));
            g.ResetClip();
        }
    }
}

/// <summary>Diyalogların ortak tabanı: koyu, sabit kenarlı, görev çubuğunda görünmez.</summary>
internal class GdDialog : Form
{
    public GdDialog()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(10f);
        Icon = Theme.AppIcon;
        KeyPreview = true;
    }
}

internal static class ConfirmDialog
{
    /// <summary>Evet/hayır sorusu; evet seçilirse true.</summary>
    public static bool Ask(IWin32Window? owner, string title, string text, string yes, string no, bool danger = false)
    {
        using var dlg = new GdDialog { Text = title, AutoScaleMode = AutoScaleMode.None };
        int S(int px) => Theme.S(dlg, px);
        int W = S(460), P = S(24);
        var head = new Label
        {
            Text = title, AutoSize = true, MaximumSize = new Size(W - 2 * P, 0), Location = new Point(P, P),
            Font = Theme.UiFont(13f, FontStyle.Bold), ForeColor = Color.White,
        };
        var body = new Label { Text = text, ForeColor = Theme.Muted, Font = Theme.UiFont(9.5f) };
        body.Size = new Size(W - 2 * P, TextRenderer.MeasureText(text, body.Font, new Size(W - 2 * P, 0), TextFormatFlags.WordBreak).Height + S(4));
        var yesBtn = Theme.MakeButton(yes, primary: true, new Size(S(170), S(40)), Theme.Glyph.Check);
        yesBtn.Width = Math.Max(yesBtn.Width, TextRenderer.MeasureText(yes, yesBtn.Font).Width + S(64));
        var noBtn = Theme.MakeButton(no, primary: false, new Size(S(120), S(40)), Theme.Glyph.Close);
        if (danger) yesBtn.BackColor = Theme.Danger;
        yesBtn.DialogResult = DialogResult.Yes;
        noBtn.DialogResult = DialogResult.No;
        dlg.Controls.AddRange(new Control[] { head, body, yesBtn, noBtn });
        dlg.PerformLayout();
        body.Location = new Point(P, head.Bottom + S(12));
        yesBtn.Location = new Point(W - P - yesBtn.Width, body.Bottom + S(22));
        noBtn.Location = new Point(yesBtn.Left - S(10) - noBtn.Width, yesBtn.Top);
        dlg.ClientSize = new Size(W, yesBtn.Bottom + P);
        dlg.AcceptButton = yesBtn;
        dlg.CancelButton = noBtn;
        if (owner == null) { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.TopMost = true; }
        return dlg.ShowDialog(owner) == DialogResult.Yes;
    }
}

/// <summary>Ekranın sağ altında kendiliğinden kapanan bildirim.</summary>
internal static class Toast
{
    public static void Show(string text) => ShowCorner(null, text, 4000);

    public static void ShowCorner(string? title, string text, int ms)
    {
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
            StartPosition = FormStartPosition.Manual, BackColor = Theme.PanelGlass, Padding = new Padding(Theme.S(null, 14)),
            AutoScaleMode = AutoScaleMode.None,
        };
        var w = Theme.S(null, 340);
        var label = new Label
        {
            Text = title == null ? text : title + "\n" + text, AutoSize = true, MaximumSize = new Size(w - Theme.S(null, 28), 0),
            ForeColor = Theme.Text, Font = Theme.UiFont(9.5f), Location = new Point(Theme.S(null, 14), Theme.S(null, 14)),
            BackColor = Theme.PanelGlass,
        };
        if (title != null) label.Font = Theme.UiFont(9.5f, FontStyle.Bold);
        f.Controls.Add(label);
        f.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Brand2);
            e.Graphics.DrawRectangle(pen, 0, 0, f.Width - 1, f.Height - 1);
        };
        f.PerformLayout();
        f.ClientSize = new Size(w, label.Bottom + Theme.S(null, 14));
        var work = Screen.PrimaryScreen.WorkingArea;
        f.Location = new Point(work.Right - f.Width - Theme.S(null, 16), work.Bottom - f.Height - Theme.S(null, 16));
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += (_, _) => { t.Dispose(); f.Close(); };
        f.FormClosed += (_, _) => f.Dispose();
        label.Click += (_, _) => f.Close();
        f.Show();
        t.Start();
    }
}

/// <summary>Başlık çubuğu olmayan pencereyi sürükletir.</summary>
internal static class WindowDrag
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    public static void Begin(IntPtr handle)
    {
        try
        {
            ReleaseCapture();
            SendMessage(handle, 0xA1, (IntPtr)2, IntPtr.Zero); // WM_NCLBUTTONDOWN, HTCAPTION
        }
        catch (Exception ex) { Log.Write("Pencere sürüklenemedi: " + ex.Message); }
    }
}
