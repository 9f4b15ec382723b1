using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>The server link, its pushes, team access, machine choice, the local ID endpoint.</summary>
public class ServerTests
{
    private static (AgentService Agent, CancellationTokenSource Stop, List<AgentStatus> Statuses) Run(string url)
    {
        var agent = new AgentService(new AgentConfig(url));
        var statuses = new List<AgentStatus>();
        agent.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        var stop = new CancellationTokenSource();
        _ = Task.Run(() => agent.RunAsync(stop.Token));
        Assert.True(Pump(() => { lock (statuses) return statuses.Contains(AgentStatus.Online); }));
        return (agent, stop, statuses);
    }

    [Fact]
    public void RegistersKeepsItsIdAndReconnects()
    {
        var (server, url) = StartServer();
        var (agent, stop, statuses) = Run(url);
        Assert.Matches(@"^\d{9}$", agent.Id);
        Assert.Equal(agent.Id.Substring(0, 3) + " " + agent.Id.Substring(3, 3) + " " + agent.Id.Substring(6), AgentId.Format(agent.Id));
        Assert.Equal(agent.Id, new AgentService(new AgentConfig(url)).Id); // kept across restarts

        server.Dispose();
        Assert.True(Pump(() => { lock (statuses) return statuses.Last() == AgentStatus.Reconnecting; }));
        using var again = new Drabedor.Server.StubServer(new Uri(url).Port);
        Assert.True(Pump(() => { lock (statuses) return statuses.Last() == AgentStatus.Online; }, 15000));
        Assert.Contains(agent.Id, Curl(url + "/admin/agents"));
        stop.Cancel();
    }

    [Fact]
    public void BadAnswerKeepsReconnecting()
    {
        var (server, url) = StartServer();
        using (server)
        {
            var agent = new AgentService(new AgentConfig(url + "/yok"));
            var statuses = new List<AgentStatus>();
            agent.StatusChanged += statuses.Add;
            using var stop = new CancellationTokenSource();
            _ = Task.Run(() => agent.RunAsync(stop.Token));
            Assert.True(Pump(() => statuses.Contains(AgentStatus.Reconnecting)));
            Assert.DoesNotContain(AgentStatus.Online, statuses);
            stop.Cancel();
        }
    }

    [Fact]
    public void AnyDeskIdIsReadFromItsConfig()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "system.conf"), "ad.telemetry=1\nad.anynet.id=1234567890\n");
        try
        {
            var agent = new AgentService(new AgentConfig("http://127.0.0.1:1"));
            Assert.Equal("1234567890", agent.AnyDeskId);
            Assert.Equal("1 234 567 890", AnyDesk.Format(agent.AnyDeskId!));
        }
        finally { Directory.Delete(dir, true); }
        Assert.Null(new AgentService(new AgentConfig("http://127.0.0.1:1")).AnyDeskId);
    }

    [Fact]
    public void NoticesAndTeamEnrolmentReachTheAgent()
    {
        var (server, url) = StartServer();
        using (server)
        {
            var (agent, stop, _) = Run(url);
            string? notice = null, title = null, admin = null;
            agent.Notice += t => notice = t;
            agent.CustomerNotice += (t, _) => title = t;
            Curl($"{url}/admin/notice?id={agent.Id}&text=Merhaba", "");
            Curl($"{url}/admin/customer?id={agent.Id}&title=Duyuru&text=Bakim", "");
            Assert.True(Pump(() => notice == "Merhaba" && title == "Duyuru"));

            var answer = false;
            var before = AgentService.TeamDevice;
            agent.TeamEnrollHandler = a => { admin = a; return Task.FromResult(answer); };
            Curl($"{url}/admin/team?id={agent.Id}&admin=Mehmet", "");
            Assert.True(Pump(() => Curl(url + "/admin/agents").Contains("\"Team\":false")));
            Assert.Equal("Mehmet", admin);
            Assert.Equal(before, AgentService.TeamDevice); // "Hayır" changes nothing

            answer = true;
            var changed = 0;
            agent.TeamChanged += () => changed++;
            Curl($"{url}/admin/team?id={agent.Id}&admin=Mehmet", "");
            Assert.True(Pump(() => AgentService.TeamDevice && Curl(url + "/admin/agents").Contains("\"Team\":true")));
            Task.Run(() => agent.SetTeamAsync(false)).Wait();
            Assert.False(AgentService.TeamDevice);
            Assert.Contains("\"Team\":false", Curl(url + "/admin/agents"));
            Assert.Equal(2, changed);
            stop.Cancel();
        }
    }

    [Fact]
    public void MachineChoiceWindowSendsTheChoiceAndCloses()
    {
        var (server, url) = StartServer();
        using (server)
        {
            var agent = new AgentService(new AgentConfig(url));
            using var main = new MainForm(agent, new Updater(new AgentConfig(url)), startHidden: false);
            main.Show(); // Startup connects
            Assert.True(Pump(() => agent.Id != "" && Curl(url + "/admin/agents").Contains(agent.Id)));

            Form? Choice() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is MachineChoiceForm);
            var req = Curl($"{url}/admin/choice?id={agent.Id}&other=KASA-2", "").Split('"')[3];
            Assert.True(Pump(() => Choice() != null));
            var buttons = Choice()!.Controls.OfType<ModernButton>().Where(b => b.GlyphIcon == Theme.Glyph.Monitor).ToList();
            Assert.Equal(new[] { Environment.MachineName + "  (bu bilgisayar)", "KASA-2" }, buttons.Select(b => b.Text));
            buttons[0].PerformClick();
            Assert.True(Pump(() => Choice() == null));
            Assert.Contains($"\"Chosen\":\"{agent.Id}\"", Curl($"{url}/admin/choice-state?req={req}"));

            // The server says no to a choice made elsewhere; closing the request closes the window.
            req = Curl($"{url}/admin/choice?id={agent.Id}", "").Split('"')[3];
            Assert.True(Pump(() => Choice() != null));
            Assert.False(Task.Run(() => agent.ChooseMachineAsync("bilinmeyen", agent.Id)).Result);
            Curl($"{url}/admin/choice-close?req={req}", "");
            Assert.True(Pump(() => Choice() == null));
            main.Close();
        }
    }

    [Fact]
    public void LocalEndpointAnswersTheIdWithCors()
    {
        LocalIdEndpoint.Start(() => "913976685");
        Assert.True(Pump(() => { try { return Curl("http://127.0.0.1:47811/") == "{\"id\":\"913976685\"}"; } catch (WebException) { return false; } }));
        using var tcp = new TcpClient("127.0.0.1", LocalIdEndpoint.Port);
        var s = tcp.GetStream();
        var ask = Encoding.ASCII.GetBytes("OPTIONS / HTTP/1.1\r\nHost: x\r\n\r\n");
        s.Write(ask, 0, ask.Length);
        var reply = new StreamReader(s).ReadToEnd();
        Assert.Contains("Access-Control-Allow-Origin: *", reply);
        Assert.EndsWith("\r\n\r\n", reply);
    }
}
