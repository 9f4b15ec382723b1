using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SIPSorcery.Net;

namespace Drabedor.Agent.Session;

/// <summary>
/// H264 RTP gönderimi (RFC 6184). Üç şey için gerekli:
///   - Büyük NAL'lar MTU'nun üstünde: FU-A ile parçala (RFC 6184 5.8).
///   - Paket aralar: bütün bir kareyi art arda basmak yerine hıza göre yayar.
///   - Kayıpta tamamla: aynı sıra no ve zaman damgasıyla yeniden basılır.
/// </summary>
internal sealed class H264Pacer
{
    private readonly RTCPeerConnection _pc;
    private const int Mtu = 1150; // parça başına en fazla bu
    private uint _timestamp;
    private ushort _seq;

    /// <summary>Sıra numarası → tasnif; tamamlama isteği gelince buradan basılır.</summary>
    private const int Kept = 1024;
    private readonly (ushort Seq, byte[]? Rtp, uint Ts, int Marker)[] _sent;

    /// <summary>GD_DROP=N: sıra numarası N'in katı olan paketleri göndermez (test için kayıp taklidi).</summary>
    private static readonly int Drop = int.TryParse(Environment.GetEnvironmentVariable("GD_DROP"), out var d) ? d : 0;

    /// <summary>Tamamlama isteği arka planda gelir ve gönderim aynı anda akar.</summary>
    private readonly object _wire = new();

    public H264Pacer(RTCPeerConnection pc)
    {
        _pc = pc;
        _timestamp = (uint)new Random().Next();
        _seq = (ushort)new Random().Next();
        PayloadType = 102;
        _sent = new (ushort, byte[]?, uint, int)[Kept];
    }

    public int PayloadType { get; set; }

    /// <summary>Tek bir kare: damga ilerler, parçalar paket paket akar. Sonuncusu M biti taşır.</summary>
    public void Send(byte[] accessUnit, uint duration, int paceKbps)
    {
        _timestamp += duration;
        var pkts = Packetize(accessUnit);

        var sw = Stopwatch.StartNew();
        long spent = 0;
        for (var i = 0; i < pkts.Count; i++)
        {
            var marker = i == pkts.Count - 1 ? 1 : 0;
            ushort seq;
            lock (_wire)
            {
                seq = _seq++;
                _sent[seq % Kept] = (seq, pkts[i], _timestamp, marker);   // kayda daha önce giriyor—GD_DROP ölen pakete de açmalı
                if (Drop > 0 && seq % Drop == 0) continue;
                _pc.SendRtpRaw(SDPMediaTypesEnum.video, pkts[i], _timestamp, marker, PayloadType, seq);
            }

            spent += pkts[i].Length;
            // Ne kadar olduysa o kadar gönderilmiş sayılsın, sonra uyutma ölçekleri düzeltsin.
            var wait = spent * 8.0 / paceKbps - sw.Elapsed.TotalMilliseconds;
            if (marker == 0 && wait >= 2) Thread.Sleep((int)wait);
        }
    }

    /// <summary>Eksik paketleri yeniden bas.</summary>
    public int Resend(ushort pid, ushort blp)
    {
        var n = 0;
        for (var bit = 0; bit <= 16; bit++)
        {
            if (bit > 0 && (blp >> (bit - 1) & 1) == 0) continue;
            var seq = (ushort)(pid + bit);
            lock (_wire)
            {
                var e = _sent[seq % Kept];
                if (e.Rtp == null || e.Seq != seq) continue;
                _pc.SendRtpRaw(SDPMediaTypesEnum.video, e.Rtp, e.Ts, e.Marker, PayloadType, seq);
                n++;
            }
        }
        return n;
    }

    /// <summary>NAL'ı RFC 6184 paketlerine böl (hepsi <c>Mtu</c> içinde).</summary>
    public static List<byte[]> Packetize(byte[] au)
    {
        var byMtu = new List<byte[]>();
        foreach (var (p, n) in NalUnits(au))
        {
            if (n <= Mtu)
            {
                var pkt = new byte[n];
                Buffer.BlockCopy(au, p, pkt, 0, n);
                byMtu.Add(pkt);
                continue;
            }

            // FU-A (RFC 6184 5.8): NAL başlığının NRI'si göstergeye, türü FU başlığına gider,
            // gövdenin geri kalanı iki baytlık başlığın arkasına. S/E bitleri ilk ve son parçayı işaretler.
            var nalByte = au[p];
            var fuInd = (byte)((nalByte & 0xE0) | 28);
            var q = p + 1;
            var end = p + n;
            var first = true;
            while (q < end)
            {
                var take = Math.Min(Mtu - 2, end - q);
                var pkt = new byte[take + 2];
                pkt[0] = fuInd;
                pkt[1] = (byte)((first ? 0x80 : 0) | (q + take == end ? 0x40 : 0) | (nalByte & 0x1F));
                Buffer.BlockCopy(au, q, pkt, 2, take);
                byMtu.Add(pkt);
                q += take;
                first = false;
            }
        }
        return byMtu;
    }

    /// <summary>Annex B kareyi NAL'lara ayır (başlangıç, uzunluk).</summary>
    private static IEnumerable<(int Start, int Length)> NalUnits(byte[] b)
    {
        int i = 0, nalStart = -1;
        while (i + 2 < b.Length)
        {
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1)
            {
                if (nalStart >= 0) yield return Trim(b, nalStart, i);
                nalStart = i + 3;
                i += 3;
            }
            else i++;
        }
        if (nalStart >= 0 && nalStart < b.Length) yield return (nalStart, b.Length - nalStart);
        else if (nalStart < 0 && b.Length > 0) yield return (0, b.Length); // 00 00 01 yok: kareyi tek NAL say
    }

    /// <summary>Sonraki başlangıç kodunun önündeki sıfırları NAL'a katma.</summary>
    private static (int Start, int Length) Trim(byte[] b, int start, int next)
    {
        var end = next;
        while (end > start && b[end - 1] == 0) end--;
        return (start, end - start);
    }
}
