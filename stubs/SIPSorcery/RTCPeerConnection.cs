// Stand-in for SIPSorcery's WebRTC stack (SIPSorcery.Net), which NuGet does not serve here.
// Only what the agent and the stand-in technician call. No ICE, DTLS or SCTP: the offer's SDP carries
// a loopback TCP address; the answering side connects to it, and data-channel messages and RTP packets
// travel over that one connection as frames [kind:1][channel:2][length:4][payload].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio, video, application }
public enum DataChannelPayloadProtocols { WebRTC_String = 51, WebRTC_Binary_Partial = 52, WebRTC_Binary = 53 }
public enum RTCDataChannelState { connecting, open, closing, closed }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCSdpType { offer, answer }

public sealed class RTCIceServer
{
    public string urls = "";
    public string? username;
    public string? credential;
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers = new();
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public sealed class RTPPacket
{
    public ushort SequenceNumber;
    public uint Timestamp;
    public int MarkerBit;
    public int PayloadType;
    public byte[] Payload = Array.Empty<byte>();
}

public sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;
    internal readonly ushort Id;
    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;
    public ulong bufferedAmount { get; internal set; }
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;
    public event Action? onopen;
    public event Action? onclose;

    internal RTCDataChannel(RTCPeerConnection pc, ushort id, string label)
    {
        _pc = pc;
        Id = id;
        this.label = label;
    }

    public void send(string message) => _pc.Write(2, Id, Encoding.UTF8.GetBytes(message), 0, -1);
    public void send(byte[] data) => send(data, 0, data.Length);
    public void send(byte[] data, int offset, int count) => _pc.Write(3, Id, data, offset, count);
    public void close() => _pc.Write(5, Id, Array.Empty<byte>(), 0, 0);

    internal void Opened() { readyState = RTCDataChannelState.open; onopen?.Invoke(); }
    internal void Closed()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
    internal void Received(DataChannelPayloadProtocols proto, byte[] data) => onmessage?.Invoke(this, proto, data);
}

public sealed class RTCPeerConnection : IDisposable
{
    private const string Marker = "a=x-tcp:";
    private readonly object _wire = new();
    private readonly Dictionary<ushort, RTCDataChannel> _channels = new();
    private TcpListener? _listener;
    private TcpClient? _tcp;
    private Stream? _stream;
    private ushort _nextId = 1;

    public RTCConfiguration Configuration { get; }
    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    public RTCPeerConnection(RTCConfiguration? configuration = null) => Configuration = configuration ?? new RTCConfiguration();

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        RTCDataChannel ch;
        lock (_channels) { ch = new RTCDataChannel(this, _nextId++, label); _channels[ch.Id] = ch; }
        if (_stream != null) Announce(ch);
        return Task.FromResult(ch);
    }

    /// <summary>Opens a loopback port and names it in the SDP; the answering side connects to it.</summary>
    public RTCSessionDescriptionInit createOffer()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _listener.BeginAcceptTcpClient(ar =>
        {
            try { Attach(_listener.EndAcceptTcpClient(ar)); }
            catch (Exception) { }
            finally { _listener.Stop(); }
        }, null);
        SetState(RTCPeerConnectionState.connecting);
        var ep = (IPEndPoint)_listener.LocalEndpoint;
        return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = $"v=0\r\n{Marker}{ep.Address}:{ep.Port}\r\n" };
    }

    public RTCSessionDescriptionInit createAnswer() =>
        new() { type = RTCSdpType.answer, sdp = "v=0\r\n" };

    public Task setLocalDescription(RTCSessionDescriptionInit description) => Task.CompletedTask;

    /// <summary>An offer's address is connected to; an answer needs nothing (the offer side accepts).</summary>
    public void setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (description.type != RTCSdpType.offer) return;
        var line = Array.Find(description.sdp.Split('\n'), l => l.StartsWith(Marker))
            ?? throw new InvalidOperationException("SDP has no address");
        var addr = line.Substring(Marker.Length).Trim();
        var colon = addr.LastIndexOf(':');
        SetState(RTCPeerConnectionState.connecting);
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Parse(addr.Substring(0, colon)), int.Parse(addr.Substring(colon + 1)));
        Attach(tcp);
    }

    public void SendRtpRaw(SDPMediaTypesEnum media, byte[] payload, uint timestamp, int markerBit, int payloadType, ushort seqNum)
    {
        var b = new byte[payload.Length + 8];
        b[0] = (byte)(seqNum >> 8); b[1] = (byte)seqNum;
        BitConverter.GetBytes(timestamp).CopyTo(b, 2);
        b[6] = (byte)markerBit; b[7] = (byte)payloadType;
        payload.CopyTo(b, 8);
        Write(4, (ushort)media, b, 0, b.Length);
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        SendRtpRaw(SDPMediaTypesEnum.video, sample, durationRtpUnits, 1, 96, 0);

    public void close()
    {
        lock (_wire) { _stream?.Dispose(); _tcp?.Close(); _stream = null; }
        try { _listener?.Stop(); } catch (SocketException) { }
        Drop(RTCPeerConnectionState.closed);
    }

    public void Dispose() => close();

    private void Attach(TcpClient tcp)
    {
        tcp.NoDelay = true;
        lock (_wire) { _tcp = tcp; _stream = tcp.GetStream(); }
        SetState(RTCPeerConnectionState.connected);
        List<RTCDataChannel> mine;
        lock (_channels) mine = new List<RTCDataChannel>(_channels.Values);
        foreach (var ch in mine) Announce(ch);
        new Thread(Read) { IsBackground = true, Name = "RTC" }.Start();
    }

    private void Announce(RTCDataChannel ch)
    {
        var name = Encoding.UTF8.GetBytes(ch.label);
        Write(1, ch.Id, name, 0, name.Length);
        ch.Opened();
    }

    internal void Write(byte kind, ushort id, byte[] data, int offset, int count)
    {
        if (count < 0) count = data.Length - offset;
        lock (_wire)
        {
            if (_stream == null) throw new InvalidOperationException("not connected");
            var head = new byte[7];
            head[0] = kind; head[1] = (byte)(id >> 8); head[2] = (byte)id;
            BitConverter.GetBytes(count).CopyTo(head, 3);
            _stream.Write(head, 0, 7);
            _stream.Write(data, offset, count);
        }
    }

    private void Read()
    {
        var s = _stream!;
        try
        {
            var head = new byte[7];
            while (true)
            {
                Fill(s, head);
                var id = (ushort)(head[1] << 8 | head[2]);
                var data = new byte[BitConverter.ToInt32(head, 3)];
                Fill(s, data);
                RTCDataChannel? ch;
                lock (_channels) _channels.TryGetValue(id, out ch);
                switch (head[0])
                {
                    case 1:
                        ch = new RTCDataChannel(this, id, Encoding.UTF8.GetString(data));
                        lock (_channels) _channels[id] = ch;
                        ch.Opened();
                        ondatachannel?.Invoke(ch);
                        break;
                    case 2: ch?.Received(DataChannelPayloadProtocols.WebRTC_String, data); break;
                    case 3: ch?.Received(DataChannelPayloadProtocols.WebRTC_Binary, data); break;
                    case 4:
                        var p = new RTPPacket
                        {
                            SequenceNumber = (ushort)(data[0] << 8 | data[1]), Timestamp = BitConverter.ToUInt32(data, 2),
                            MarkerBit = data[6], PayloadType = data[7], Payload = new byte[data.Length - 8],
                        };
                        Buffer.BlockCopy(data, 8, p.Payload, 0, p.Payload.Length);
                        OnRtpPacketReceived?.Invoke((SDPMediaTypesEnum)id, p);
                        break;
                    case 5: ch?.Closed(); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        Drop(RTCPeerConnectionState.disconnected);
    }

    private static void Fill(Stream s, byte[] b)
    {
        for (int got = 0, n; got < b.Length; got += n)
            if ((n = s.Read(b, got, b.Length - got)) <= 0) throw new IOException("closed");
    }

    private void Drop(RTCPeerConnectionState state)
    {
        if (connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.disconnected) return;
        List<RTCDataChannel> all;
        lock (_channels) all = new List<RTCDataChannel>(_channels.Values);
        foreach (var ch in all) ch.Closed();
        SetState(state);
    }

    private void SetState(RTCPeerConnectionState s)
    {
        if (connectionState == s) return;
        connectionState = s;
        onconnectionstatechange?.Invoke(s);
    }
}
