/*
 * A WinForms panel for finding which serial port a scale is connected to and seeing what it sends.
 * Listen opens one SerialPort and keeps it in _sp. Its DataReceived handler reads on the serial
 * thread and hands the cleaned text to the UI thread through BeginInvoke. ScanAsync opens each
 * port in turn for up to about 800 ms and logs which ports deliver bytes, using _scanCts both as
 * the "scan running" flag and as the cancel switch. Busy and FillPorts read _sp and _scanCts to
 * decide what is usable, so those fields must be set or cleared before either is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Drabedor.Agent.UI;

/// <summary>
/// Terazi testi — bilgisayara takılı terazinin hangi COM portuna bağlı olduğunu ve ne gönderdiğini
/// göstermek içindir. Seçilen port dinlenebilir ya da tüm portlar sırayla taranıp veri gelen port bulunabilir.
/// </summary>
sealed class ScaleTestPanel : Panel
{
    /// <summary>
    /// Baud rates offered in the drop-down; 9600 is preselected, and Baud falls back to 9600 when
    /// nothing parses.
    /// </summary>
    static readonly string[] Bauds = { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" };

    /// <summary>
    /// Scale factor for all layout sizes; K multiplies and rounds, so with _k = 1.25, K(28) gives
    /// 35 pixels.
    /// </summary>
    readonly float _k;
    readonly ComboBox _port;
    readonly ComboBox _baud;
    readonly Button _test;
    readonly Button _stop;
    readonly Button _scan;
    readonly Button _refresh;
    readonly Label _status;
    readonly Label _value;
    readonly Label _valueHint;
    readonly ListBox _log;

    /// <summary>
    /// Non-null only while a single port is being listened to; FillPorts, ScanAsync and Busy all
    /// branch on it.
    /// </summary>
    SerialPort? _sp;
    /// <summary>
    /// Non-null only while a scan runs; the scan button's handler checks it to decide between
    /// cancelling and starting.
    /// </summary>
    CancellationTokenSource? _scanCts;

    int K(float v) => (int)Math.Round(v * _k);

    public ScaleTestPanel(float k)
    {
        _k = k;
        BackColor = Theme.Bg;
        DoubleBuffered = true;

        var P = K(28);
        var title = new Label
        {
            Text = "Terazi kontrol et",
            AutoSize = true, Font = Theme.UiFont(18f, FontStyle.Bold), ForeColor = Color.White,
            Location = new Point(P - K(2), K(24)),
        };
        var sub = new Label
        {
            Text = "Terazinin bağlı olduğu portu seçip dinleyin; teraziden gelen veri aşağıda canlı " +
                   "görünür. Port bilinmiyorsa \"Tüm portları tara\" ile veri gelen portu bulun.",
            AutoSize = true, MaximumSize = new Size(K(900), 0), ForeColor = Theme.Muted,
            Font = Theme.UiFont(10f, FontStyle.Regular), Location = new Point(P, K(66)),
        };

        var y = K(124);
        _port = Combo(K(150)); _port.Location = new Point(P, y + K(22));
        _baud = Combo(K(120)); _baud.Location = new Point(_port.Right + K(12), y + K(22));
        _baud.Items.AddRange(Bauds); _baud.SelectedItem = "9600";
        var l1 = Caption("COM PORT", P, y);
        var l2 = Caption("BAUD HIZI", _baud.Left, y);

        _refresh = Theme.MakeButton("Yenile", false, new Size(K(90), K(34))); _refresh.Location = new Point(_baud.Right + K(12), y + K(20));
        _test = Theme.MakeButton("Dinle", true, new Size(K(110), K(38))); _test.Location = new Point(P, y + K(70));
        _stop = Theme.MakeButton("Durdur", false, new Size(K(110), K(38))); _stop.Location = new Point(_test.Right + K(10), y + K(70));
        _stop.Enabled = false;
        _scan = Theme.MakeButton("Tüm portları tara", false, new Size(K(190), K(38))); _scan.Location = new Point(_stop.Right + K(10), y + K(70));
        _scan.BackColor = Color.FromArgb(22, 101, 52); _scan.FlatAppearance.MouseOverBackColor = Theme.Ok;

        _value = new Label
        {
            Text = "—", AutoSize = false, Location = new Point(P, y + K(140)), Size = new Size(K(560), K(84)),
            Font = new Font("Consolas", 34f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Theme.Card, TextAlign = ContentAlignment.MiddleCenter,
        };
        _valueHint = new Label
        {
            Text = "SON GELEN VERİ", AutoSize = true, ForeColor = Theme.Muted,
            Font = Theme.UiFont(8.5f, FontStyle.Bold), Location = new Point(P, y + K(118)),
        };
        _status = new Label
        {
            Text = "Henüz dinlenmiyor.", AutoSize = true, ForeColor = Theme.Muted,
            Font = Theme.UiFont(10f, FontStyle.Bold), Location = new Point(P, y + K(236)),
        };
        _log = new ListBox
        {
            Location = new Point(P, y + K(266)), BorderStyle = BorderStyle.None,
            BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Consolas", 10f),
            IntegralHeight = false, HorizontalScrollbar = true,
        };
        // Width is clamped between K(400) and K(980); with _k = 1, P = 28 and Width = 1200, the
        // result is min(1144, 980) = 980. The log takes the remaining height, but never less than
        // K(120).
        Resize += (_, _) =>
        {
            var w = Math.Max(K(400), Math.Min(Width - 2 * P, K(980)));
            _log.Size = new Size(w, Math.Max(K(120), Height - _log.Top - K(24)));
            _value.Width = w;
            sub.MaximumSize = new Size(w, 0);
        };

        Controls.AddRange(new Control[] { title, sub, l1, l2, _port, _baud, _refresh, _test, _stop, _scan,
                                          _valueHint, _value, _status, _log });

        _refresh.Click += (_, _) => FillPorts();
        _test.Click += (_, _) => Listen();
        _stop.Click += (_, _) => { StopListening(); Status("Durduruldu.", Theme.Muted); };
        // One button both starts and stops a scan, because ScanAsync relabels it and re-enables it
        // while the scan runs.
        _scan.Click += async (_, _) => { if (_scanCts != null) _scanCts.Cancel(); else await ScanAsync(); };
        FillPorts();
    }

    Label Caption(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UiFont(8.5f, FontStyle.Bold), Location = new Point(x, y),
    };

    ComboBox Combo(int w) => new()
    {
        Width = w, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
        BackColor = Theme.Card, ForeColor = Color.White, Font = Theme.UiFont(11f, FontStyle.Regular),
    };

    void FillPorts()
    {
        // Refreshing is skipped while a port is open or a scan runs, so the selected port cannot
        // change underneath them.
        if (_sp != null || _scanCts != null) return;
        var cur = _port.SelectedItem as string;
        // Sorting by length first puts COM2 before COM10, which a plain string sort would reverse.
        var ports = SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray();
        _port.Items.Clear();
        _port.Items.AddRange(ports);
        // The previous choice survives a refresh if that port still exists; otherwise the first
        // port is selected.
        if (cur != null && ports.Contains(cur)) _port.SelectedItem = cur;
        else if (ports.Length > 0) _port.SelectedIndex = 0;
        Status(ports.Length == 0 ? "Bu bilgisayarda COM port bulunamadı. Terazinin kablosunu kontrol edin."
                                 : $"{ports.Length} port bulundu: {string.Join(", ", ports)}",
               ports.Length == 0 ? Theme.Warn : Theme.Muted);
    }

    int Baud => int.TryParse(_baud.SelectedItem as string, out var b) && b > 0 ? b : 9600;

    void Listen()
    {
        var port = _port.SelectedItem as string;
        if (port == null) { Status("Önce bir port seçin.", Theme.Warn); return; }
        try
        {
            // Opens the port as 8 data bits, no parity, one stop bit, at the chosen baud.
            _sp = new SerialPort(port, Baud, Parity.None, 8, StopBits.One) { ReadTimeout = 500 };
            _sp.DataReceived += OnData;
            _sp.Open();
            Line($"--- {port} açıldı ({Baud} baud), dinleniyor ---");
            Status($"{port} dinleniyor; veri bekleniyor…", Theme.Muted);
            Busy(listening: true);
        }
        catch (Exception e)
        {
            Status("Port açılamadı: " + e.Message + (e is UnauthorizedAccessException ? " (Zenrenix açıksa portu o kullanıyor olabilir; Zenrenix'u kapatıp deneyin.)" : ""), Theme.Danger);
            // Cleans up a port object that was created but failed to open, and re-enables the
            // controls, since Busy(true) was never reached.
            StopListening();
        }
    }

    // Seri port iş parçacığında çağrılır; okunan veri arayüz iş parçacığına aktarılır.
    void OnData(object? sender, SerialDataReceivedEventArgs e)
    {
        string data;
        try
        {
            // Takes a local copy because StopListening on the UI thread may set _sp to null while
            // this runs.
            var sp = _sp;
            if (sp == null || !sp.IsOpen) return;
            data = sp.ReadExisting();
        }
        catch { return; }
        if (string.IsNullOrEmpty(data) || IsDisposed || !IsHandleCreated) return;
        // BeginInvoke does not block the serial thread. The catch covers the window handle being
        // destroyed between the check above and this call.
        try { BeginInvoke(new Action(() => Received(data))); }
        catch (InvalidOperationException) { }
    }

    void Received(string data)
    {
        var temiz = Temiz(data);
        if (temiz.Length == 0 || IsDisposed) return;
        Line(temiz);
        // Only the last 28 characters are shown; a 40-character reading displays characters 13 to
        // 40.
        _value.Text = temiz.Length > 28 ? temiz.Substring(temiz.Length - 28) : temiz;
        _value.ForeColor = Theme.Ok;
        Status("Veri geliyor: terazi bu porttan okunuyor.", Theme.Ok);
    }

    /// <summary>
    /// Removes CR, turns LF into a space, drops other control characters, then trims; "12.5\r\n"
    /// becomes "12.5".
    /// </summary>
    static string Temiz(string s) => new string(s.Replace("\r", "").Replace("\n", " ").Where(c => !char.IsControl(c)).ToArray()).Trim();

    void StopListening()
    {
        if (_sp != null)
        {
            // The handler is detached before Close so no further OnData calls arrive. Errors are
            // swallowed so that Dispose and the null reset still happen.
            try { _sp.DataReceived -= OnData; if (_sp.IsOpen) _sp.Close(); } catch { }
            _sp.Dispose();
            _sp = null;
        }
        // Guarded because this also runs from Dispose, when the buttons may already be gone.
        if (!IsDisposed) Busy(listening: false);
    }

    void Busy(bool listening)
    {
        // Listen and the port settings come back only when neither a listen nor a scan is active.
        _test.Enabled = !listening && _scanCts == null;
        _stop.Enabled = listening;
        _port.Enabled = _baud.Enabled = _refresh.Enabled = !listening && _scanCts == null;
        _scan.Enabled = !listening;
    }

    /// <summary>Her COM portunu sırayla kısa süre dinler; veri gelen portları listeler ve ilkini seçer.</summary>
    async Task ScanAsync()
    {
        // Scanning and listening both need exclusive access to ports, so a scan is refused while a
        // port is open.
        if (_sp != null) { Status("Önce dinlemeyi durdurun.", Theme.Warn); return; }
        var ports = SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray();
        if (ports.Length == 0) { Status("Taranacak COM port bulunamadı.", Theme.Warn); return; }

        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        _scan.Text = "Taramayı durdur"; _scan.BackColor = Theme.Danger;
        // _scanCts is already set, so Busy disables Listen, the combos and refresh; the scan
        // button is then re-enabled to act as the stop button.
        Busy(listening: false); _scan.Enabled = true;
        Line($"=== Tarama başladı ({ports.Length} port, {Baud} baud) ===");

        var found = new List<string>();
        try
        {
            foreach (var port in ports)
            {
                ct.ThrowIfCancellationRequested();
                Status($"{port} deneniyor…", Theme.Muted);
                SerialPort? sp = null;
                try
                {
                    sp = new SerialPort(port, Baud, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
                    sp.Open();
                    // En fazla 8 × 100 ms bekle; ilk gelen veri yeterli.
                    string? sample = null;
                    // Polls up to eight times and stops at the first bytes. A failed read still
                    // counts as data, with an empty sample.
                    for (var i = 0; i < 8 && sample == null; i++)
                    {
                        // When cancelled, the delay throws OperationCanceledException. The inner
                        // catch rethrows it, and the finally below still closes this port.
                        await Task.Delay(100, ct);
                        if (sp.BytesToRead > 0)
                        {
                            try { sample = sp.ReadExisting(); } catch { sample = ""; }
                        }
                    }
                    if (sample != null)
                    {
                        found.Add(port);
                        Line("✓ " + port + ": VERİ GELDİ " + Temiz(sample));
                        _value.Text = port;
                        _value.ForeColor = Theme.Ok;
                    }
                    else Line(port + ": veri gelmedi.");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Line(port + ": açılamadı (" + ex.Message + ")"); }
                finally
                {
                    // Each port is closed and disposed before the next is tried, so at most one
                    // scan port is open at a time.
                    try { if (sp?.IsOpen ?? false) sp.Close(); } catch { }
                    sp?.Dispose();
                }
            }
            Status(found.Count > 0 ? "Veri gelen port: " + string.Join(", ", found)
                                   : "Hiçbir porttan veri gelmedi. Terazi açık ve kablosu takılı mı?",
                   found.Count > 0 ? Theme.Ok : Theme.Warn);
            Line(found.Count > 0 ? "=== Bitti. Veri gelen: " + string.Join(", ", found) + " ===" : "=== Bitti. Veri gelen port yok. ===");
            // The first responding port is selected, so pressing Listen next uses it directly.
            if (found.Count > 0 && !IsDisposed) _port.SelectedItem = found[0];
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                Line("--- Tarama durduruldu ---");
                Status("Tarama durduruldu.", Theme.Muted);
            }
        }
        finally
        {
            // _scanCts is cleared before Busy is called so the listen controls are re-enabled.
            _scanCts?.Dispose();
            _scanCts = null;
            if (!IsDisposed)
            {
                _scan.Text = "Tüm portları tara";
                _scan.BackColor = Color.FromArgb(22, 101, 52);
                Busy(listening: false);
            }
        }
    }

    void Status(string text, Color c)
    {
        _status.Text = text;
        _status.ForeColor = c;
    }

    void Line(string text)
    {
        _log.Items.Add($"[{DateTime.Now:HH:mm:ss}] {text}");
        // Keeps at most 2000 entries by dropping the oldest.
        if (_log.Items.Count > 2000) _log.Items.RemoveAt(0);
        // Scrolls so the newest entry is visible.
        _log.TopIndex = _log.Items.Count - 1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels a running scan; its pending delay then throws, and the IsDisposed checks in
            // ScanAsync skip the UI updates.
            _scanCts?.Cancel();
            StopListening();
            // These two Consolas fonts were created by this panel, so it disposes them here.
            _value.Font.Dispose();
            _log.Font.Dispose();
        }
        base.Dispose(disposing);
    }
}
