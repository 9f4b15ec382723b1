using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI;

/// <summary>Canlı destek talebinin sohbeti: destek masasının mesajları 3 sn'de bir sunucudan okunur.</summary>
internal sealed class LiveChatForm : ChatForm
{
    private static LiveChatForm? _open;
    private readonly AgentService _agent;
    private readonly int _talepId;
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 3000 };
    private int _seen;

    private LiveChatForm(AgentService agent, int talepId)
        : base($"Canlı Destek – Talep #{talepId}", text => _ = Send(agent, talepId, text))
    {
        _agent = agent;
        _talepId = talepId;
        _poll.Tick += async (_, _) => await PollAsync();
        Shown += async (_, _) => { _poll.Start(); await PollAsync(); };
        FormClosed += (_, _) =>
        {
            _poll.Dispose();
            if (_open == this) _open = null;
        };
    }

    /// <summary>Açık pencere varsa öne getirir.</summary>
    public static bool BringOpen()
    {
        if (_open == null || _open.IsDisposed) return false;
        _open.Show();
        if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
        _open.Activate();
        return true;
    }

    public static void ShowFor(AgentService agent, int talepId)
    {
        if (_open is { IsDisposed: false } && _open._talepId == talepId) { BringOpen(); return; }
        _open?.Close();
        _open = new LiveChatForm(agent, talepId);
        _open.Show();
    }

    private static async Task Send(AgentService agent, int talepId, string text)
    {
        if (await agent.LiveChatSendAsync(talepId, text)) await (_open?.PollAsync() ?? Task.CompletedTask);
        else _open?.Add("Drabedor", "Mesaj gönderilemedi, tekrar deneyin.");
    }

    private async Task PollAsync()
    {
        var r = await _agent.LiveChatPollAsync(_talepId);
        if (IsDisposed || r.TalepId != _talepId) return;
        var messages = r.Mesajlar ?? [];
        foreach (var m in messages.Skip(_seen))
            Add(m.GetProperty("from").GetString() == "desk" ? "Temsilci" : "Siz", m.GetProperty("text").GetString() ?? "");
        _seen = Math.Max(_seen, messages.Length);
        if (r.Durum is "kapandi" or "iptal" && _poll.Enabled)
        {
            _poll.Stop();
            EndChat(r.Durum == "iptal" ? "Talep iptal edildi." : "Görüşme sona erdi. Yeni bir talep başlatabilirsiniz.");
        }
    }
}
