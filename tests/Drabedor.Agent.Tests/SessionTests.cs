using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;
using Drabedor.Server;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>A main window connected to the stand-in server, as Program joins them.</summary>
internal sealed class Desk : IDisposable
{
    public readonly StubServer Server;
    public readonly string Url;
    public readonly AgentService Agent;
    public readonly MainForm Main;

    public Desk(string? version = null, string? updateUrl = null)
    {
        (Server, Url) = StartServer(version);
        Agent = new AgentService(new AgentConfig(Url));
        Main = new MainForm(Agent, new Updater(new AgentConfig(updateUrl ?? Url)), startHidden: false);
        Main.Show();
        Assert.True(Pump(() => Agent.Id != "" && Curl(Url + "/admin/agents").Contains(Agent.Id + "\"")));
        if (AgentService.TeamDevice) Task.Run(() => Agent.SetTeamAsync(false)).Wait(); // kept from an earlier run
    }

    public string Tech(string action, string query = "", string? body = "") => Curl($"{Url}/tech/{action}?{query}", body);

    public string Connect(string who = "Ahmet") => Tech("connect", $"id={Agent.Id}&who={who}").Split('"')[3];

    public static Form? Consent() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ConsentForm);

    public static void Click(Form f, string button) => All(f).OfType<Button>().Single(b => b.Text == button).PerformClick();

    /// <summary>A session the customer accepted, with the technician's end connected.</summary>
    public string Accepted(string who = "Ahmet")
    {
        WhenShown<ConsentForm>(_ => true, f => Click(f, "Kabul Et"));
        var sid = Connect(who);
        Assert.True(Pump(() => Agent.SessionActive && Status(sid).Contains("\"State\":\"connected\"") && SessionTitle() == "Ekranınız paylaşılıyor"));
        return sid;
    }

    public string Status(string sid) => Curl($"{Url}/tech/status?sid={sid}");

    public string SessionTitle() => Field<Label>(Main, "_sessionTitle").Text;

    public void Dispose()
    {
        if (Agent.SessionActive) Agent.EndSessionAsync(notify: false).Wait();
        Pump(() => !Agent.SessionActive, 3000);
        Field<System.Windows.Forms.Timer>(Main, "_updateTimer").Stop();
        Field<CancellationTokenSource>(Main, "_cts").Cancel();
        Main.Dispose();
        Server.Dispose();
    }
}

/// <summary>Connection request, consent, the session card, people, the end.</summary>
public class SessionTests
{
    [Fact]
    public void AcceptedRequestStartsTheSessionCard()
    {
        using var d = new Desk();
        string? toast = null;
        d.Agent.SessionStarted += who => toast = who;
        var sid = d.Accepted("Ahmet Yılmaz");
        Assert.Equal("Ahmet Yılmaz", Field<Label>(d.Main, "_sessionWho").Text);
        Assert.True(Field<Button>(d.Main, "_endSession").Visible && Field<Button>(d.Main, "_sendFile").Visible && Field<Button>(d.Main, "_chat").Visible);
        Assert.True(Pump(() => Field<Pill>(d.Main, "_sessionChip").Text.StartsWith("Bağlı · 00:0")));
        Assert.Equal("Ahmet Yılmaz", toast);

        d.Tech("join", $"sid={sid}&who=Mehmet");
        Assert.True(Pump(() => Field<Label>(d.Main, "_sessionWho").Text == "Ahmet Yılmaz, Mehmet"));

        Field<Button>(d.Main, "_endSession").PerformClick();
        Assert.True(Pump(() => d.SessionTitle() == "Aktif oturum yok" && d.Status(sid).Contains("\"State\":\"ended\"")));

        // The server's end notification times out: the session still closes.
        d.Accepted();
        typeof(AgentService).GetField("_http", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(d.Agent, new System.Net.Http.HttpClient { Timeout = TimeSpan.FromTicks(1) });
        Field<Button>(d.Main, "_endSession").PerformClick();
        Assert.True(Pump(() => d.SessionTitle() == "Aktif oturum yok" && !d.Agent.SessionActive));
    }

    [Fact]
    public void RefusedOrWithdrawnRequestStartsNothing()
    {
        using var d = new Desk();
        string? line1 = null;
        WhenShown<ConsentForm>(_ => true, f =>
        {
            line1 = All(f).Select(c => c.Text).FirstOrDefault(t => t.Contains("bağlanmak istiyor"));
            Desk.Click(f, "Reddet");
        });
        var sid = d.Connect();
        Assert.True(Pump(() => d.Status(sid).Contains("\"State\":\"refused\"")));
        Assert.Equal("Ahmet (Zenrenix Yazılım) bilgisayarınıza bağlanmak istiyor.", line1);
        Assert.False(d.Agent.SessionActive);

        string? withdrawn = null;
        WhenShown<ConsentForm>(_ => true, _ => d.Tech("withdraw", $"sid={withdrawn}"));
        withdrawn = sid = d.Connect();
        Assert.True(Pump(() => Desk.Consent() == null && d.Status(sid).Contains("\"State\":\"refused\"")));
        Assert.False(d.Agent.SessionActive);
    }

    [Fact]
    public void TechnicianEndingOrLeavingEndsTheSession()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        d.Tech("end", $"sid={sid}");
        Assert.True(Pump(() => d.SessionTitle() == "Aktif oturum yok"));

        sid = d.Accepted();
        d.Tech("bye", $"sid={sid}"); // over the data channel: the peer is gone
        Assert.True(Pump(() => d.SessionTitle() == "Aktif oturum yok" && !d.Agent.SessionActive), d.Status(sid) + d.SessionTitle() + d.Agent.SessionActive);
    }

    [Fact]
    public void TeamDeviceConnectsWithoutAsking()
    {
        using var d = new Desk();
        string? notice = null;
        d.Agent.Notice += t => notice = t;
        Task.Run(() => d.Agent.SetTeamAsync(true)).Wait();
        try
        {
            var sid = d.Connect("Ayşe");
            Assert.True(Pump(() => d.SessionTitle() == "Ekranınız paylaşılıyor"));
            Assert.Null(Desk.Consent());
            Assert.Equal("Ayşe ekip erişimiyle bağlanıyor.", notice);
            Assert.Contains("\"State\":\"connected\"", d.Status(sid));
        }
        finally { Task.Run(() => d.Agent.SetTeamAsync(false)).Wait(); }
    }

    [Fact]
    public void NewerVersionIsAppliedBeforeTheSession()
    {
        using var d = new Desk();
        var applied = false;
        d.Agent.UpdateBeforeSession = () => Task.FromResult<Action?>(() => applied = true);
        var sid = d.Connect();
        Assert.True(Pump(() => applied && d.Status(sid).Contains("\"State\":\"updating\"")));
        Assert.Null(Desk.Consent());
        Assert.False(d.Agent.SessionActive);
    }
}
