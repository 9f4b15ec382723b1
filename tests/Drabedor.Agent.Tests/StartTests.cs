using System.Diagnostics;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>The main window, its ID box, the KVKK dialog, the tray, the start flags.</summary>
public class StartTests
{
    private static MainForm NewMain(bool hidden = false) =>
        new(new AgentService(new AgentConfig("http://127.0.0.1:1")), new Updater(new AgentConfig("http://127.0.0.1:1")), hidden);

    [Fact]
    public void MainWindowShowsItsRowsAndCopiesTheId()
    {
        using var desk = new Desk(); // the ID comes from the server, as the agent registers
        var f = desk.Main;
        var texts = All(f).Select(c => c.Text).ToList();
        Assert.Contains("Destek İste", texts);
        Assert.Contains(SupportForm.OffHours(DateTime.Now) ? "Şu an mesai\nsaatleri dışındayız" : "Canlı Destek", texts); // the live button follows office hours
        Assert.Contains("Drabedor ID", texts);
        Assert.Contains(Updater.Current.ToString(), texts);
        var hint = All(f).OfType<Label>().Single(l => l.Text == "TIKLA · KOPYALA");
        hint.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(hint, [EventArgs.Empty]);
        Assert.Equal("KOPYALANDI ✓", hint.Text);
        Assert.Equal(desk.Agent.Id, Clipboard.GetText());
        Assert.True(Pump(() => hint.Text == "TIKLA · KOPYALA", 4000)); // 1.5 s later it is back
    }

    [Fact]
    public void KvkkDialogClosesWithAnladim()
    {
        using var f = NewMain();
        f.Show();
        var link = All(f).OfType<LinkLabel>().Single();
        var seen = false;
        var t = new System.Windows.Forms.Timer { Interval = 300 };
        t.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "KVKK Aydınlatma Metni");
            if (dlg == null) return;
            seen = true;
            t.Stop();
            ((Button)dlg.AcceptButton!).PerformClick();
        };
        t.Start();
        link.GetType().GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
        t.Dispose();
        Assert.True(seen);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x.Text == "KVKK Aydınlatma Metni");
    }

    [Fact]
    public void ClosingHidesToTrayAndAutostartShowsNoWindow()
    {
        using var f = NewMain();
        f.Show();
        f.Close();
        Assert.False(f.IsDisposed);
        Assert.False(f.Visible);
        using var hidden = NewMain(hidden: true);
        hidden.Show();
        Pump(() => false, 300);
        Assert.False(hidden.Visible);
    }

    [Fact]
    public void PreviewFlagsWriteTheirPictures()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DrabedorAgent.exe");
        foreach (var flag in new[] { "--preview-main", "--preview-consent", "--preview-support" })
        {
            var png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {flag} \"{png}\"") { UseShellExecute = false, RedirectStandardError = true };
            foreach (var key in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MONO")).ToList())
                psi.EnvironmentVariables.Remove(key); // the test host's own assembly paths
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(60000), flag);
            Assert.True(File.Exists(png), err);
            Assert.True(new FileInfo(png).Length > 1000, flag);
        }
    }

    [Fact]
    public void SecondLaunchSignalsTheRunningWindow()
    {
        var shown = 0;
        SingleInstance.Listen("Local\\DrabedorTest", () => shown++);
        SingleInstance.Signal("Local\\DrabedorTest");
        Assert.True(Pump(() => shown == 1, 3000));
    }
}
