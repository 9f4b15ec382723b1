using System.Net.Http;
using System.Text;
using System.Text.Json;
using Drabedor.Agent.Session;

namespace Drabedor.Agent.Core;

/// <summary>Destek talebinin sonucu: talep numarası (oluşmadıysa 0), hata metni ve durum.</summary>
internal sealed record TalepResult(int TalepId, string? Hatamesaj = null, string? Durum = null, JsonElement[]? Mesajlar = null);

/// <summary>
/// Drabedor sunucusuyla bağlantı: kayıt, uzun yoklama (long poll) ile sunucunun bildirimleri,
/// destek talepleri ve uzak oturumun başlatılması. Protokol düz HTTP + JSON:
/// POST {sunucu}/agent/{işlem}, bildirimler GET {sunucu}/agent/poll?id=... ile gelir.
/// </summary>
internal sealed class AgentService
{
    private readonly AgentConfig _config;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(40) };
    private readonly Dictionary<string, CancellationTokenSource> _pendingConsent = new();
    private RemoteSession? _session;
    private SynchronizationContext? _ui;

    public AgentService(AgentConfig config)
    {
        _config = config;
        Id = State.Id ?? "";
        AnyDeskId = AnyDesk.ReadId();
    }

    public string Id { get; private set; }
    public string? AnyDeskId { get; private set; }
    public bool MotorAllowed { get; private set; }
    public EvvotiaProbe.Profile? Profile => EvvotiaProbe.ReadProfile();
    public bool SessionActive => _session != null;

    public static bool TeamDevice => State.Team;
    public static int LastTalepId => State.TalepId;
    public static DateTime? LastTalepAt => State.TalepAt;

    public event Action<string>? IdChanged;
    public event Action<string?>? AnyDeskIdChanged;
    public event Action<AgentStatus>? StatusChanged;
    public event Action<string>? Notice;
    public event Action<string, string>? CustomerNotice;
    public event Action? TeamChanged;
    public event Action<string, string, List<WaMachine>>? MachineChoice;
    public event Action<string>? MachineChoiceClosed;
    public event Action<string>? SessionStarted;
    public event Action<string?>? SessionPeopleChanged;
    public event Action? SessionEnded;

    public Func<string, Task<bool>>? TeamEnrollHandler { get; set; }
    public Func<string, CancellationToken, Task<bool>>? ConsentHandler { get; set; }
    public Func<Task<Action?>>? UpdateBeforeSession { get; set; }

    /// <summary>Sunucuya kaydolur, bildirimleri yoklar; bağlantı koparsa yeniden bağlanır.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        _ui = SynchronizationContext.Current;
        var status = AgentStatus.Connecting;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RegisterAsync(ct);
                if (status != AgentStatus.Online) StatusChanged?.Invoke(status = AgentStatus.Online);
                while (true)
                {
                    var events = await GetAsync($"/agent/poll?id={Uri.EscapeDataString(Id)}", ct);
                    foreach (var e in events.EnumerateArray()) Dispatch(e.Clone());
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                Log.Write("Sunucu bağlantısı: " + ex.Message);
                if (status != AgentStatus.Reconnecting) StatusChanged?.Invoke(status = AgentStatus.Reconnecting);
                await Task.Delay(3000, ct);
            }
        }
        ct.ThrowIfCancellationRequested();
    }

    private async Task RegisterAsync(CancellationToken ct)
    {
        var anyDesk = AnyDesk.ReadId();
        if (anyDesk != AnyDeskId) { AnyDeskId = anyDesk; AnyDeskIdChanged?.Invoke(anyDesk); }
        var r = await PostAsync("register", new { id = Id, name = Environment.MachineName, anydesk = AnyDeskId, version = Updater.Current.ToString() }, ct);
        var id = r.GetProperty("id").GetString()!;
        if (id != Id)
        {
            Id = id;
            State.Id = id;
            State.Save();
            IdChanged?.Invoke(id);
        }
        MotorAllowed = r.TryGetProperty("motor", out var m) && m.GetBoolean();
        if (r.TryGetProperty("usual", out var usual) && usual.ValueKind == JsonValueKind.Object)
            HelpCatalog.SetUsual(usual.EnumerateObject().ToDictionary(p => p.Name,
                p => p.Value.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()));
    }

    private void Dispatch(JsonElement e)
    {
        string S(string name) => e.GetProperty(name).GetString() ?? "";
        switch (S("t"))
        {
            case "notice": Notice?.Invoke(S("text")); break;
            case "customer": CustomerNotice?.Invoke(S("title"), S("text")); break;
            case "team": _ = EnrollAsync(S("admin")); break;
            case "choice":
                MachineChoice?.Invoke(S("req"), S("actions"), e.GetProperty("machines").Deserialize<List<WaMachine>>()!);
                break;
            case "choice-closed": MachineChoiceClosed?.Invoke(S("req")); break;
            case "connect":
                var ice = e.TryGetProperty("ice", out var list) ? list.Deserialize<IceServer[]>(Json)! : [];
                _ = ConnectAsync(S("sid"), S("who"), ice);
                break;
            case "cancel":
                lock (_pendingConsent)
                    if (_pendingConsent.TryGetValue(S("sid"), out var cts)) cts.Cancel();
                break;
            case "answer": _session?.Answer(S("sid"), S("sdp")); break;
            case "people": if (_session?.Sid == S("sid")) SessionPeopleChanged?.Invoke(S("who")); break;
            case "end": if (_session?.Sid == S("sid")) _ = EndSessionAsync(notify: false); break;
        }
    }

    private async Task EnrollAsync(string admin)
    {
        var ok = TeamEnrollHandler != null && await TeamEnrollHandler(admin);
        try
        {
            await PostAsync("team", new { id = Id, ok }, CancellationToken.None);
            if (ok) SetTeam(true);
        }
        catch (HttpRequestException ex) { Log.Write("Ekip yanıtı gönderilemedi: " + ex.Message); }
    }

    /// <summary>Ekip cihazı iznini açar/kapatır ve sunucuya bildirir.</summary>
    public async Task SetTeamAsync(bool on)
    {
        SetTeam(on);
        try { await PostAsync("team", new { id = Id, ok = on }, CancellationToken.None); }
        catch (HttpRequestException ex) { Log.Write("Ekip izni sunucuya bildirilemedi: " + ex.Message); }
    }

    private void SetTeam(bool on)
    {
        State.Team = on;
        State.Save();
        TeamChanged?.Invoke();
    }

    public async Task<bool> ChooseMachineAsync(string requestId, string chosen)
    {
        try { return (await PostAsync("choose", new { id = Id, req = requestId, chosen }, CancellationToken.None)).GetProperty("ok").GetBoolean(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            Log.Write("Bilgisayar seçimi gönderilemedi: " + ex.Message);
            return false;
        }
    }

    /// <summary>Sunucu H.264 motoruna izin verdiyse donanım kodlayıcı denemesini boşta, arka planda yapar.</summary>
    public Task WarmMotorAsync() => Task.Run(() => H264Encoder.HardwareAvailable);

    // ——— Destek talepleri

    public Task<TalepResult> RequestSupportAsync(string isyeri, string ad, string tel, string sehir, string ilce, string sorun) =>
        TalepAsync(false, isyeri, ad, tel, sehir, ilce, sorun);

    public Task<TalepResult> LiveChatStartAsync(string isyeri, string ad, string tel, string sehir, string ilce, string sorun) =>
        TalepAsync(true, isyeri, ad, tel, sehir, ilce, sorun);

    private async Task<TalepResult> TalepAsync(bool live, string isyeri, string ad, string tel, string sehir, string ilce, string sorun)
    {
        try
        {
            var r = await PostAsync("support", new { id = Id, live, isyeri, ad, tel, sehir, ilce, sorun }, CancellationToken.None);
            var talep = r.TryGetProperty("talepId", out var t) ? t.GetInt32() : 0;
            if (talep > 0 && !live)
            {
                State.TalepId = talep;
                State.TalepAt = DateTime.Now;
                State.Save();
            }
            return new TalepResult(talep, r.TryGetProperty("hatamesaj", out var h) ? h.GetString() : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            Log.Write("Destek talebi gönderilemedi: " + ex.Message);
            return new TalepResult(0, "Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.");
        }
    }

    /// <summary>Talep hâlâ açık mı; sunucuya sorulamazsa null.</summary>
    public async Task<bool?> SupportOpenAsync(int talepId)
    {
        try { return (await PostAsync("support-open", new { id = Id, talep = talepId }, CancellationToken.None)).GetProperty("open").GetBoolean(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Write("Talep durumu sorulamadı: " + ex.Message);
            return null;
        }
    }

    /// <summary>Canlı destek talebinin durumu ve mesajları; 0 bu bilgisayarın açık canlı talebini sorar.</summary>
    public async Task<TalepResult> LiveChatPollAsync(int talepId)
    {
        try
        {
            var r = await PostAsync("live", new { id = Id, talep = talepId }, CancellationToken.None);
            return new TalepResult(r.GetProperty("talepId").GetInt32(), null, r.GetProperty("durum").GetString(),
                r.TryGetProperty("mesajlar", out var m) ? m.EnumerateArray().Select(x => x.Clone()).ToArray() : []);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Log.Write("Canlı destek sorulamadı: " + ex.Message);
            return new TalepResult(0, ex.Message);
        }
    }

    public async Task<bool> LiveChatSendAsync(int talepId, string text)
    {
        try { await PostAsync("live-send", new { id = Id, talep = talepId, text }, CancellationToken.None); return true; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write("Canlı destek mesajı gönderilemedi: " + ex.Message);
            return false;
        }
    }

    // ——— Uzak oturum

    private async Task ConnectAsync(string sid, string who, IceServer[] ice)
    {
        try
        {
            bool ok;
            if (_session != null) ok = false;
            else if (TeamDevice)
            {
                Notice?.Invoke($"{who} ekip erişimiyle bağlanıyor.");
                ok = true;
            }
            else
            {
                var update = UpdateBeforeSession == null ? null : await UpdateBeforeSession();
                if (update != null)
                {
                    await PostAsync("consent", new { id = Id, sid, ok = false, update = true }, CancellationToken.None);
                    update();
                    return;
                }
                using var cts = new CancellationTokenSource();
                lock (_pendingConsent) _pendingConsent[sid] = cts;
                try { ok = ConsentHandler != null && await ConsentHandler(who, cts.Token) && !cts.IsCancellationRequested; }
                finally { lock (_pendingConsent) _pendingConsent.Remove(sid); }
            }
            Log.Write($"Bağlantı isteği ({who}): {(ok ? "kabul" : "ret")}");
            await PostAsync("consent", new { id = Id, sid, ok }, CancellationToken.None);
            if (!ok || _session != null) return;
            var session = _session = new RemoteSession(sid, who, ice, this);
            session.Started += () => SessionStarted?.Invoke(who);
            session.Ended += () =>
            {
                if (_session != session) return;
                _session = null;
                SessionEnded?.Invoke();
            };
            await PostAsync("offer", new { id = Id, sid, sdp = await session.OfferAsync() }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException)
        {
            Log.Write("Bağlantı isteği yanıtlanamadı: " + ex.Message);
            if (_session is { } s && s.Sid == sid) s.Close(); // yalnız bu isteğin oturumu
        }
    }

    public async Task EndSessionAsync(bool notify)
    {
        var s = _session;
        if (s == null) return;
        if (notify)
        {
            s.SendControl(new { t = "bye" });
            try { await PostAsync("end", new { id = Id, sid = s.Sid }, CancellationToken.None); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Log.Write("Oturum sonu bildirilemedi: " + ex.Message); }
        }
        s.Close();
    }

    public Task SendFileAsync(string path) => _session?.Files.SendFileAsync(path) ?? Task.CompletedTask;

    /// <summary>Oturumdaki teknisyenle sohbet penceresi.</summary>
    public void OpenChat() => _session?.ShowChat();

    internal void RaiseNotice(string text) => OnUi(() => Notice?.Invoke(text));

    internal void OnUi(Action a)
    {
        if (_ui != null) _ui.Post(_ => a(), null); else a();
    }

    // ——— HTTP

    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private async Task<JsonElement> PostAsync(string action, object body, CancellationToken ct)
    {
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var r = await _http.PostAsync(_config.ServerUrl + "/agent/" + action, content, ct);
        return await ReadAsync(r);
    }

    private async Task<JsonElement> GetAsync(string path, CancellationToken ct)
    {
        using var r = await _http.GetAsync(_config.ServerUrl + path, ct);
        return await ReadAsync(r);
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"Sunucu {(int)r.StatusCode}: {text}");
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    /// <summary>Yeniden başlatmalarda korunan durum: kimlik, ekip izni, son destek talebi.</summary>
    private static class State
    {
        private static readonly string FilePath = Path.Combine(AgentPaths.DataDir, "state.json");
        public static string? Id;
        public static bool Team;
        public static int TalepId;
        public static DateTime? TalepAt;

        static State()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var s = JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement;
                Id = s.GetProperty("id").GetString();
                Team = s.GetProperty("team").GetBoolean();
                TalepId = s.GetProperty("talep").GetInt32();
                TalepAt = s.GetProperty("talepAt").ValueKind == JsonValueKind.Null ? null : s.GetProperty("talepAt").GetDateTime();
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                Log.Write("Durum dosyası okunamadı: " + ex.Message);
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(AgentPaths.DataDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(new { id = Id, team = Team, talep = TalepId, talepAt = TalepAt }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("Durum kaydedilemedi: " + ex.Message); }
        }
    }
}
