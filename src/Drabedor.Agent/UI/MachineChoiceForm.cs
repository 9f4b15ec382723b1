/*
 * Shows a top-most dialog that lists the given machines as buttons, with the entry whose id equals
 * ownId first and styled as primary. Clicking a button disables every machine button and awaits
 * the choose callback with that machine's id. A true result closes the form; false leaves it open
 * with a message. Controls are created, then positioned after ResumeLayout once auto-sized labels
 * know their heights. The form also closes through the dismiss button or a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI
{
    // WhatsApp isteği için işlemin hangi bilgisayarda yapılacağını soran pencere.
    // Seçilen bilgisayar choose ile iletilir.
    internal sealed class MachineChoiceForm : GdDialog
    {
        /// <summary>
        /// Only set here and exposed; nothing in this class reads it.
        /// </summary>
        public string RequestId { get; }

        public MachineChoiceForm(string requestId, string actions, List<WaMachine> machines, string ownId, Func<string, Task<bool>> choose)
        {
            RequestId = requestId;
            SuspendLayout();
            DoubleBuffered = true;
            Text = "Drabedor - WhatsApp talebi";
            Icon = Theme.AppIcon;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = Theme.UiFont(10f);
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            HandleCreated += (_, __) => Theme.UseDarkTitleBar(this);
            // S scales a pixel value for this form through Theme.S. At scale 1, cw is 484 - 2*24 =
            // 436, the width shared by labels and buttons.
            int S(int px) => Theme.S(this, px);
            int W = S(484), P = S(24), cw = W - 2 * P;

            // Üstte hafif gradyan şerit, ortam parıltısı, marka şeridi ve logo.
            Paint += (_, e) =>
            {
                // Math.Max(4, Width) keeps the brush rectangle from having zero width when the
                // form is tiny.
                using (var stripe = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(4, Width), S(68)), Theme.PanelGlass, Theme.Bg, 90f))
                    e.Graphics.FillRectangle(stripe, 0, 0, Width, S(68));
                Theme.PaintAmbientGlow(e.Graphics, ClientRectangle, top: true, bottom: true);
                using var accent = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(4, Width), S(3)), Theme.Brand, Theme.Brand2, 0f);
                e.Graphics.FillRectangle(accent, 0, 0, Width, S(3));
                Theme.DrawLogo(e.Graphics, new Rectangle(P, P + S(1), S(30), S(30)));
            };

            // The title starts 40 scaled pixels right of the padding to clear the 30-pixel logo,
            // and its maximum width shrinks by the same amount so wrapping stays inside the
            // content area.
            var title = new Label
            {
                Text = "Hangi bilgisayarda yapılsın?",
                AutoSize = true,
                MaximumSize = new Size(cw - S(40), 0),
                Font = Theme.UiFont(13.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(P + S(40), P + S(4)),
                BackColor = Color.Transparent,
            };
            var desc = new Label
            {
                Text = $"WhatsApp'tan gönderdiğiniz istek için şu işlemler yapılacak: {actions}.\nİşlemin yapılacağı bilgisayarı seçin.",
                AutoSize = true,
                MaximumSize = new Size(cw, 0),
                ForeColor = Theme.Muted,
                Location = new Point(P, P + S(38)),
                BackColor = Color.Transparent,
            };

            // Has no location yet; it is placed under the last button after layout.
            var status = new Label { AutoSize = true, MaximumSize = new Size(cw, 0), ForeColor = Theme.Warn, BackColor = Color.Transparent };
            Controls.AddRange(new Control[] { title, desc, status });

            var buttons = new List<Button>();
            // Sort key 0 puts the own machine first; OrderBy is stable, so the other machines keep
            // their list order.
            foreach (var m in machines.OrderBy(x => x.id == ownId ? 0 : 1))
            {
                bool own = m.id == ownId;
                var btn = Theme.MakeButton(own ? m.ad + "  (bu bilgisayar)" : m.ad, primary: own, new Size(cw, S(44)), Theme.Glyph.Monitor);
                btn.TextAlign = ContentAlignment.MiddleLeft;
                btn.Padding = new Padding(S(14), 0, 0, 0);
                btn.Click += async (_, __) =>
                {
                    // All buttons, including the clicked one, are disabled before awaiting, so no
                    // second choice can be sent while one is pending; they stay disabled if choose
                    // returns false.
                    foreach (var b in buttons) b.Enabled = false;
                    status.Text = "Gönderiliyor…";
                    if (await choose(m.id)) Close();
                    else status.Text = "İstek başka bir bilgisayarda seçilmiş ya da süresi dolmuş.";
                };
                buttons.Add(btn);
            }

            Controls.AddRange(buttons.ToArray());

            var dismiss = Theme.MakeButton("Vazgeç", primary: false, new Size(S(120), S(40)), Theme.Glyph.Close);
            dismiss.Click += (_, __) => Close();
            Controls.Add(dismiss);
            // Pressing Escape now triggers the same Close as the dismiss button.
            CancelButton = dismiss;
            ResumeLayout(true);

            // Runs after ResumeLayout so auto-sized labels report real heights; the title may
            // wrap, so desc follows its actual bottom.
            desc.Location = new Point(P, title.Bottom + S(8));
            int by = desc.Bottom + S(16);
            // Buttons stack 8 scaled pixels apart, leaving by just below the last one.
            foreach (var b in buttons) { b.Location = new Point(P, by); by = b.Bottom + S(8); }
            status.Location = new Point(P, by + S(2));
            // Dismiss is right-aligned, and the client height ends one padding below it.
            dismiss.Location = new Point(W - P - dismiss.Width, by + S(28));
            ClientSize = new Size(W, dismiss.Bottom + P);
            Theme.FitScreen(this);

            // Seçim yapılmazsa pencere 10 dakika sonra kapanır.
            var timeout = new Timer { Interval = 600000 };
            timeout.Tick += (_, __) => Close();
            timeout.Start();
            Shown += (_, __) => Theme.FadeIn(this);
            // Disposing the timer on close stops it from firing again.
            FormClosed += (_, __) => timeout.Dispose();
        }
    }
}
