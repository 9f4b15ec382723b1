using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.Input;
using Drabedor.Agent.UI;
using SIPSorcery.Net;

namespace Drabedor.Agent.Session;

/// <summary>Kodlayıcıların oturumun çağırdığı ortak yüzü.</summary>
internal interface IVideoEncoder
{
    byte[]? Encode(byte[] bgra, int stride);
    void ForceKeyFrame();
    void SetBitrate(uint kbps);
    byte[]? TakeLate();
    bool KeyFrameIgnored { get; }
}

/// <summary>
/// Bir uzak destek oturumu: teknisyenle WebRTC bağlantısı, "control" (giriş, kalite, sohbet) ve
/// "files" (FileTransfer) veri kanalları, ekran görüntüsü akışı. Oturum boyunca bilgisayar uyumaz.
/// </summary>
internal sealed class RemoteSession
{
    private readonly AgentService _agent;
    private readonly RTCPeerConnection _pc;
    private readonly string _who;
    private RTCDataChannel? _control;
    private ChatForm? _chat;
    private QualityPreset _preset = QualityPreset.Balanced;
    private IVideoEncoder? _encoder;
    private H264Pacer? _pacer;
    private volatile bool _keyFrame;
    private int _closed;

    public RemoteSession(string sid, string who, IceServer[] ice, AgentService agent)
    {
        Sid = sid;
        _who = who;
        _agent = agent;
        _pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = ice.Select(s => new RTCIceServer { urls = string.Join(",", s.Urls), username = s.Username, credential = s.Credential }).ToList(),
        });
        KeepAwake.Acquire();
    }

    public string Sid { get; }
    public FileTransfer Files { get; private set; } = null!;
    public event Action? Started;
    public event Action? Ended;

    /// <summary>Kanalları açar ve teklifi (SDP) döner; yanıt sunucu üzerinden Answer ile gelir.</summary>
    public async Task<string> OfferAsync()
    {
        _control = await _pc.createDataChannel("control");
        Files = new FileTransfer(await _pc.createDataChannel("files"), new ClipboardSync());
        Files.FileReceived += _agent.RaiseNotice;
        _control.onmessage += OnControl;
        _pc.onconnectionstatechange += state =>
        {
            if (state == RTCPeerConnectionState.connected)
            {
                _agent.OnUi(() => Started?.Invoke());
                new Thread(VideoLoop) { IsBackground = true, Name = "Video" }.Start();
            }
            else if (state is RTCPeerConnectionState.disconnected or RTCPeerConnectionState.failed or RTCPeerConnectionState.closed)
                Close();
        };
        var offer = _pc.createOffer();
        await _pc.setLocalDescription(offer);
        return offer.sdp;
    }

    public void Answer(string sid, string sdp)
    {
        if (sid == Sid) _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
    }

    public void SendControl(object message)
    {
        try { if (_control?.readyState == RTCDataChannelState.open) _control.send(JsonSerializer.Serialize(message)); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { Log.Write("Kontrol mesajı gönderilemedi: " + ex.Message); }
    }

    private void OnControl(RTCDataChannel channel, DataChannelPayloadProtocols proto, byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var m = doc.RootElement;
            bool On() => m.GetProperty("on").GetBoolean();
            switch (m.GetProperty("t").GetString())
            {
                case "bye": Close(); break;
                case "chat":
                    var text = m.GetProperty("text").GetString() ?? "";
                    _agent.OnUi(() => ShowChat().Add(_who, text));
                    break;
                case "key": case "mouse": InputHandler.Handle(m); break;
                case "lock": LocalInputGuard.SwallowLocal = On(); break;
                case "keyframe": _keyFrame = true; break;
                case "nack": _pacer?.Resend(m.GetProperty("pid").GetUInt16(), m.GetProperty("blp").GetUInt16()); break;
                case "cursor": case "gpu": CaptureSetting(m.GetProperty("t").GetString()!, On()); break;
                case "quality":
                    _preset = QualityPreset.FromKey(m.GetProperty("key").GetString() ?? "");
                    _encoder?.SetBitrate(_preset.Kbps);
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Log.Write("Kontrol mesajı okunamadı: " + ex.Message);
        }
        catch (TypeInitializationException ex) // ekranı yakalanamayan yerde ScreenCapture açılamaz
        {
            Log.Write("Ekran ayarı uygulanamadı: " + ex.GetBaseException().Message);
        }
    }

    private static void CaptureSetting(string what, bool on)
    {
        if (what == "cursor") ScreenCapture.DrawCursor = on;
        else ScreenCapture.UseGpu = on;
    }

    /// <summary>Sohbet penceresini açar (UI iş parçacığında çağrılır).</summary>
    public ChatForm ShowChat()
    {
        if (_chat == null || _chat.IsDisposed)
            _chat = new ChatForm("Sohbet – " + _who, text =>
            {
                SendControl(new { t = "chat", text });
                _chat?.Add("Siz", text);
            });
        _chat.Show();
        _chat.Activate();
        return _chat;
    }

    /// <summary>Ekranı ön ayarın hızında yakalar, kodlar ve gönderir; ekran yakalanamazsa oturum görüntüsüz sürer.</summary>
    private void VideoLoop()
    {
        ScreenCapture capture;
        try { capture = new ScreenCapture(Screen.PrimaryScreen.Bounds, _preset.MaxWidth, _preset.SmoothScaling); }
        catch (Exception ex)
        {
            Log.Write("Ekran yakalanamıyor, oturum görüntüsüz sürüyor: " + ex.GetBaseException().Message);
            return;
        }
        try
        {
            var encoder = NewEncoder(capture);
            var frame = new byte[capture.Stride * capture.Height];
            var clock = Stopwatch.StartNew();
            while (_closed == 0)
            {
                var due = clock.ElapsedMilliseconds + 1000 / _preset.Fps;
                if (encoder.KeyFrameIgnored) encoder = NewEncoder(capture);
                if (_keyFrame) { _keyFrame = false; encoder.ForceKeyFrame(); }
                if (capture.Capture() && !capture.Unchanged)
                {
                    Marshal.Copy(capture.Bits, frame, 0, frame.Length);
                    SendFrame(encoder.Encode(frame, capture.Stride));
                }
                SendFrame(encoder.TakeLate());
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        catch (Exception ex) { Log.Write("Görüntü akışı durdu: " + ex.Message); }
        finally
        {
            (_encoder as IDisposable)?.Dispose();
            capture.Dispose();
        }
    }

    /// <summary>Donanım H.264 varsa onu, yoksa VP8 kodlayıcıyı kurar (eskisi kapatılır).</summary>
    private IVideoEncoder NewEncoder(ScreenCapture c)
    {
        (_encoder as IDisposable)?.Dispose();
        _pacer = null;
        if (H264Encoder.HardwareAvailable)
        {
            try
            {
                _encoder = new H264Encoder(c.Width, c.Height, _preset.Fps, _preset.Kbps);
                _pacer = new H264Pacer(_pc);
                return _encoder;
            }
            catch (Exception ex) { Log.Write("H.264 kodlayıcı açılamadı, VP8 ile devam: " + ex.Message); }
        }
        return _encoder = new ScreenEncoder(c.Width, c.Height, _preset.Kbps, _preset.MaxQuantizer);
    }

    private void SendFrame(byte[]? frame)
    {
        if (frame is not { Length: > 0 } || _pc.connectionState != RTCPeerConnectionState.connected) return;
        var duration = 90000u / (uint)_preset.Fps;
        if (_pacer != null) _pacer.Send(frame, duration, (int)_preset.Kbps * 2);
        else _pc.SendVideo(duration, frame);
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        Files?.Dispose();
        _pc.close();
        KeepAwake.Release();
        LocalInputGuard.SwallowLocal = false;
        _agent.OnUi(() =>
        {
            _chat?.Close();
            Ended?.Invoke();
        });
    }
}
