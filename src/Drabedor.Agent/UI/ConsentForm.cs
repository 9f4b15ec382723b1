/*
 * Shows a borderless, topmost consent dialog that asks the user to accept or reject an incoming
 * connection, and rejects on its own after 30 seconds. The constructor creates the labels, card
 * and buttons and lets layout run once. It then places each control from the measured bottom of
 * the one above it, so the height of wrapped text sets the form's height. One stopwatch, started
 * with the form, is the only time source: a 45 ms timer reads it to refresh the countdown and
 * repaint the animated areas, and OnPaint reads it for the pulse ring and the draining bar. Every
 * exit goes through Finish, which stops the timer and sets DialogResult.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI;

/// <summary>
/// Consent dialog with a 30 s accept/reject countdown. The countdown
/// IS the timeout: expiry -> reject. No "don't ask again" - every connection is a fresh consent.
/// Shown TopMost with a taskbar entry. Esc = reject.
/// </summary>
internal sealed class ConsentForm : Form
{
    /// <summary>
    /// This one value drives the countdown text, the automatic reject in the timer tick and the
    /// fraction of the bottom bar.
    /// </summary>
    private const int TimeoutSeconds = 30;

    /// <summary>
    /// Loaded once for all instances; it is null when the resource is missing or decoding throws,
    /// and OnPaint then draws Theme.DrawLogo instead.
    /// </summary>
    private static readonly Image? EvvotiaLogo = LoadLogo();

    /// <summary>DPI'a göre ölçek (form ölçeklenmez: AutoScaleMode=None).</summary>
    private int S(int px) => Theme.S(this, px);

    private readonly Label _countdown;
    /// <summary>
    /// Holds the last second count shown, so the label text changes only when the whole-second
    /// value changes, not on every 45 ms tick.
    /// </summary>
    private int _left = TimeoutSeconds;
    /// <summary>
    /// Starts at construction, not at Shown, so time spent building and fading in the form counts
    /// against the 30 seconds.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// The 45 ms interval only sets how smooth the animation is; the countdown is computed from the
    /// stopwatch, so missed or late ticks do not stretch the timeout.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 45 };

    public ConsentForm(string who)
    {
        SuspendLayout();
        // Form appearance (DPI-aware sizes are applied below via S()).
        Text = "Drabedor – Bağlantı İsteği";
        Icon = Theme.AppIcon;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = true;
        DoubleBuffered = true;
        BackColor = Theme.Panel;
        Font = Theme.UiFont(10f);
        AutoScaleMode = AutoScaleMode.None;
        KeyPreview = true;
        // KeyPreview lets the form see Esc before the focused button does, so Esc rejects
        // whichever control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Finish(DialogResult.No); };

        // --- DPI-aware layout ---
        int formW = S(510), p = S(28), innerW = formW - p * 2;

        var header = new Label
        {
            Text = "Bağlantı İsteği",
            ForeColor = Color.White, Font = Theme.UiFont(15.5f, FontStyle.Bold),
            AutoSize = true, Location = new Point(p, S(84)),
            BackColor = Color.Transparent
        };
        var techLine = new Label
        {
            Text = "Zenrenix Yazılım Teknik Destek · Drabedor",
            ForeColor = Theme.Brand2, Font = Theme.UiFont(9.2f, FontStyle.Bold), AutoSize = true,
            BackColor = Color.Transparent
        };

        var info = new CardPanel
        {
            Location = new Point(p, S(140)), Size = new Size(innerW, S(120)), Radius = S(13),
            Fill = Theme.Card, AccentTop = Theme.Brand2
        };
        var preTech = RebootMarker.TechOf(who);
        var line1 = new Label
        {
            Text = preTech + " (Zenrenix Yazılım) bilgisayarınıza bağlanmak istiyor.",
            ForeColor = Color.White, Font = Theme.UiFont(10f, FontStyle.Bold), AutoSize = true,
            MaximumSize = new Size(innerW - S(28), 0), Location = new Point(S(14), S(14)),
            BackColor = Color.Transparent
        };
        var line2 = new Label
        {
            Text = "Ekranınızı görebilir ve yalnızca onayınız süresince kontrol edebilir.",
            ForeColor = Theme.Text, Font = Theme.UiFont(9.5f), AutoSize = true,
            MaximumSize = new Size(innerW - S(46), 0),
            BackColor = Color.Transparent
        };
        var line3 = new Label
        {
            Text = "Ctrl+Alt+Del tuşlarıyla bağlantıyı istediğiniz an kesebilirsiniz.",
            ForeColor = Theme.Muted, Font = Theme.UiFont(9.2f), AutoSize = true,
            MaximumSize = new Size(innerW - S(46), 0),
            BackColor = Color.Transparent
        };
        info.Controls.AddRange(new Control[] { line1, line2, line3 });
        // The card paints the check and lock glyphs itself and reads line2.Top and line3.Top at
        // paint time, so the glyphs follow the labels after they are moved below.
        info.Paint += (_, e) =>
        {
            int sz = S(14), ix = S(14);
            Theme.DrawGlyph(e.Graphics, Theme.Glyph.Check, new RectangleF(ix, line2.Top + S(2), sz, sz), Theme.Ok);
            Theme.DrawGlyph(e.Graphics, Theme.Glyph.Lock, new RectangleF(ix, line3.Top + S(2), sz, sz), Theme.Brand2);
        };

        // Countdown row sits in its own horizontal space (below the card) so its text
        // never collides with the card border/content.
        _countdown = new Label
        {
            ForeColor = Theme.Muted, Font = Theme.UiFont(9f, FontStyle.Bold), AutoSize = true,
            MaximumSize = new Size(innerW - S(24), 0),
            BackColor = Color.Transparent
        };
        var clockBox = new Panel { Size = new Size(S(16), S(16)), BackColor = Color.Transparent };
        clockBox.Paint += (_, e) => Theme.DrawGlyph(e.Graphics, Theme.Glyph.Clock,
            new RectangleF(0, 0, clockBox.Width, clockBox.Height), Theme.Brand2);

        // The two buttons split innerW with an S(12) gap between them; if S leaves values
        // unchanged, innerW is 510 - 56 = 454 and each button is (454 - 12) / 2 = 221 wide.
        int half = (innerW - S(12)) / 2, btnH = S(44);
        var reject = Theme.MakeButton("Reddet", false, new Size(half, btnH), Theme.Glyph.Close);
        var accept = Theme.MakeButton("Kabul Et", true, new Size(half, btnH), Theme.Glyph.Check);
        reject.Click += (_, _) => Finish(DialogResult.No);
        accept.Click += (_, _) => Finish(DialogResult.Yes);

        Controls.AddRange(new Control[] { header, techLine, info, clockBox, _countdown, reject, accept });
        // Layout must run here so the AutoSize labels have their measured heights; every position
        // set below is chained from those Bottom values.
        ResumeLayout(true); // yerleşim artık S() değerleriyle
        techLine.Location = new Point(p, header.Bottom + S(4));
        info.Location = new Point(p, techLine.Bottom + S(14));
        // The S(34) indent leaves room for the S(14) glyph drawn at x = S(14) in the card's Paint
        // handler.
        line2.Location = new Point(S(34), line1.Bottom + S(10));
        line3.Location = new Point(S(34), line2.Bottom + S(8));
        info.Size = new Size(innerW, line3.Bottom + S(14));
        int countdownTop = info.Bottom + S(14);
        // The label gets its text before it is placed, so its Height is known when the clock icon
        // is centred against it.
        UpdateCountdown();
        _countdown.Location = new Point(p + S(22), countdownTop);
        // Math.Max(0, ...) keeps the icon from moving above the row when the label is shorter than
        // the icon.
        clockBox.Location = new Point(p, countdownTop + Math.Max(0, (_countdown.Height - clockBox.Height) / 2));
        int btnTop = Math.Max(_countdown.Bottom, clockBox.Bottom) + S(16);
        reject.Location = new Point(p, btnTop);
        accept.Location = new Point(p + half + S(12), btnTop);
        ClientSize = new Size(formW, accept.Bottom + p);
        // Ekran çalışma alanına sığdır (düşük çözünürlükte butonlar şeritte kalmasın)
        Theme.FitScreen(this);
        // The rounded region clips the window corners; it is built after FitScreen so it uses the
        // final Width and Height.
        using (var path = Theme.Rounded(new Rectangle(0, 0, Width, Height), S(16))) Region = new Region(path);

        // Keyboard focus starts on the reject button, so a key press that activates the focused
        // button rejects instead of accepting.
        Shown += (_, _) => { Theme.FadeIn(this); Activate(); reject.Focus(); };
        _timer.Tick += (_, _) =>
        {
            // true elapsed time (robust against GC/message-pump stalls)
            int left = TimeoutSeconds - (int)(_clock.ElapsedMilliseconds / 1000);
            if (left <= 0) { Finish(DialogResult.No); return; }
            if (left != _left) { _left = left; UpdateCountdown(); }
            // live clock + timer bar update every tick
            Invalidate(new Rectangle(Width - S(16) - S(34) - S(20), S(2), S(74), S(74)));
            // Repaints only the bottom S(8) strip, which holds the S(5) timer bar.
            Invalidate(new Rectangle(0, Height - S(8), Width, S(8)));
        };
        _timer.Start();

        // drag by (non-interactive) chrome
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) WindowDrag.Begin(Handle); };
    }

    /// <summary>Shows the dialog off-screen and saves a PNG snapshot (verification aid).</summary>
    public static void SavePreview(string path, string who)
    {
        using var f = new ConsentForm(who);
        f.ShowInTaskbar = false; f.TopMost = false;
        // The far off-screen position keeps the form invisible while it is still shown, so it can
        // be drawn to a bitmap.
        f.Location = new Point(-20000, -20000);
        f.Show(); f.Opacity = 1;
        // Processes pending messages so the form and its controls have painted before DrawToBitmap
        // captures them.
        Application.DoEvents();
        using var bmp = new Bitmap(f.Width, f.Height);
        f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    private void UpdateCountdown()
    {
        _countdown.Text = $"{_left} sn içinde yanıt verilmezse istek reddedilecek.";
    }

    private void Finish(DialogResult r)
    {
        _timer.Stop();
        // Setting DialogResult on a form shown with ShowDialog closes it; Finish stops the timer
        // first so no later tick calls Finish again.
        DialogResult = r;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);

        // ---- Ambient glow + premium deep background ----
        using (var bg = new LinearGradientBrush(rect, Theme.PanelGlass, Theme.Bg, 135f))
            g.FillRectangle(bg, rect);
        Theme.PaintAmbientGlow(g, rect, topLeft: true, bottomRight: false);

        // ---- Premium double frame: subtle outer + brighter inner stroke ----
        using (var outer = Theme.Rounded(rect, S(16)))
            using (var s = new Pen(Theme.BorderHi, 1.3f)) g.DrawPath(s, outer);
        using (var inner = Theme.Rounded(new Rectangle(1, 1, Width - 3, Height - 3), S(15)))
            using (var sHi = new Pen(Color.FromArgb(24, 255, 255, 255))) g.DrawPath(sHi, inner);

        // ---- Gradient top stripe (DPI-scaled thickness) ----
        int stripeH = S(4);
        using (var stripe = new LinearGradientBrush(new Rectangle(0, 0, Width, stripeH), Theme.Brand, Theme.Brand2, 0f))
            g.FillRectangle(stripe, 0, 0, Width, stripeH);

        // ---- Zenrenix Yazılım logo (PNG) ile marka ----
        if (EvvotiaLogo is { } lg)
        {
            // Logo, PNG'nin içindeki görünür piksel sınırlarına göre kırpılıp
            // sol-üstten yerleştiriliyor. Böylece, şeffaf köşelerin de gerçek
            // bir kenar gibi okunması ve kare görünmesi engelleniyor.
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int logoH = S(42);
            // The width keeps the image's aspect ratio, with S(80) as the minimum; a 300×100 logo
            // at logoH 42 gives 42 × 3 = 126.
            int logoW = Math.Max(S(80), (int)Math.Round(logoH * (lg.Width / (double)lg.Height)));
            g.DrawImage(lg, new Rectangle(S(16), S(16), logoW, logoH));
        }
        else
        {
            Theme.DrawLogo(g, new Rectangle(S(16), S(16), S(42), S(42)));
        }

        // ---- "Drabedor" span pulse marker ----
        int dotS = S(34);
        var dotRect = new Rectangle(Width - S(16) - dotS, S(16), dotS, dotS);
        // The phase goes from 0 to 1 every 1 / 0.75 ≈ 1.33 s. Over each cycle the ring grows from
        // S(3) to S(13) and its alpha fades from 110 toward 0, and the ring is skipped once alpha
        // drops to 4 or below.
        double phase = _clock.Elapsed.TotalSeconds * 0.75 % 1.0;
        int ring = S(3) + (int)(phase * S(10));
        int alpha = (int)(110 * (1 - phase));
        if (alpha > 4)
            using (var r = Theme.Rounded(new Rectangle(dotRect.X - ring, dotRect.Y - ring, dotRect.Width + ring * 2, dotRect.Height + ring * 2), Math.Max(4, dotS / 4 + ring / 2)))
                using (var pen = new Pen(Color.FromArgb(alpha, Theme.Brand2), 1.6f)) g.DrawPath(pen, r);
        Theme.DrawLogo(g, dotRect);

        // ---- Divider ----
        int dpad = S(28);
        using (var line = new LinearGradientBrush(new Rectangle(dpad, S(68), Width - dpad * 2, 1), Color.Transparent, Color.FromArgb(55, Theme.BorderHi), 0f))
        { line.SetSigmaBellShape(0.5f); using (var pen = new Pen(line)) g.DrawLine(pen, dpad, S(68), Width - dpad, S(68)); }

        // ---- "ŞİFRELİ OTURUM" kapsüllü rozet (DPI-scaled) ----
        using (var badgeFont = Theme.UiFont(7.5f, FontStyle.Bold))
        {
            var badgeSize = TextRenderer.MeasureText("ŞİFRELİ OTURUM", badgeFont);
            int bw = badgeSize.Width + S(16), bh = badgeSize.Height + S(6);
            var br = new Rectangle(Width - dpad - bw, S(86), bw, bh);
            using (var bp = Theme.Rounded(br, bh / 2))
            using (var bb = new SolidBrush(Color.FromArgb(26, Theme.Ok)))
            using (var bpen = new Pen(Color.FromArgb(95, Theme.Ok)))
            {
                g.FillPath(bb, bp); g.DrawPath(bpen, bp);
                TextRenderer.DrawText(g, "ŞİFRELİ OTURUM", badgeFont, br, Theme.Ok, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // ---- Timer bar: drains over 30 s (DPI-scaled) ----
        double frac = Math.Max(0, 1 - _clock.ElapsedMilliseconds / (TimeoutSeconds * 1000.0));
        if (frac > 0)
        {
            int barH = S(5);
            using (var track = new SolidBrush(Color.FromArgb(26, 34, 52)))
                g.FillRectangle(track, 0, Height - barH, Width, barH);
            using (var bar = new LinearGradientBrush(new Rectangle(0, Height - barH, Width, barH), Theme.Brand, Theme.Brand2, 0f))
                g.FillRectangle(bar, 0, Height - barH, (float)(Width * frac), barH);
        }
    }

    private static Image? LoadLogo()
    {
        try
        {
            using var stream = typeof(ConsentForm).Assembly.GetManifestResourceStream("Drabedor.evvotia-logo.png");
            if (stream is null) return null;

            using var raw = new Bitmap(stream);
            // The bounds start inverted, so the first opaque pixel sets all four; pixels with
            // alpha 10 or below count as transparent.
            int left = raw.Width, top = raw.Height, right = -1, bottom = -1;
            for (int y = 0; y < raw.Height; y++)
            {
                for (int x = 0; x < raw.Width; x++)
                {
                    if (raw.GetPixel(x, y).A <= 10) continue;
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }

            // A fully transparent image leaves the bounds inverted; a copy is returned because raw
            // is disposed when the method exits.
            if (right < left || bottom < top) return new Bitmap(raw);
            // Crops to the inclusive bounding box, so the size is right - left + 1 by bottom - top
            // + 1.
            return raw.Clone(new Rectangle(left, top, right - left + 1, bottom - top + 1), raw.PixelFormat);
        }
        catch
        {
            // Any failure while reading or scanning the image gives null, which selects the drawn
            // fallback logo.
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is created by the form and is released with it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
