/*
 * Builds the main window of a remote-support agent: a header with a connection-status pill, a card
 * with the machine ID (click to copy) and support buttons, and a session card that switches
 * between an idle and an active layout. The constructor wires AgentService events to UI updates
 * through OnUi, so callbacks from background threads only touch controls on the UI thread. It also
 * installs the handlers the agent calls back into for consent, team enrolment and pre-session
 * updates. Startup runs once, from Shown or, when starting hidden, from SetVisibleCore, and drives
 * the agent's run loop plus periodic update and disk checks. A user close only hides the form to
 * the tray; paths that set _exiting first cancel _cts and really close, and every update path
 * applies only while no session is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.Input;
using Timer = System.Windows.Forms.Timer;

namespace Drabedor.Agent.UI;

/// <summary>
/// Positions given directly in initializers are design pixels. The Layout and Paint handlers
/// recompute their positions from the same values through Theme.S(control, px).
/// </summary>
internal sealed class MainForm : Form
{
    // İçerik bloğu masaüstüyle aynı: iki 400 piksellik kart, 24px iç boşluk
    private const int CardWidth = 400;
    private const int CardHeight = 490;
    private const int Pad = 24;
    /// <summary>
    /// Inner is the card width minus both paddings: 400 - 2 × 24 = 352. Every full-width child and
    /// wrapped label uses it.
    /// </summary>
    private const int Inner = 352;
    /// <summary>
    /// Top of the file and chat button row in the session card. The end-session button sits one 40
    /// px button plus a 10 px gap below it: 374 + 40 + 10 = 424.
    /// </summary>
    private const int ButtonsTop = 374;

    private readonly AgentService _agent;
    private readonly NotifyIcon _tray;
    private readonly Pill _status;
    private readonly Pill _sessionChip;
    private readonly Label _sessionTitle;
    private readonly Label _sessionWho;
    private readonly Label _sessionText;
    private readonly CardPanel _sessionCard;

    private readonly CardPanel _lockBanner;
    private readonly Label _hSub;
    private readonly Label _idHint;
    private readonly CardPanel _workspace;
    private readonly CardPanel _idBox;
    private readonly Button _endSession;
    private readonly Button _sendFile;
    private readonly Button _chat;
    /// <summary>
    /// Every 5 minutes (300,000 ms) each tick runs an update check and then a disk check. It is
    /// started in Startup.
    /// </summary>
    private readonly Timer _updateTimer = new() { Interval = 5 * 60 * 1000 };
    private readonly Updater _updater;
    /// <summary>
    /// Runs only while a session is shown (ShowSessionCore starts and stops it). It refreshes the
    /// input-lock banner and the elapsed-time chip.
    /// </summary>
    private readonly Timer _lockTimer = new() { Interval = 500 };
    /// <summary>
    /// A 36 ms interval gives about 28 ticks per second for the header shimmer.
    /// </summary>
    private readonly Timer _headerAnim = new() { Interval = 36 };
    /// <summary>
    /// Re-evaluates support hours every 30 s, so the live-support button and tray item change state
    /// without a restart.
    /// </summary>
    private readonly Timer _hoursTimer = new() { Interval = 30000 };
    private readonly ToolTip _liveTip = new();
    private readonly Font _liveFont = Theme.UiFont(10f, FontStyle.Bold);
    private readonly Font _liveOffFont = Theme.UiFont(8.8f, FontStyle.Bold);
    /// <summary>
    /// Phase of the header shimmer. It runs from -0.2 to 1.8 in steps of 0.012, so one sweep takes
    /// about 167 ticks × 36 ms ≈ 6 s.
    /// </summary>
    private float _headerShimmer;
    /// <summary>
    /// Null means no active session. The idle-ring painting and the lock timer's chip update both
    /// branch on this.
    /// </summary>
    private string? _activeWho;
    private readonly System.Diagnostics.Stopwatch _sessionClock = new();
    /// <summary>
    /// Shared by the run loop, the update downloads and the disk checks. It is cancelled in
    /// OnFormClosing once the form really closes.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// When true, OnFormClosing lets the close proceed instead of hiding to the tray. Every
    /// deliberate exit sets it before calling Close.
    /// </summary>
    private bool _exiting;
    private bool _trayHintShown;
    /// <summary>
    /// Consumed by the first SetVisibleCore(true) call and then cleared, so later Show calls behave
    /// normally.
    /// </summary>
    private bool _startHidden;
    private bool _startMinimized;
    /// <summary>
    /// Startup can be reached both from Shown and from the BeginInvoke in SetVisibleCore. This flag
    /// makes the second call a no-op.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Together with _lastWho, this suppresses a repeated connection toast when the same person
    /// reconnects within a minute.
    /// </summary>
    private DateTime _lastEnded = DateTime.MinValue;
    private const int MaxSendFiles = 10;
    /// <summary>
    /// 1 GiB = 1,073,741,824 bytes. Larger files are dropped from a send batch.
    /// </summary>
    private const long MaxSendBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Remembers the previous status so that an update check fires only on a transition back to
    /// Online, not on every Online report.
    /// </summary>
    private bool _wasOffline;
    private bool _idCopied;
    /// <summary>
    /// Keeps at most one pending retry timer after a failed update check.
    /// </summary>
    private bool _retryPending;
    private const string KvkkShort = "KVKK: Ekranınız yalnızca onayınızla ve oturum süresince aktarılır, kaydedilmez.";

    private const string KvkkFull = "6698 sayılı Kişisel Verilerin Korunması Kanunu kapsamında aydınlatma\n\nVeri sorumlusu: Zenrenix Yazılım.\n\n• Uzak destek bağlantısı yalnızca sizin onayınızla kurulur; ekran görüntünüz yalnızca oturum süresince teknisyene aktarılır ve kaydedilmez. Oturumu dilediğiniz an sonlandırabilirsiniz.\n• Destek hizmetini yürütmek için bilgisayar adı, Windows kullanıcı adı, donanım bilgileri ile Zenrenix programındaki firma ünvanı ve vergi bilgileri okunur.\n• Bağlantı kayıtları (tarih, süre, bağlanan teknisyen) hizmet kalitesi ve güvenlik amacıyla saklanır.\n• Gönderdiğiniz dosyalar ve sohbet mesajları yalnızca destek amacıyla kullanılır; sohbet mesajları destek kaydı olarak saklanır.\n\nKVKK'nın 11. maddesindeki haklarınız için Zenrenix Yazılım ile iletişime geçebilirsiniz.";

    public MainForm(AgentService agent, Updater updater, bool startHidden, bool startMinimized = false)
    {
        _agent = agent;
        _updater = updater;
        _startHidden = startHidden;
        _startMinimized = startMinimized;

        // Paired with ResumeLayout(true) near the end of the constructor, so the controls added in
        // between are laid out once.
        SuspendLayout();
        DoubleBuffered = true;
        Text = "Drabedor";
        Icon = Theme.AppIcon;
        ShowInTaskbar = true;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(10f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // 622 is the height before AddKvkkNotice adds its 40 px strip and 12 px margin. That makes
        // 674, the height EnsureNormalSize restores.
        ClientSize = new Size(872, 622);
        Theme.InitDpiScaling(this);
        Paint += (_, e) => Theme.PaintAmbientGlow(e.Graphics, ClientRectangle);

        // Başlık şeridi
        var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.Panel };
        // Panel.DoubleBuffered is protected, so it is set through reflection to stop the animated
        // header from flickering. The null-conditional call skips this if the property is not
        // found.
        typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.SetValue(header, true);
        header.Paint += (_, e) =>
        {
            // The logo is a 42 px square, centred vertically in the header and inset by the
            // standard padding.
            var logoSize = Theme.S(header, 42);
            var logo = new Rectangle(Theme.S(header, Pad), (header.Height - logoSize) / 2, logoSize, logoSize);
            Theme.DrawHeaderBackdrop(e.Graphics, header.ClientRectangle,
                new Point(logo.X + logo.Width / 2, logo.Y + logo.Height / 2), _headerShimmer);
            Theme.DrawLogo(e.Graphics, logo);
        };
        _headerAnim.Tick += (_, _) =>
        {
            // The timer keeps ticking while hidden or minimized, but does no work and triggers no
            // repaint then.
            if (!Visible || WindowState == FormWindowState.Minimized) return;
            _headerShimmer += 0.012f;
            if (_headerShimmer > 1.8f) _headerShimmer = -0.2f;
            // Only the top 4-pixel band is invalidated each tick, which keeps the 36 ms animation
            // cheap. Anything drawn from _headerShimmer outside that band refreshes only on other
            // repaints.
            header.Invalidate(new Rectangle(0, 0, header.Width, 4));
        };
        _headerAnim.Start();

        var hTitle = new Label
        {
            Text = "Drabedor", Font = Theme.UiFont(15.5f, FontStyle.Bold), ForeColor = Color.White,
            AutoSize = true, Location = new Point(78, 13), BackColor = Color.Transparent,
        };
        _hSub = new Label
        {
            Text = "Zenrenix Yazılım · Uzak Destek", Font = Theme.UiFont(9.2f), ForeColor = Theme.Muted,
            AutoSize = true, AutoEllipsis = true, Location = new Point(79, 44), BackColor = Color.Transparent,
        };
        _status = new Pill { BackColor = Theme.Panel };
        header.Controls.AddRange(new Control[] { hTitle, _hSub, _status });

        // Bails out when minimized or narrower than 300 scaled px, since a minimized window
        // reports a tiny client size. The gap centres the title and subtitle block vertically,
        // with at least 11 px at the top. For example, a 30 px title and 17 px subtitle in an 84
        // px header give (84 - 49) / 2 = 17. The subtitle's maximum width ends 12 px before the
        // status pill but never drops below 160, and AutoEllipsis trims anything longer.
        void LayoutHeader()
        {
            if (WindowState == FormWindowState.Minimized || header.Width < Theme.S(header, 300)) return;
            var p = Theme.S(header, Pad);
            var txt = Theme.S(header, 78);
            var gap = Math.Max(Theme.S(header, 11),
                (header.Height - (hTitle.Height + _hSub.Height + Theme.S(header, 2))) / 2);
            hTitle.Location = new Point(txt, gap);
            _status.Location = new Point(header.Width - _status.Width - p, (header.Height - _status.Height) / 2);
            _hSub.MaximumSize = new Size(
                Math.Max(Theme.S(header, 160), _status.Left - txt - Theme.S(header, 12)), 0);
            _hSub.Location = new Point(txt + 1, hTitle.Bottom + Theme.S(header, 2));
        }

        header.Layout += (_, _) => LayoutHeader();
        // The pill's width changes with its text, so a resize must move it and re-limit the
        // subtitle.
        _status.SizeChanged += (_, _) => LayoutHeader();

        // ——— Bu çalışma alanı
        _workspace = new CardPanel { Location = new Point(Pad, 108), Size = new Size(CardWidth, CardHeight), AccentTop = Theme.Blue };
        _workspace.Controls.Add(Caption("BU ÇALIŞMA ALANI", Pad, 22));
        _idHint = new Label
        {
            Text = "TIKLA · KOPYALA", AutoSize = true, ForeColor = Color.FromArgb(124, 138, 168),
            Font = Theme.UiFont(7.5f, FontStyle.Bold), BackColor = Color.Transparent, Cursor = Cursors.Hand,
        };
        _workspace.Controls.Add(_idHint);
        // The hint is right-aligned by its current width. CopyId repeats the same formula whenever
        // it changes the text, because the AutoSize width changes with it.
        _workspace.Layout += (_, _) =>
            _idHint.Location = new Point(_workspace.Width - Theme.S(_workspace, Pad) - _idHint.Width, Theme.S(_workspace, 23));

        _idBox = new CardPanel
        {
            Location = new Point(Pad, 50), Size = new Size(Inner, 68), Fill = Theme.Panel, Radius = 12,
            HoverHighlight = true, Cursor = Cursors.Hand,
        };

        // Shows the formatted alternate ID when the agent has one, otherwise the formatted agent
        // ID. CopyId copies the same choice, but unformatted.
        string IdText() => _agent.AnyDeskId is { } anyDeskId ? AnyDesk.Format(anyDeskId) : AgentId.Format(_agent.Id);

        var idLabel = new Label
        {
            Text = IdText(), Dock = DockStyle.Fill,

            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 42, 0),
            ForeColor = Color.White, Font = new Font("Consolas", 27f, FontStyle.Bold),
            BackColor = Color.Transparent, Cursor = Cursors.Hand,
        };
        // The copy button is painted into the box instead of being a child control. The label's
        // right padding of 42 equals this 30 px button plus its 12 px inset, so the ID text never
        // runs under it. Fill alpha is 44 with the success colour while _idCopied is set,
        // otherwise 18 with the muted colour.
        _idBox.Paint += (_, e) =>
        {
            // Kopyalama düğmesi: kart içinde çizilir
            var btn = Theme.S(_idBox, 30);
            var btnX = _idBox.Width - btn - Theme.S(_idBox, 12);
            var btnY = (_idBox.Height - btn) / 2;
            var btnRect = new Rectangle(btnX, btnY, btn, btn);
            using var bp = Theme.Rounded(btnRect, Theme.S(_idBox, 8));
            using var bb = new SolidBrush(Color.FromArgb(_idCopied ? 44 : 18, _idCopied ? Theme.Ok : Theme.Muted));
            e.Graphics.FillPath(bb, bp);
            var gIn = Theme.S(_idBox, 7);
            Theme.DrawGlyph(e.Graphics, _idCopied ? Theme.Glyph.Check : Theme.Glyph.Copy,
                new RectangleF(btnRect.X + gIn, btnRect.Y + gIn, btn - gIn * 2, btn - gIn * 2),
                _idCopied ? Theme.Ok : Theme.Muted);
        };
        _idBox.Controls.Add(idLabel);

        // Copies the ID, switches the box and hint to a success look, and starts a one-shot 1.5 s
        // timer that restores the idle look and disposes itself. Each call starts its own timer.
        // All three click targets (box, label, hint) route here.
        void CopyId()
        {
            Clipboard.SetText(_agent.AnyDeskId ?? _agent.Id);
            _idCopied = true;
            _idBox.Fill = Theme.Blend(Theme.Panel, Theme.Ok, 0.16f);
            _idBox.Border = Theme.Ok;
            _idBox.Invalidate();
            _idHint.Text = "KOPYALANDI ✓";
            _idHint.ForeColor = Theme.Ok;
            _idHint.Location = new Point(_workspace.Width - Theme.S(_workspace, Pad) - _idHint.Width, Theme.S(_workspace, 23));
            var t = new Timer { Interval = 1500 };
            t.Tick += (_, _) =>
            {
                _idCopied = false;
                _idBox.Fill = Theme.Panel;
                _idBox.Border = Theme.Line;
                _idBox.Invalidate();
                _idHint.Text = "TIKLA · KOPYALA";
                _idHint.ForeColor = Color.FromArgb(124, 138, 168);
                _idHint.Location = new Point(_workspace.Width - Theme.S(_workspace, Pad) - _idHint.Width, Theme.S(_workspace, 23));
                t.Dispose();
            };
            t.Start();
        }

        _workspace.Controls.Add(_idBox);
        // The ID change handlers are registered twice: this one refreshes the large label, and the
        // one further down refreshes the info row.
        _agent.IdChanged += _ => OnUi(() => idLabel.Text = IdText());

        // Kopyala geri bildirimi ID kutusunda ve etiketinde görünür
        _idBox.Click += (_, _) => CopyId();
        idLabel.Click += (_, _) => CopyId();
        _idHint.Click += (_, _) => CopyId();

        // y = 138 is the ID box top (50) plus its height (68) plus a 20 px gap.
        _workspace.Controls.Add(new Divider { Location = new Point(Pad, 138), Width = Inner });

        _workspace.Controls.Add(Wrapped("Destek almak için bu numarayı Zenrenix teknisyenine söyleyin. Bağlantı yalnızca sizin onayınızla kurulur.",
            Pad, 156, Theme.Muted));

        var ask = Theme.MakeButton("Destek İste", primary: true, size: new Size(171, 42), glyph: Theme.Glyph.Support);
        ask.Location = new Point(Pad, 224);
        ask.Click += (_, _) => OpenSupport();
        _workspace.Controls.Add(ask);

        // The width fills the rest of the row: 352 - 171 - 10 = 171, the same as the request
        // button.
        _liveBtn = Theme.MakeButton("Canlı Destek", primary: true,
            size: new Size(Inner - ask.Width - 10, 42), glyph: Theme.Glyph.LiveChat);
        _liveBtn.Tone = Theme.LiveTone;
        _liveBtn.Location = new Point(ask.Right + 10, 224);
        _liveBtn.Click += (_, _) => OpenSupport(live: true);

        _workspace.Controls.Add(_liveBtn);

        var helpBtn = Theme.MakeButton("Sorununuzu yazın, çözümünü bulalım", primary: false,
            size: new Size(Inner, 40), glyph: Theme.Glyph.None);
        // The help button sits 10 px below the two primary buttons: 224 + 42 + 10 = 276.
        helpBtn.Location = new Point(Pad, ask.Bottom + 10);
        helpBtn.Click += (_, _) => OpenHelp();
        _workspace.Controls.Add(helpBtn);

        // Info rows sit at 380, 410 and 440, each 24 px tall with 30 px spacing.
        var gdRow = InfoRow("Drabedor ID", AgentId.Format(_agent.Id), 380);
        _workspace.Controls.Add(gdRow);
        _agent.IdChanged += id => OnUi(() =>
        {
            // Controls[1] is the value label, because InfoRow adds the key label first and the
            // value second.
            gdRow.Controls[1].Text = AgentId.Format(id);
            gdRow.PerformLayout();
        });
        // An alternate ID change only affects the large label. The info row keeps showing the
        // agent ID.
        _agent.AnyDeskIdChanged += _ => OnUi(() => idLabel.Text = IdText());
        _workspace.Controls.Add(InfoRow("Bilgisayar", Environment.MachineName, 410));
        _workspace.Controls.Add(InfoRow("Sürüm", Updater.Current.ToString(), 440));

        // ——— Oturum alanı
        _sessionCard = new CardPanel { Location = new Point(448, 108), Size = new Size(CardWidth, CardHeight) };
        // The idle decoration is drawn only while no session is active. The rings are centred 54
        // px in from the bottom-right corner. The outer radius is 56 and the inner is 56 × 2 / 3 =
        // 37 with integer division, so both stay inside the card.
        _sessionCard.Paint += (_, e) =>
        {
            if (_activeWho != null) return;
            // Beklemedeki oturum alanında soluk halkalar; kartın içinde kalır
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r0 = Theme.S(_sessionCard, 56);
            var cxR = _sessionCard.Width - Theme.S(_sessionCard, 54);
            var cyR = _sessionCard.Height - Theme.S(_sessionCard, 54);
            using var ringFaint = new Pen(Color.FromArgb(18, Theme.Muted), 1.5f) { DashStyle = DashStyle.Dot };
            using var ringBright = new Pen(Color.FromArgb(26, Theme.Brand2), 1.5f);
            g.DrawEllipse(ringFaint, cxR - r0, cyR - r0, r0 * 2, r0 * 2);
            g.DrawEllipse(ringBright, cxR - r0 * 2 / 3, cyR - r0 * 2 / 3, r0 * 4 / 3, r0 * 4 / 3);
            // Simge noktalı çerçevenin tam merkezinde
            var gli = Theme.S(_sessionCard, 22);
            Theme.DrawGlyph(g, Theme.Glyph.Monitor, new RectangleF(cxR - gli / 2f, cyR - gli / 2f, gli, gli),
                Color.FromArgb(42, Theme.Muted));
        };
        _sessionCard.Controls.Add(Caption("OTURUM", Pad, 22));
        _sessionChip = new Pill { BackColor = Color.Transparent };
        _sessionCard.Controls.Add(_sessionChip);

        // Top-down flow without wrapping. Hidden children take no space, so hiding the person
        // label or the lock banner closes the gap instead of leaving a hole.
        var sessionStack = new FlowLayoutPanel
        {
            Location = new Point(Pad, 56), Size = new Size(Inner, 310),
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Color.Transparent, AutoScroll = false,
        };
        // Wrapped labels auto-size with a maximum width of Inner, so long session text wraps at
        // 352 px and grows downward.
        _sessionTitle = Wrapped("", 0, 0, Color.White, Theme.UiFont(15f, FontStyle.Bold));
        _sessionWho = Wrapped("", 0, 0, Theme.Brand2, Theme.UiFont(11f, FontStyle.Bold));
        _sessionText = Wrapped("", 0, 0, Theme.Muted);
        // The banner starts hidden. The lock timer shows it only while LocalInputGuard reports
        // that local input is being swallowed.
        _lockBanner = new CardPanel
        {
            Size = new Size(Inner, 54),
            Fill = Color.FromArgb(46, 36, 18), Border = Color.FromArgb(150, Theme.Warn),
            AccentTop = Theme.Warn, Radius = 10,
            Visible = false, Margin = new Padding(0, 4, 0, 4),
        };
        _lockBanner.Controls.Add(new Label
        {
            Text = "Fareniz ve klavyeniz şu an teknisyende. Bitirmek için Ctrl+Alt+Del'e basın.",
            Dock = DockStyle.Fill, ForeColor = Color.FromArgb(253, 224, 71),
            Font = Theme.UiFont(8.8f, FontStyle.Bold),
            Padding = new Padding(10, 6, 10, 6), BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        });
        foreach (var l in new[] { _sessionTitle, _sessionWho, _sessionText })
            l.Margin = new Padding(0, 0, 0, 10);
        sessionStack.Controls.AddRange(new Control[] { _sessionTitle, _sessionWho, _sessionText, _lockBanner });
        _sessionCard.Controls.Add(sessionStack);

        _chat = Theme.MakeButton("Sohbet", primary: false, size: new Size(171, 40), glyph: Theme.Glyph.Chat);
        _chat.Tag = "teknisyen-tiklayabilir";
        _chat.Location = new Point(Pad + 181, ButtonsTop);
        _chat.Click += (_, _) => _agent.OpenChat();

        _sendFile = Theme.MakeButton("Dosya Gönder", primary: false, size: new Size(171, 40), glyph: Theme.Glyph.Upload);
        _sendFile.Location = new Point(Pad, ButtonsTop);
        // The file dialog is modal to this form, and the selected files are sent one after another
        // through SendFiles.
        _sendFile.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Teknisyene gönderilecek dosyaları seçin", Multiselect = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            await SendFiles(dlg.FileNames);
        };

        // Sürükle-bırak: masaüstündeki dosyalar da gönderilebilsin
        _sendFile.AllowDrop = true;
        // A drop is accepted only when the button is enabled and the data carries file paths.
        // Anything else shows the no-drop cursor.
        _sendFile.DragEnter += (_, e) => e.Effect = _sendFile.Enabled && e.Data!.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        _sendFile.DragDrop += async (_, e) =>
        {
            if (e.Data!.GetData(DataFormats.FileDrop) is string[] dropped)
                await SendFiles(dropped);
        };

        _endSession = Theme.MakeButton("Oturumu Sonlandır", primary: true, size: new Size(Inner, 42), glyph: Theme.Glyph.Power);
        _endSession.Location = new Point(Pad, 424);
        _endSession.BackColor = Theme.Danger;
        // The end-session button asks the agent to end the session with notify set to true. The UI
        // switches back when SessionEnded fires.
        _endSession.Click += async (_, _) => await _agent.EndSessionAsync(notify: true);
        _sessionCard.Controls.AddRange(new Control[] { _sendFile, _chat, _endSession });


        Controls.AddRange(new Control[] { header, _workspace, _sessionCard });
        AddKvkkNotice();
        ResumeLayout(true);

        // The "Local\" prefix scopes the name to the current logon session, so only launches in
        // the same session reach this window.
        SingleInstance.Listen("Local\\DrabedorAgentShow", () => ShowWindow()); // yinelenen çalıştırma yeni pencere açmaz
        // Puts the session card into its idle state before any event can arrive. This uses the
        // Core variant, which never shows a toast.
        ShowSessionCore(null);

        var trayMenu = new ContextMenuStrip();
        Theme.StyleDarkMenu(trayMenu);
        trayMenu.Items.Add("Drabedor'i Aç", null, (_, _) => ShowWindow());
        trayMenu.Items.Add("Destek İste", null, (_, _) => { ShowWindow(); OpenSupport(); });
        _trayLive = new ToolStripMenuItem("Canlı Destek", null, (_, _) => { ShowWindow(); OpenSupport(live: true); });
        trayMenu.Items.Add(_trayLive);
        // LiveHours touches both _liveBtn and _trayLive, so it is first called only after both
        // have been created.
        LiveHours();
        _hoursTimer.Tick += (_, _) => LiveHours();
        _hoursTimer.Start();
        trayMenu.Items.Add("Sorununuzu yazın", null, (_, _) => { ShowWindow(); OpenHelp(); });
        // Visible only while AgentService.TeamDevice is true. The click starts SetTeamAsync(false)
        // without awaiting the returned task. TeamChanged keeps the visibility in sync.
        var teamItem = new ToolStripMenuItem("Ekip erişimini kapat", null, (_, _) => _agent.SetTeamAsync(false))
        {
            Visible = AgentService.TeamDevice,
        };
        trayMenu.Items.Add(teamItem);
        _agent.TeamChanged += () => OnUi(() => teamItem.Visible = AgentService.TeamDevice);
        var updateItem = new ToolStripMenuItem("Güncellemeleri denetle");
        updateItem.Click += async (_, _) => await CheckUpdateNow(updateItem);
        trayMenu.Items.Add(updateItem);
        trayMenu.Items.Add(new ToolStripSeparator());
        // Setting _exiting first makes OnFormClosing run the real shutdown instead of hiding to
        // the tray.
        trayMenu.Items.Add("Çıkış", null, (_, _) => { _exiting = true; Close(); });

        _tray = new NotifyIcon
        {
            Icon = Theme.TrayIcon,
            Text = "Drabedor",
            Visible = true,
            ContextMenuStrip = trayMenu,
        };
        _tray.DoubleClick += (_, _) => ShowWindow();

        _agent.ConsentHandler = AskConsent;
        // The agent may call this from any thread. The confirm dialog runs on the UI thread
        // through OnUi, and the answer comes back through the TaskCompletionSource.
        _agent.TeamEnrollHandler = admin =>
        {
            var tcs = new TaskCompletionSource<bool>();
            OnUi(() => tcs.TrySetResult(ConfirmDialog.Ask(null,
                "Bu bilgisayar ekip cihazı olsun mu?",
                $"{admin} bu bilgisayarı Drabedor ekip cihazı yapmak istiyor.\n\n" +
                "Evet derseniz ekipteki teknisyenler bu bilgisayara onay sormadan bağlanabilir. " +
                "Bağlantı başladığında küçük bir bildirim görünür. Bu izni sağ alttaki Drabedor " +
                "simgesinden \"Ekip erişimini kapat\" ile istediğiniz zaman kaldırabilirsiniz.",
                "Evet, onaylıyorum", "Hayır")));
            return tcs.Task;
        };
        // Gives the agent a chance to update before a session starts. The download is capped at 90
        // s and also stops when _cts is cancelled. Null means no newer build. Otherwise the
        // returned callback applies the update and closes the form on the UI thread when the agent
        // invokes it.
        _agent.UpdateBeforeSession = async () =>
        {
            // Süre sınırsız değil: sunucu takılırsa denetim de takılmasın
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(90));
            var exe = await _updater.DownloadIfNewerAsync(linked.Token, allowPeek: false);
            if (exe == null) return null;
            return () => OnUi(() =>
            {
                // The update is applied hidden when the window is not visible, and muted when it
                // is visible but not the active, non-minimized form. The same rule is used at
                // every Apply call.
                _updater.Apply(exe, hidden: !Visible, muted: Visible && !OnScreen);
                _exiting = true;
                Close();
            });
        };
        _agent.StatusChanged += s => OnUi(() =>
        {
            ShowStatus(s);
            // The update check is fire-and-forget and runs only on a transition into Online.
            // _wasOffline starts false, so the first Online after launch does not trigger it.
            if (s == AgentStatus.Online && _wasOffline) _ = CheckForUpdate();
            _wasOffline = s != AgentStatus.Online;
        });
        // Start and end go through ShowSession, which may show a toast. A change in the people on
        // the session only refreshes the UI.
        _agent.SessionStarted += who => OnUi(() => ShowSession(who));
        _agent.SessionEnded += () => OnUi(() => ShowSession(null));
        _agent.SessionPeopleChanged += who => OnUi(() => ShowSessionCore(who));
        _agent.Notice += msg => OnUi(() => Toast.Show(msg));
        _agent.CustomerNotice += (title, text) => OnUi(() => Toast.ShowCorner(title, text, 8000));
        // One choice form per id. A repeated request for an open id is ignored. On closing, the
        // form removes itself from _choices and disposes, so a later request with the same id
        // opens a fresh form.
        _agent.MachineChoice += (id, actions, machines) => OnUi(() =>
        {
            if (_choices.ContainsKey(id)) return;
            var f = new MachineChoiceForm(id, actions, machines, _agent.Id, chosen => _agent.ChooseMachineAsync(id, chosen));
            f.FormClosed += (_, _) =>
            {
                _choices.Remove(id);
                f.Dispose();
            };
            _choices[id] = f;
            f.Show();
            f.Activate();
        });
        // Closing by id is a no-op when no form for that id is open.
        _agent.MachineChoiceClosed += id => OnUi(() =>
        {
            if (_choices.TryGetValue(id, out var f)) f.Close();
        });

        _lockTimer.Tick += (_, _) =>
        {
            // The banner follows the input guard on every 500 ms tick. It is only assigned when
            // the value changes, to avoid needless layout in the flow panel.
            var locked = LocalInputGuard.SwallowLocal;
            if (_lockBanner.Visible != locked) _lockBanner.Visible = locked;
            if (_activeWho != null && _sessionClock.IsRunning)
            {
                var e = _sessionClock.Elapsed;
                // Minutes are not wrapped at 60, so 75 minutes and 5 seconds show as "75:05". The
                // chip is updated only when the text actually changes.
                var text = $"Bağlı · {(int)e.TotalMinutes:00}:{e.Seconds:00}";
                if (_sessionChip.Text != text) _sessionChip.UpdateLabel(text);
            }
        };
        // The dark title bar is applied when the handle is created and again in Shown.
        HandleCreated += (_, _) => Theme.UseDarkTitleBar(this);
        // The start-minimized request is applied once, at Load, and then cleared so later loads
        // are unaffected.
        Load += (_, _) => { if (_startMinimized) { _startMinimized = false; WindowState = FormWindowState.Minimized; } };
        Shown += (_, _) =>
        {
            Theme.UseDarkTitleBar(this);
            // The fade-in runs only for a normal, fully opaque window shown in the taskbar.
            if (ShowInTaskbar && Opacity > 0.99 && WindowState != FormWindowState.Minimized) Theme.FadeIn(this);
            Startup();
        };
        // Only a Normal window is checked. A client area below 600 × 450 scaled px is taken as a
        // broken size and reset.
        Resize += (_, _) =>
        {
            if (WindowState != FormWindowState.Normal)
                return;
            if (ClientSize.Width < Theme.S(this, 600) || ClientSize.Height < Theme.S(this, 450))
                EnsureNormalSize(); // yalnız gerçekten küçülmüşte kurtar
        };
    }

    /// <summary>
    /// When starting hidden, the first request to show creates the handle so that BeginInvoke and
    /// OnUi work, keeps the form hidden, and queues Startup, because Shown will not fire. All later
    /// calls pass straight through.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Açılışta pencere hiç görünmeden çalışmaya başla
        if (value && _startHidden)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            BeginInvoke(new Action(Startup));
            return;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Runs once. It sets the Connecting status, hooks and starts the 5-minute update/disk timer,
    /// fires the first disk check without awaiting, then awaits the agent's run loop until it
    /// returns or is cancelled. One more update check follows the loop.
    /// </summary>
    private async void Startup()
    {
        if (_started) return;
        _started = true;
        ShowStatus(AgentStatus.Connecting);
        _updateTimer.Tick += async (_, _) => { await CheckForUpdate(); await CheckDisk(); };
        _ = CheckDisk();
        _updateTimer.Start();
        try { await _agent.RunAsync(_cts.Token); } catch (OperationCanceledException) { }
        await CheckForUpdate();
    }

    /// <summary>
    /// Paths that no longer exist are dropped, files over 1 GiB are skipped, and at most 10 of the
    /// rest are sent, awaiting each in turn. The toast picks its reason by case. With 12 small
    /// files, toSend is 10 and all is 12, so the count message is shown. With 3 files where one is
    /// 2 GB, toSend is 2 and the size message is shown.
    /// </summary>
    private async Task SendFiles(IEnumerable<string> paths)
    {
        var all = paths.Where(File.Exists).ToList();
        var toSend = all.Where(f => new FileInfo(f).Length <= MaxSendBytes).Take(MaxSendFiles).ToList();
        if (toSend.Count < all.Count)
            Toast.Show(all.Count > MaxSendFiles && toSend.Count == MaxSendFiles
                ? $"Bir seferde en fazla {MaxSendFiles} dosya gönderilebilir; ilk {MaxSendFiles} dosya gönderiliyor."
                : $"1 GB'tan büyük dosyalar gönderilemez; bunlar atlandı.");
        foreach (var file in toSend) await _agent.SendFileAsync(file);
    }

    private Task CheckDisk() => DiskWatch.CheckAsync(_cts.Token);

    /// <summary>
    /// True only when the window is visible, not minimized and is the application's active form. It
    /// decides whether an applied update runs muted.
    /// </summary>
    private bool OnScreen => Visible && WindowState != FormWindowState.Minimized && ActiveForm == this;

    /// <summary>
    /// Manual check from the tray. It is refused during a session and the menu item is disabled
    /// while running. Cancellation is left to propagate, other errors become a toast, and the item
    /// is restored unless the form was already disposed by the update's Close.
    /// </summary>
    private async Task CheckUpdateNow(ToolStripMenuItem item)
    {
        if (_agent.SessionActive)
        {
            Toast.Show("Destek oturumu sürerken güncelleme yapılmaz; oturum bitince tekrar deneyin.");
            return;
        }
        item.Enabled = false;
        item.Text = "Güncellemeler denetleniyor…";
        try
        {
            var exe = await _updater.DownloadIfNewerAsync(_cts.Token, allowPeek: false);
            if (exe == null) { Toast.Show($"Drabedor güncel (sürüm {Updater.Current})."); return; }
            // Oturum denetim sırasında başlarsa (çift tıklama) güncelleme oturumun ortasında yapılmasın
            if (_agent.SessionActive) return;
            Log.Write("Kullanıcı güncellemeyi elle başlattı.");
            _updater.Apply(exe, hidden: !Visible, muted: Visible && !OnScreen);
            _exiting = true;
            Close();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Toast.Show("Güncelleme denetlenemedi: " + e.Message);
        }
        finally
        {
            if (!item.IsDisposed) { item.Enabled = true; item.Text = "Güncellemeleri denetle"; }
        }
    }

    /// <summary>
    /// Oturum yokken yeni sürümü denetler; indirildiyse uygular ve kapanır.
    /// Denetim hatasında 2 dk sonra bir kez tekrar denenir.
    /// </summary>
    private async Task CheckForUpdate()
    {
        if (_agent.SessionActive) return; // oturum sırasında sunucuya hiç bağlanma — bant genişliği
        try
        {
            // Unlike the manual and pre-session paths, this automatic check passes allowPeek as
            // true.
            var exe = await _updater.DownloadIfNewerAsync(_cts.Token, allowPeek: true);
            if (exe == null)
            {
                // When no update is pending and no session is active, the agent's WarmMotorAsync
                // is started without awaiting, if MotorAllowed permits it.
                if (_agent.MotorAllowed && !_agent.SessionActive) _ = _agent.WarmMotorAsync();
                return;
            }
            // Yükleme süresince oturum (çift tıklama) başlayabilir — kapanma anında son kontrol
            if (_agent.SessionActive) return;
            _updater.Apply(exe, hidden: !Visible, muted: Visible && !OnScreen);
            _exiting = true;
            Close();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Write("Güncelleme kontrolü başarısız, 2 dk sonra tekrar: " + e.Message);
            // A failure while a retry is already scheduled only logs. The retry timer disposes
            // itself and clears the flag before checking again, so a new failure can schedule the
            // next retry.
            if (_retryPending) return;
            _retryPending = true;
            var retry = new Timer { Interval = 120_000 };
            retry.Tick += async (_, _) => { retry.Dispose(); _retryPending = false; await CheckForUpdate(); };
            retry.Start();
        }
    }

    /// <summary>
    /// Adds a notice strip under the two cards at y = 610, 824 px wide (872 - 2 × 24). The window
    /// grows by the strip's 40 px plus a 12 px bottom margin: 622 + 52 = 674.
    /// </summary>
    private void AddKvkkNotice()
    {
        var strip = new CardPanel { Location = new Point(Pad, 610), Size = new Size(824, 40), Radius = 12, HoverHighlight = true, Fill = Theme.PanelGlass };
        strip.Paint += (_, e) =>
        {
            // Kilit glifi dpi'ya göre ölçeklenir
            var gd = Theme.S(strip, 14);
            // Both the glyph size and its left inset are 14 px, scaled.
            var gs = Theme.S(strip, 14);
            Theme.DrawGlyph(e.Graphics, Theme.Glyph.Lock, new RectangleF(gs, (strip.Height - gd) / 2f, gd, gd), Theme.Brand2);
        };
        var text = new Label
        {
            Text = KvkkShort, AutoSize = false, AutoEllipsis = true,
            Location = new Point(34, 0), Size = new Size(strip.Width - 180, 40),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.Muted, Font = Theme.UiFont(8.5f), BackColor = Color.Transparent,
        };
        var more = new LinkLabel
        {
            Text = "Aydınlatma metni ›", AutoSize = true, Font = Theme.UiFont(8.5f, FontStyle.Bold),
            BackColor = Color.Transparent, LinkColor = Theme.Brand2, ActiveLinkColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        strip.Layout += (_, _) =>
        {
            var p = Theme.S(strip, 14);
            var gap = p + Theme.S(strip, 20);
            more.Location = new Point(strip.Width - more.PreferredWidth - p, (strip.Height - more.PreferredHeight) / 2);
            // The text starts 14 + 20 = 34 scaled px from the left, matching its initial x, and
            // stops before the right-aligned link. It never gets narrower than 120 px.
            text.SetBounds(gap, 0, Math.Max(Theme.S(strip, 120), more.Left - gap - p), strip.Height);
        };
        more.LinkClicked += (_, _) => ShowKvkk();
        strip.Controls.AddRange(new Control[] { text, more });
        Controls.Add(strip);
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 40 + 12);
    }

    /// <summary>
    /// Builds the full notice dialog with AutoScaleMode.None and scales every size by hand through
    /// S(). The card and window heights are derived from the wrapped body's final height after
    /// layout, then the dialog is fitted to the screen and shown modally.
    /// </summary>
    private void ShowKvkk()
    {
        using var dlg = new GdDialog
        {
            Text = "KVKK Aydınlatma Metni", Icon = Theme.AppIcon,

            BackColor = Theme.Bg, ForeColor = Theme.Text, Font = Theme.UiFont(10f),
            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            AutoScaleMode = AutoScaleMode.None,
        };
        int S(int px) => Theme.S(dlg, px);
        // Dialog width 560 and padding 24, both in scaled pixels.
        var W = S(560); var P = S(24);
        dlg.SuspendLayout();
        dlg.HandleCreated += (_, _) => Theme.UseDarkTitleBar(dlg);
        dlg.Paint += (_, e) => Theme.PaintAmbientGlow(e.Graphics, dlg.ClientRectangle);
        var bar = new Panel { Dock = DockStyle.Top, Height = S(56), BackColor = Theme.Panel };
        bar.Paint += (_, e) =>
        {
            // The brush width is clamped to at least 4, because LinearGradientBrush rejects a
            // zero-width rectangle, as a bar that is not yet laid out could have.
            using var accent = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(4, bar.Width), S(3)), Theme.Brand, Theme.Brand2, 0f);
            e.Graphics.FillRectangle(accent, 0, 0, bar.Width, S(3));
            var gSize = S(18);
            Theme.DrawGlyph(e.Graphics, Theme.Glyph.Lock, new RectangleF(P, (bar.Height - gSize) / 2f, gSize, gSize), Theme.Brand2);
            using var linePen = new Pen(Theme.Line);
            e.Graphics.DrawLine(linePen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
        };
        var tl = new Label
        {
            Text = "KVKK Aydınlatma Metni", AutoSize = true, Font = Theme.UiFont(13.5f, FontStyle.Bold),
            ForeColor = Color.White, Location = new Point(P + S(26), S(15)), BackColor = Color.Transparent,
        };
        bar.Controls.Add(tl);
        var card = new CardPanel { Location = new Point(P, S(72)), Size = new Size(W - 2 * P, S(240)), Radius = S(14), AccentTop = Theme.Blue };
        var body = new Label
        {
            Text = KvkkFull, AutoSize = true, MaximumSize = new Size(W - 2 * P - S(36), 0),
            ForeColor = Theme.Muted, Font = Theme.UiFont(9.5f), Location = new Point(S(18), S(16)), BackColor = Color.Transparent,
        };
        card.Controls.Add(body);
        var ok = Theme.MakeButton("Anladım", primary: true, size: new Size(S(136), S(40)), glyph: Theme.Glyph.Check);
        dlg.Controls.AddRange(new Control[] { bar, card, ok });
        dlg.ResumeLayout(true);
        // This must come after ResumeLayout(true), so the auto-sized body already has its wrapped
        // height. The card is the body's bottom plus 18 px. The button sits 18 px below the card,
        // and the client height ends P below the button.
        card.Size = new Size(W - 2 * P, body.Bottom + S(18));
        ok.Location = new Point(W - P - ok.Width, card.Bottom + S(18));
        ok.Click += (_, _) => dlg.Close();
        dlg.AcceptButton = ok;
        // Making the button both accept and cancel lets Enter and Esc close the dialog.
        dlg.CancelButton = ok;
        dlg.ClientSize = new Size(W, ok.Bottom + P);
        Theme.FitScreen(dlg);
        dlg.Shown += (_, _) => Theme.FadeIn(dlg);
        dlg.ShowDialog(this);
    }

    private static Label Caption(string text, int x, int y) => new()
    {
        Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Muted,
        Font = Theme.UiFont(8.5f, FontStyle.Bold), BackColor = Color.Transparent,
    };

    /// <summary>
    /// The label auto-sizes with a maximum width of Inner and unlimited height (0), so text wraps
    /// at 352 px.
    /// </summary>
    private static Label Wrapped(string text, int x, int y, Color color, Font? font = null) => new()
    {
        Text = text, Location = new Point(x, y), AutoSize = true, MaximumSize = new Size(Inner, 0),
        ForeColor = color, Font = font ?? Theme.UiFont(10f), BackColor = Color.Transparent,
    };

    /// <summary>
    /// One key/value row, 24 px tall. The key is at the left and the value is right-aligned on each
    /// layout. The value label is always the second child, which the ID change handler relies on.
    /// </summary>
    private static Control InfoRow(string key, string value, int y)
    {
        var row = new Panel { Location = new Point(Pad, y), Size = new Size(Inner, Pad), BackColor = Color.Transparent };
        row.Controls.Add(new Label
        {
            Text = key, AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UiFont(9.5f), Location = new Point(0, 2),
            BackColor = Color.Transparent,
        });
        var v = new Label { Text = value, AutoSize = true, ForeColor = Theme.Text, Font = Theme.UiFont(9.5f, FontStyle.Bold), BackColor = Color.Transparent };
        row.Controls.Add(v);
        row.Layout += (_, _) => v.Location = new Point(row.Width - v.Width, 2);
        return row;
    }

    /// <summary>
    /// Online is shown with the live indicator. Reconnecting has its own text, and any other
    /// status, including Connecting, shows the connecting text. The pill is repositioned with the
    /// same guard and formula as LayoutHeader, and the tray tooltip is updated too.
    /// </summary>
    private void ShowStatus(AgentStatus s)
    {
        switch (s)
        {
            case AgentStatus.Online: _status.Set("Sunucuya bağlı", Theme.Ok, live: true); break;
            case AgentStatus.Reconnecting: _status.Set("Yeniden bağlanıyor…", Theme.Warn); break;
            default: _status.Set("Bağlanıyor…", Theme.Warn); break;
        }
        if (WindowState != FormWindowState.Minimized
            && _status.Parent!.Width >= Theme.S(_status.Parent, 300))
            _status.Location = new Point(_status.Parent.Width - _status.Width - Theme.S(_status.Parent, Pad),
                (_status.Parent.Height - _status.Height) / 2);
        _tray.Text = s == AgentStatus.Online ? "Drabedor – Hazır" : "Drabedor – Bağlanıyor";
    }

    /// <summary>
    /// The last person who connected. It is kept after a session ends so a quick reconnect by the
    /// same person can be recognised.
    /// </summary>
    private string? _lastWho;

    private void ShowSession(string? who)
    {
        ShowSessionCore(who);
        // This is computed before _lastWho changes. If person A's session ends and A reconnects 40
        // s later, recentSame is true and no toast is shown. If B connects instead, or A returns
        // after more than a minute, the toast appears.
        var recentSame = who == _lastWho && DateTime.UtcNow - _lastEnded < TimeSpan.FromMinutes(1);
        if (who is null) { if (_lastWho != null) _lastEnded = DateTime.UtcNow; }
        else _lastWho = who;
        if (who != null && _tray != null && !recentSame) Toast.Show($"{who} ekranınıza bağlandı.");
    }

    /// <summary>Sadece arayüz güncellemesi — bildirim göstermez.</summary>
    private void ShowSessionCore(string? who)
    {
        // The clock restarts only on the idle-to-active transition. People-change updates during a
        // session keep it running, and any idle update resets it.
        var hasSession = who != null;
        if (hasSession && _activeWho == null) _sessionClock.Restart();
        else if (!hasSession) _sessionClock.Reset();
        _activeWho = who;
        // Oturum süresince geçen zaman canlı sayılır (zamanlayıcı her 0.5 sn etiketi günceller)
        var timer = hasSession ? $"Bağlı · {(int)_sessionClock.Elapsed.TotalMinutes:00}:{_sessionClock.Elapsed.Seconds:00}" : "Beklemede";
        _sessionChip.Set(timer, hasSession ? Theme.Brand2 : Theme.Muted, live: false, hasSession ? "Bağlı · 88:88" : null);
        // The chip is right-aligned in the session card after Set, which may have changed its
        // width.
        _sessionChip.Location = new Point(_sessionCard.Width - Theme.S(_sessionCard, Pad) - _sessionChip.Width, Theme.S(_sessionCard, 18));
        _sessionTitle.Text = hasSession ? "Ekranınız paylaşılıyor" : "Aktif oturum yok";
        _sessionWho.Text = who ?? "";
        _sessionWho.Visible = hasSession;
        _sessionText.Text = hasSession
            ? "Ekranınızı görüntüleyebilir ve kontrol edebilir. İstediğiniz an aşağıdan oturumu sonlandırabilirsiniz."
            : "Bir teknisyen bağlanmak istediğinde onay penceresi açılır. Siz kabul etmeden kimse bağlanamaz.";
        // The banner is hidden on every state change. If input is still swallowed, the lock timer
        // shows it again within 500 ms.
        _lockBanner.Visible = false;
        _endSession.Visible = hasSession;
        _sendFile.Visible = hasSession;
        _chat.Visible = hasSession;
        _sessionCard.Border = hasSession ? Theme.Brand : Theme.Line;
        _sessionCard.AccentTop = hasSession ? Theme.Brand2 : null;
        _sessionCard.ActiveGlow = false;
        _sessionCard.Invalidate();
        if (hasSession) _lockTimer.Start(); else _lockTimer.Stop();
    }

    // Mesai saatlerine göre canlı destek düğmesi: mesai dışında gri + açıklama
    private void LiveHours()
    {
        // Off-hours is decided by SupportForm.OffHours from local time. Outside hours the button
        // turns grey, shows two lines in a smaller font with a clock glyph, and both tooltips
        // explain that a request can still be left.
        var off = SupportForm.OffHours(DateTime.Now);
        _liveBtn.Tone = off
            ? (Color.FromArgb(55, 65, 85), Color.FromArgb(75, 85, 105))
            : Theme.LiveTone;
        _liveBtn.Text = off ? "Şu an mesai\nsaatleri dışındayız" : "Canlı Destek";
        _liveBtn.Font = off ? _liveOffFont : _liveFont;
        _liveBtn.GlyphIcon = off ? Theme.Glyph.Clock : Theme.Glyph.LiveChat;
        _liveTip.SetToolTip(_liveBtn, off ? OffHoursTip : "Bir temsilciyle hemen yazışarak görüşün");
        // The tray item may not exist yet, so its tooltip is set only when it does.
        if (_trayLive != null) _trayLive.ToolTipText = off ? OffHoursTip : "";
        _liveBtn.Invalidate();
    }

    /// <summary>
    /// For live support, an already open chat window is brought forward. Otherwise _liveOpening
    /// blocks parallel polls from repeated clicks, and the server is asked for an open request. A
    /// request with a positive id whose status is not "kapandi" or "iptal" opens the chat directly.
    /// Any other case shows the support dialog, and opens the chat if the dialog produced a request
    /// id.
    /// </summary>
    private async void OpenSupport(bool live = false)
    {
        if (live)
        {
            // Açıksa öne getir; değilse sunucuya sor — açık talep varsa yeni sorma, sohbeti aç
            if (LiveChatForm.BringOpen() || _liveOpening) return;
            _liveOpening = true;
            try
            {
                var open = await _agent.LiveChatPollAsync(0);
                if (open.TalepId > 0 && open.Durum is not ("kapandi" or "iptal"))
                {
                    LiveChatForm.ShowFor(_agent, open.TalepId);
                    return;
                }
            }
            finally { _liveOpening = false; }
        }
        using var dlg = new SupportForm(_agent, null, live);
        dlg.ShowDialog(this);
        if (dlg.LiveTalepId > 0) LiveChatForm.ShowFor(_agent, dlg.LiveTalepId);
    }

    private bool _liveOpening;

    private ModernButton _liveBtn = null!;
    private ToolStripMenuItem _trayLive = null!;
    private const string OffHoursTip = "Şu an mesai saatleri dışındayız ama yine de talep bırakabilirsiniz; ilk temsilcimiz sizinle görüşecektir.";

    private void OpenHelp()
    {
        using var dlg = new HelpForm(_agent, "");
        dlg.ShowDialog(this);
    }

    /// <summary>Önizleme için pencereyi ekran dışında açıp oturum arayüzünü çizer ve ekran görüntüsünü kaydeder.</summary>
    public void SavePreview(string path, string who)
    {
        // The tray icon and taskbar entry are hidden, and the form is moved far off screen at
        // -20000, -20000 so it can be drawn without appearing.
        _tray.Visible = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-20000, -20000);
        Show(); // ekran dışında: durum rozetindeki nabız simgesi WM_PAINT gerektiriyor
        ShowStatus(AgentStatus.Online);
        ShowSessionCore(who);
        _lockBanner.Visible = true;
        Application.DoEvents();
        ShowStatus(AgentStatus.Online); // DoEvents boyama sırasında rozet ofsete taşınıyor
        Application.DoEvents();
        // The whole window, including the non-client frame, is drawn into the bitmap. The offset
        // is the client area's origin relative to the window, so the crop keeps only the client
        // pixels before saving as PNG.
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
        var screenClient = RectangleToScreen(ClientRectangle);
        var offset = new Point(screenClient.Left - Left, screenClient.Top - Top); // gölgeyi at, saf istemci alanı
        using (var client = bmp.Clone(new Rectangle(offset, ClientSize), bmp.PixelFormat))
            client.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        _exiting = true; // kapatılınca tepsiye gizlenmesin
    }

    private Task<bool> AskConsent(string who, CancellationToken cancelled)
    {
        // Continuations run asynchronously, so the agent code awaiting the answer does not run
        // inline inside the UI callback that completes the task.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(() =>
        {
            using var prompt = new ConsentForm(who);
            // Gösterim bitmeden bağlantı iptal olursa pencere takılı kalmasın
            using var registration = cancelled.Register(() => OnUi(() =>
            {
                if (!prompt.IsDisposed) prompt.DialogResult = DialogResult.Cancel;
            }));
            // The answer is true only when the request was not cancelled and the user chose Yes.
            // If cancellation came first, the short-circuit means the prompt is never shown.
            tcs.TrySetResult(!cancelled.IsCancellationRequested && prompt.ShowDialog() == DialogResult.Yes);
        });
        return tcs.Task;
    }

    private void EnsureNormalSize()
    {
        // The scaled default client size, 872 × 674, is the constructor's size after the notice
        // strip was added.
        int w = Theme.S(this, 872), h = Theme.S(this, 674);
        if (ClientSize.Width != w || ClientSize.Height != h) ClientSize = new Size(w, h);
    }

    /// <summary>
    /// Open machine-choice forms keyed by request id, so that MachineChoiceClosed can find and
    /// close them.
    /// </summary>
    private readonly Dictionary<string, MachineChoiceForm> _choices = new();
    private void ShowWindow([CallerLineNumber] int from = 0)
    {
        // A log entry is written only when a hidden window becomes visible.
        if (!Visible) Log.Write($"Pencere açıldı (satır {from}).");
        ShowInTaskbar = true;
        Show();
        // The window is restored from minimized, repaired if it is below the minimum size, the
        // dark title bar is reapplied, and the form is brought to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (ClientSize.Width < Theme.S(this, 600) || ClientSize.Height < Theme.S(this, 450)) EnsureNormalSize();
        Theme.UseDarkTitleBar(this);
        Activate();
    }
    /// <summary>
    /// Actions posted after disposal are dropped. From other threads the action is queued with
    /// BeginInvoke and the caller does not wait. On the UI thread it runs immediately.
    /// </summary>
    private void OnUi(Action a)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(a); else a();
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close without _exiting cancels the close and hides to the tray. The balloon hint
        // appears once per run. Any other close reason, or a close with _exiting set, cancels
        // _cts, removes the tray icon and lets the form close.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _tray.ShowBalloonTip(3000, "Drabedor", "Drabedor arka planda çalışmaya devam ediyor.", ToolTipIcon.Info);
                _trayHintShown = true;
            }
            return;
        }
        _cts.Cancel();
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The tray icon, the token source and the update, lock and header timers are disposed
        // along with the form.
        if (disposing) { _tray.Dispose(); _cts.Dispose(); _updateTimer.Dispose(); _lockTimer.Dispose(); _headerAnim.Dispose(); }
        base.Dispose(disposing);
    }
}
