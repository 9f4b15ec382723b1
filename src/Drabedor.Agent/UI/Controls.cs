/*
 * Draws a rounded status pill with a colored dot and label, plus a one-pixel horizontal rule. Set
 * fixes text, color and size, and starts or stops a timer whose ticks advance a phase and repaint.
 * OnPaint then draws a halo whose alpha follows a sine of that phase. UpdateLabel changes only the
 * text and widens the pill leftwards when needed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Drabedor.Agent.UI;

/// <summary>
/// Small status pill: colored dot + label on a translucent pill. <see cref="Set"/> recolors it
/// and can pulse the dot.
/// </summary>
sealed class Pill : Control
{
    Color _color = Theme.Muted;
    bool _pulsing;
    double _phase;
    /// <summary>
    /// Each 45 ms tick adds 0.16 to _phase, so one halo cycle takes about 39 ticks, roughly 1.8
    /// seconds.
    /// </summary>
    readonly Timer _pulse = new Timer { Interval = 45 };

    public Pill()
    {
        DoubleBuffered = true;
        Font = Theme.UiFont(9f, FontStyle.Bold);
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Opaque, false);
        _pulse.Tick += (_, _) => { _phase += 0.16; Invalidate(); };
    }

    // Clear with the backdrop color of the area behind the pill.
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        pevent.Graphics.Clear(Theme.BackdropColor(Parent));
        base.OnPaintBackground(pevent);
    }

    public void Set(string text, Color color, bool live = false, string? template = null)
    {
        Text = text;
        _color = color;
        _pulsing = live;
        // Resetting _phase on stop makes the next pulse start at sin(0), half of the halo's peak
        // alpha.
        if (live) _pulse.Start(); else { _pulse.Stop(); _phase = 0; }
        var dotPad = Theme.S(this, 36);
        var h = Theme.S(this, 28);
        var measure = TextRenderer.MeasureText(text, Font).Width;
        // With a template, the width is at least the template's width, so shorter labels shown
        // later keep the same pill size.
        if (template != null) measure = Math.Max(measure, TextRenderer.MeasureText(template, Font).Width);
        // The 36 units of padding cover the 26-unit text inset plus 10 units to the right of the
        // text.
        Size = new Size(measure + dotPad, h);
        Invalidate();
    }

    /// <summary>Update only the label text, keeping the current color/pulse.</summary>
    public void UpdateLabel(string text)
    {
        Text = text;
        // When the text no longer fits, grow the pill leftwards so its right edge stays in place.
        var dotPad = Theme.S(this, 36);
        var need = TextRenderer.MeasureText(text, Font).Width + dotPad;
        // The pill only grows here and never shrinks, and it is not resized at all while it has no
        // parent.
        if (need > Width && Parent != null)
        {
            var rightEdge = Right;
            Width = need;
            Left = rightEdge - Width;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A corner radius of half the height makes both ends fully round.
        using (var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2 - 1))
        {
            using (var fill = new SolidBrush(Color.FromArgb(34, _color))) g.FillPath(fill, path);
            using (var pen = new Pen(Color.FromArgb(_pulsing ? 95 : 55, _color))) g.DrawPath(pen, path);
        }
        var dotSz = Theme.S(this, 8);
        var dotX = Theme.S(this, 12);
        if (_pulsing)
        {
            var grow = Theme.S(this, 5);
            // The alpha swings between 0 and 100 around 50, for example reaching 100 when the
            // phase is π/2.
            var a = (int)(50 + 50 * Math.Sin(_phase));
            using (var soft = new SolidBrush(Color.FromArgb(a, _color)))
                g.FillEllipse(soft, dotX - grow, Height / 2 - dotSz / 2 - grow, dotSz + grow * 2, dotSz + grow * 2);
        }
        using (var dot = new SolidBrush(_color))
            g.FillEllipse(dot, dotX, Height / 2 - dotSz / 2, dotSz, dotSz);
        TextRenderer.DrawText(g, Text, Font, new Point(Theme.S(this, 26), (Height - Font.Height) / 2), _color);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _pulse.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>1px horizontal rule in the border color.</summary>
sealed class Divider : Control
{
    public Divider()
    {
        Height = 1;
        BackColor = Theme.Line;
    }
}
