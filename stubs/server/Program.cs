// Stand-in for the Drabedor server, the technician's console and the Zenrenix live-support desk.
// The real server commands other machines and is not rebuilt: this one keeps its state in memory, answers the
// agent's calls (POST /agent/{action}, long poll GET /agent/poll) and lets a person play the other side with
// small HTTP calls (curl): /admin/* for the server's pushes, /desk/* for the support desk, /tech/* for the
// technician. The technician's end of the WebRTC session runs here, through the SIPSorcery stand-in.
// Usage: mono DrabedorServer.exe PORT [VERSION EXE]   (bound to 127.0.0.1)
using System.Net;
using System.Text;
using System.Text.Json;
using SIPSorcery.Net;

namespace Drabedor.Server;

public sealed class StubServer : IDisposable
{
    public static void Main(string[] args)
    {
        using var server = new StubServer(int.Parse(args[0]), args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
        Console.WriteLine($"Drabedor stand-in server on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    private sealed class Agent
    {
        public string Id = "", Name = "", AnyDesk = "";
        public bool? Team;
        public readonly List<object> Events = new();
        public DateTime Seen;
    }

    private sealed class Talep
    {
        public int No;
        public string Agent = "", Durum = "acik";
        public bool Live;
        public JsonElement Form;
        public readonly List<object> Mesajlar = new();
    }

    private sealed class Choice { public string Req = "", Agent = ""; public string? Chosen; public bool Closed; }

    /// <summary>The technician's end of a session.</summary>
    private sealed class Tech
    {
        public string Sid = "", Agent = "", State = "asked";
        public List<string> People = new();
        public RTCPeerConnection? Pc;
        public RTCDataChannel? Control, Files;
        public readonly List<string> Log = new();
        public readonly List<string> Received = new();
        public MemoryStream? Incoming;
        public string IncomingName = "";
    }

    private readonly HttpListener _http = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Agent> _agents = new();
    private readonly List<Talep> _talepler = new();
    private readonly Dictionary<string, Choice> _choices = new();
    private readonly Dictionary<string, Tech> _techs = new();
    private readonly string? _version, _exe;
    private readonly string _receivedDir = Path.Combine(Path.GetTempPath(), "drabedor-tech");
    private int _next;

    public StubServer(int port, string? version = null, string? exe = null)
    {
        _version = version;
        _exe = exe;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        lock (_gate) foreach (var t in _techs.Values) t.Pc?.close();
        _http.Close();
    }

    private void Accept()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(c));
        }
    }

    private void Handle(HttpListenerContext c)
    {
        try
        {
            var body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            // curl sends Turkish letters as raw UTF-8 bytes, which HttpListener reads as Latin-1: escape them back to %XX.
            var raw = Encoding.GetEncoding(28591).GetBytes(c.Request.RawUrl!).SkipWhile(b => b != '?').Skip(1);
            var q = System.Web.HttpUtility.ParseQueryString(string.Concat(raw.Select(b => b < 0x80 ? ((char)b).ToString() : $"%{b:X2}")));
            var path = c.Request.Url!.AbsolutePath.TrimEnd('/');
            if (path == "/agent/download" && _exe != null)
            {
                var bytes = File.ReadAllBytes(_exe);
                c.Response.ContentLength64 = bytes.Length;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
                return;
            }
            var json = path.StartsWith("/agent/") && path != "/agent/poll" && path != "/agent/version" && body.Length > 0
                ? JsonDocument.Parse(body.ToArray()).RootElement : default;
            var answer = path switch
            {
                "/agent/poll" => Poll(q["id"] ?? ""),
                "/agent/version" => new { version = _version ?? "0.0" },
                var p when p.StartsWith("/agent/") => AgentCall(p.Substring(7), json),
                var p when p.StartsWith("/admin/") => Admin(p.Substring(7), q),
                var p when p.StartsWith("/desk/") => Desk(p.Substring(6), q),
                var p when p.StartsWith("/tech/") => Technician(p.Substring(6), q, body.ToArray()),
                _ => null,
            };
            var text = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer ?? new { error = "not found" }));
            c.Response.StatusCode = answer == null ? 404 : 200;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(text, 0, text.Length);
        }
        catch (Exception ex)
        {
            try
            {
                c.Response.StatusCode = 400;
                var text = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = ex.Message }));
                c.Response.OutputStream.Write(text, 0, text.Length);
            }
            catch (Exception) { } // yanıt çoktan kapanmış
        }
        try { c.Response.Close(); } catch (Exception) { }
    }

    private void Push(string agent, object e)
    {
        lock (_gate)
        {
            if (!_agents.TryGetValue(agent, out var a)) throw new InvalidOperationException("unknown agent " + agent);
            a.Events.Add(e);
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Long poll: the agent's queued events, waiting up to 20 s for one.</summary>
    private object Poll(string id)
    {
        lock (_gate)
        {
            if (!_agents.TryGetValue(id, out var a)) throw new InvalidOperationException("not registered");
            var until = DateTime.UtcNow.AddSeconds(20);
            for (var left = until - DateTime.UtcNow; a.Events.Count == 0 && left > TimeSpan.Zero; left = until - DateTime.UtcNow)
                Monitor.Wait(_gate, left);
            a.Seen = DateTime.UtcNow;
            var events = a.Events.ToArray();
            a.Events.Clear();
            return events;
        }
    }

    private object? AgentCall(string action, JsonElement j)
    {
        string S(string name) => j.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var id = S("id");
        if (action == "offer") return Answer(_techs[S("sid")], S("sdp"));
        lock (_gate)
        {
            switch (action)
            {
                case "register":
                    if (!_agents.TryGetValue(id, out var a))
                    {
                        a = new Agent { Id = id.Length > 0 ? id : new Random().Next(100_000_000, 999_999_999).ToString() };
                        _agents[a.Id] = a;
                    }
                    a.Name = S("name");
                    a.AnyDesk = S("anydesk");
                    a.Seen = DateTime.UtcNow;
                    return new
                    {
                        id = a.Id, motor = true,
                        usual = new Dictionary<string, string[]> { ["Market"] = ["terazi", "açılmıyor", "yazarkasa"], ["Zirai"] = ["fatura", "stok"] },
                    };
                case "team":
                    _agents[id].Team = j.GetProperty("ok").GetBoolean();
                    return new { ok = true };
                case "choose":
                    var ch = _choices[S("req")];
                    var ok = !ch.Closed && ch.Chosen == null;
                    if (ok) ch.Chosen = S("chosen");
                    return new { ok };
                case "support":
                    var t = new Talep { No = 1000 + ++_next, Agent = id, Live = j.GetProperty("live").GetBoolean(), Form = j.Clone() };
                    _talepler.Add(t);
                    Console.WriteLine($"talep #{t.No} ({(t.Live ? "canlı" : "destek")}): {j.GetRawText()}");
                    return new { talepId = t.No };
                case "support-open":
                    return new { open = _talepler.Any(x => x.No == j.GetProperty("talep").GetInt32() && x.Durum == "acik") };
                case "live":
                    var n = j.GetProperty("talep").GetInt32();
                    var live = n == 0 ? _talepler.LastOrDefault(x => x.Agent == id && x.Live && x.Durum == "acik") : _talepler.FirstOrDefault(x => x.No == n);
                    return live == null ? new { talepId = 0, durum = "", mesajlar = Array.Empty<object>() }
                        : new { talepId = live.No, durum = live.Durum, mesajlar = live.Mesajlar.ToArray() };
                case "live-send":
                    _talepler.First(x => x.No == j.GetProperty("talep").GetInt32()).Mesajlar.Add(new { from = "customer", text = S("text") });
                    return new { ok = true };
                case "consent":
                    var tech = _techs[S("sid")];
                    tech.State = j.GetProperty("ok").GetBoolean() ? "accepted" : j.TryGetProperty("update", out _) ? "updating" : "refused";
                    return new { ok = true };
                case "end":
                    var ended = _techs[S("sid")];
                    ended.State = "ended";
                    ended.Pc?.close();
                    return new { ok = true };
            }
        }
        return null;
    }

    private object? Admin(string action, System.Collections.Specialized.NameValueCollection q)
    {
        var id = q["id"] ?? "";
        switch (action)
        {
            case "agents":
                lock (_gate) return _agents.Values.Select(a => new { a.Id, a.Name, a.AnyDesk, a.Team, online = DateTime.UtcNow - a.Seen < TimeSpan.FromSeconds(30) }).ToArray();
            case "notice": Push(id, new { t = "notice", text = q["text"] }); return new { ok = true };
            case "customer": Push(id, new { t = "customer", title = q["title"], text = q["text"] }); return new { ok = true };
            case "team":
                lock (_gate) _agents[id].Team = null;
                Push(id, new { t = "team", admin = q["admin"] });
                return new { ok = true };
            case "choice":
                var req = "wa" + Interlocked.Increment(ref _next);
                string name;
                lock (_gate) { _choices[req] = new Choice { Req = req, Agent = id }; name = _agents[id].Name; }
                Push(id, new { t = "choice", req, actions = q["actions"] ?? "yedek al", machines = new[] { new { id = "pc-" + req, ad = q["other"] ?? "KASA-2" }, new { id, ad = name } } });
                return new { req };
            case "choice-close":
                Choice c;
                lock (_gate) { c = _choices[q["req"] ?? ""]; c.Closed = true; }
                Push(c.Agent, new { t = "choice-closed", req = c.Req });
                return new { ok = true };
            case "choice-state":
                lock (_gate) { var x = _choices[q["req"] ?? ""]; return new { x.Chosen, x.Closed }; }
        }
        return null;
    }

    private object? Desk(string action, System.Collections.Specialized.NameValueCollection q)
    {
        lock (_gate)
        {
            if (action == "talepler")
                return _talepler.Select(t => new { t.No, t.Live, t.Durum, form = t.Form, mesajlar = t.Mesajlar.ToArray() }).ToArray();
            var talep = _talepler.First(t => t.No == int.Parse(q["talep"] ?? "0"));
            switch (action)
            {
                case "write": talep.Mesajlar.Add(new { from = "desk", text = q["text"] }); return new { ok = true };
                case "close": talep.Durum = "kapandi"; return new { ok = true };
                case "cancel": talep.Durum = "iptal"; return new { ok = true };
            }
        }
        return null;
    }

    private object? Technician(string action, System.Collections.Specialized.NameValueCollection q, byte[] body)
    {
        if (action == "connect")
        {
            var tech = new Tech { Sid = "s" + Interlocked.Increment(ref _next), Agent = q["id"] ?? "", People = { q["who"] ?? "Teknisyen" } };
            lock (_gate) _techs[tech.Sid] = tech;
            Push(tech.Agent, new { t = "connect", sid = tech.Sid, who = tech.People[0], ice = Array.Empty<object>() });
            return new { sid = tech.Sid };
        }
        Tech t;
        lock (_gate) t = _techs[q["sid"] ?? ""];
        object Send(object m)
        {
            t.Control!.send(JsonSerializer.Serialize(m));
            return new { ok = true };
        }
        switch (action)
        {
            case "status":
                lock (t.Log) return new { t.State, t.People, log = t.Log.ToArray(), received = t.Received.ToArray() };
            case "withdraw": Push(t.Agent, new { t = "cancel", sid = t.Sid }); return new { ok = true };
            case "join":
                t.People.Add(q["who"] ?? "Teknisyen");
                Push(t.Agent, new { t = "people", sid = t.Sid, who = string.Join(", ", t.People) });
                return new { ok = true };
            case "end":
                t.State = "ended";
                Push(t.Agent, new { t = "end", sid = t.Sid });
                return new { ok = true };
            case "bye":
                Send(new { t = "bye" });
                t.State = "ended";
                return new { ok = true };
            case "chat": return Send(new { t = "chat", text = q["text"] });
            case "control": return Send(JsonDocument.Parse(body).RootElement);
            case "ls": return SendFiles(t, new { t = "ls", path = q["path"] ?? "" });
            case "dl": return SendFiles(t, new { t = "dl", path = q["path"] });
            case "get": return SendFiles(t, new { t = "get", i = int.Parse(q["i"] ?? "0") });
            case "cancel": return SendFiles(t, new { t = "cancel" });
            case "send":
                // The file towards the agent: fs, chunks, fe (abort=1: fx halfway; size=N: announce another size)
                var abort = q["abort"] == "1";
                SendFiles(t, new { t = "fs", name = q["name"] ?? "dosya", size = long.Parse(q["size"] ?? body.Length.ToString()), clip = q["clip"] == "1", dir = q["dir"], rel = q["rel"], last = q["last"] == "1" });
                var len = abort ? body.Length / 2 : body.Length;
                for (var off = 0; off < len; off += 16384) t.Files!.send(body, off, Math.Min(16384, len - off));
                return SendFiles(t, new { t = abort ? "fx" : "fe" });
        }
        return null;
    }

    private static object SendFiles(Tech t, object m)
    {
        t.Files!.send(JsonSerializer.Serialize(m));
        return new { ok = true };
    }

    /// <summary>The technician answers the agent's offer: connects, records what arrives on the channels.</summary>
    private object Answer(Tech t, string sdp)
    {
        var pc = t.Pc = new RTCPeerConnection();
        var ready = new CountdownEvent(2);
        pc.ondatachannel += ch =>
        {
            if (ch.label == "control") t.Control = ch; else t.Files = ch;
            ch.onmessage += (_, proto, data) => Received(t, ch.label, proto, data);
            ready.Signal();
        };
        pc.onconnectionstatechange += s => { if (s == RTCPeerConnectionState.disconnected && t.State != "ended") t.State = "gone"; };
        pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp });
        ready.Wait(TimeSpan.FromSeconds(5));
        t.State = "connected";
        Push(t.Agent, new { t = "answer", sid = t.Sid, sdp = pc.createAnswer().sdp });
        return new { ok = true };
    }

    private void Received(Tech t, string channel, DataChannelPayloadProtocols proto, byte[] data)
    {
        lock (t.Log)
        {
            if (proto == DataChannelPayloadProtocols.WebRTC_Binary) { t.Incoming?.Write(data, 0, data.Length); return; }
            var text = Encoding.UTF8.GetString(data);
            var m = JsonDocument.Parse(text).RootElement;
            switch (m.GetProperty("t").GetString())
            {
                case "fs":
                    t.Incoming = new MemoryStream();
                    t.IncomingName = m.GetProperty("name").GetString()!;
                    break;
                case "fe":
                    Directory.CreateDirectory(Path.Combine(_receivedDir, t.Sid));
                    var path = Path.Combine(_receivedDir, t.Sid, t.IncomingName);
                    File.WriteAllBytes(path, t.Incoming!.ToArray());
                    t.Received.Add(path);
                    t.Incoming = null;
                    break;
                case "fx": t.Incoming = null; break;
                case "bye": t.State = "ended"; break;
            }
            t.Log.Add(channel + ": " + text);
        }
    }
}
