using Drabedor.Agent.Core;
using Drabedor.Agent.Input;
using Drabedor.Agent.Session;
using SIPSorcery.Net;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>Video encoding and sending, colour conversion, quality, input and the local lock.</summary>
public class MediaTests
{
    private static byte[] Frame(int w, int h, int shift) =>
        Enumerable.Range(0, w * h * 4).Select(i => (byte)(i % 4 == 3 ? 255 : (i / 4 % w + i / 4 / w * 3 + shift) * (i % 4 + 1))).ToArray();

    [Fact]
    public void Vp8KeyFramesAtStartAndWhenForced()
    {
        using var e = new ScreenEncoder(64, 48, 500, 34);
        bool Key(byte[] f) => f.Length > 0 && (f[0] & 1) == 0; // VP8 frame tag: bit 0 clear on key frames
        Assert.True(Key(e.Encode(Frame(64, 48, 0), 64 * 4)));
        Assert.False(Key(e.Encode(Frame(64, 48, 1), 64 * 4)));
        Assert.False(Key(e.Encode(Frame(64, 48, 2), 64 * 4)));
        e.ForceKeyFrame();
        Assert.True(Key(e.Encode(Frame(64, 48, 3), 64 * 4)));
        e.SetBitrate(900);
        Assert.False(Key(e.Encode(Frame(64, 48, 4), 64 * 4)));
    }

    [Fact]
    public void H264PacketsAndResendOfWhatANackNames()
    {
        var small = new byte[] { 0x67, 1, 2, 3 };
        var big = new byte[3000];
        big[0] = 0x65;
        var au = new byte[] { 0, 0, 0, 1 }.Concat(small).Concat(new byte[] { 0, 0, 0, 1 }).Concat(big).ToArray();
        var pkts = H264Pacer.Packetize(au);
        Assert.Equal(small, pkts[0]);                      // start codes trimmed, single NAL
        Assert.Equal(4, pkts.Count);                       // 3000 bytes: three FU-A parts
        Assert.Equal(new byte[] { 0x7C, 0x85 }, pkts[1].Take(2));   // FU indicator (NRI 3, type 28), S bit + type 5
        Assert.Equal(0x45, pkts[3][1]);                    // E bit on the last part
        Assert.All(pkts, p => Assert.True(p.Length <= 1150));
        Assert.Equal(big.Skip(1), pkts.Skip(1).SelectMany(p => p.Skip(2)));

        using var agent = new RTCPeerConnection();
        using var tech = new RTCPeerConnection();
        var got = new List<ushort>();
        tech.OnRtpPacketReceived += (_, p) => { lock (got) got.Add(p.SequenceNumber); };
        tech.setRemoteDescription(agent.createOffer());
        Assert.True(Pump(() => agent.connectionState == RTCPeerConnectionState.connected));
        var pacer = new H264Pacer(agent);
        pacer.Send(au, 3000, 5000);
        Assert.True(Pump(() => { lock (got) return got.Count == 4; }));
        var first = got[0];
        Assert.Equal(2, pacer.Resend(first, 0b10)); // the first and the third
        Assert.True(Pump(() => { lock (got) return got.Count == 6; }));
        Assert.Equal(new[] { first, (ushort)(first + 2) }, got.Skip(4));
    }

    [Fact]
    public unsafe void ColourConversionOnKnownPixels()
    {
        // 2x2 block: white, black / red, blue (BGRA)
        var bgra = new byte[] { 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 255, 255, 255, 0, 0, 255 };
        var i420 = new byte[6];
        ScreenEncoder.BgraToI420(bgra, 2, 2, 8, i420);
        Assert.Equal(new byte[] { 235, 16, 82, 41, 146, 151 }, i420); // BT.601: Y of each pixel, U and V of the block
        var nv12 = new byte[6];
        fixed (byte* d = nv12) H264Encoder.BgraToNv12(bgra, 2, 2, 8, d);
        Assert.Equal(i420, nv12);                                     // one block: U then V, interleaved
    }

    [Fact]
    public void QualityPresetsByKey()
    {
        Assert.Same(QualityPreset.Speed, QualityPreset.FromKey("speed"));
        Assert.Same(QualityPreset.Balanced, QualityPreset.FromKey("balanced"));
        Assert.Same(QualityPreset.Quality, QualityPreset.FromKey("quality"));
        Assert.Same(QualityPreset.Balanced, QualityPreset.FromKey("ultra"));
    }

    [Fact]
    public void TechnicianInputBecomesWindowsInput()
    {
        var v = Native.KeyInput("KeyV", down: true);
        Assert.Equal((Native.INPUT_KEYBOARD, (ushort)0x56, 0u), (v.type, v.u.ki.wVk, v.u.ki.dwFlags));
        var ctrl = Native.KeyInput("ControlRight", down: false);
        Assert.Equal((ushort)0xA3, ctrl.u.ki.wVk);
        Assert.Equal(Native.KEYEVENTF_KEYUP | Native.KEYEVENTF_EXTENDEDKEY, ctrl.u.ki.dwFlags);
        Assert.Equal((ushort)0x70, Native.Vk("F1"));
        Assert.Equal((ushort)0x35, Native.Vk("Digit5"));
        Assert.Equal((ushort)0, Native.Vk("Unidentified"));

        var right = InputHandler.Mouse(0.5, 0.25, "down", 2, 0);
        Assert.Equal((Native.INPUT_MOUSE, 32768, 16384), (right.type, right.u.mi.dx, right.u.mi.dy));
        Assert.Equal(0x1u | 0x8000 | 0x4000 | 0x8, right.u.mi.dwFlags);             // move, absolute, virtual desk, right down
        Assert.Equal(0x1u | 0x8000 | 0x4000 | 0x4, InputHandler.Mouse(2, -1, "up", 0, 0).u.mi.dwFlags); // left up
        var wheel = InputHandler.Mouse(0, 0, "wheel", 0, -120).u.mi;
        Assert.Equal((-120, 0x1u | 0x8000 | 0x4000 | 0x800), (wheel.mouseData, wheel.dwFlags));
    }

    [Fact]
    public void LockShowsTheBannerAndTheSessionGoesOnWithoutScreen()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        Assert.Contains("Ekran yakalanamıyor, oturum görüntüsüz sürüyor", File.ReadAllText(Path.Combine(AgentPaths.DataDir, "agent.log")));
        var banner = Field<System.Windows.Forms.Control>(d.Main, "_lockBanner");
        d.Tech("control", "sid=" + sid, "{\"t\":\"lock\",\"on\":true}");
        Assert.True(Pump(() => LocalInputGuard.SwallowLocal && banner.Visible));
        d.Tech("control", "sid=" + sid, "{\"t\":\"quality\",\"key\":\"speed\"}");
        d.Tech("control", "sid=" + sid, "{\"t\":\"lock\",\"on\":false}");
        Assert.True(Pump(() => !LocalInputGuard.SwallowLocal && !banner.Visible));
        d.Tech("chat", $"sid={sid}&text=hala+burada");
        Assert.True(Pump(() => System.Windows.Forms.Application.OpenForms.OfType<Drabedor.Agent.UI.ChatForm>().Any()));
    }
}
