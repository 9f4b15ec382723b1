using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>Updates, the disk warning, the install and its autostart.</summary>
public class UpdateTests
{
    private static string Toasts() => string.Join("|", Application.OpenForms.Cast<Form>().SelectMany(All).Select(c => c.Text));

    private static ToolStripItem UpdateItem(Desk d) =>
        Field<NotifyIcon>(d.Main, "_tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Güncellemeleri denetle");

    [Fact]
    public void TrayCheckSaysUpToDateOrWhyNot()
    {
        using (var d = new Desk(version: "1.0.0"))
        {
            UpdateItem(d).PerformClick();
            Assert.True(Pump(() => Toasts().Contains($"Drabedor güncel (sürüm {Updater.Current}).")));
            d.Accepted();
            UpdateItem(d).PerformClick();
            Assert.Contains("Destek oturumu sürerken güncelleme yapılmaz", Toasts());
        }
        using (var down = new Desk(updateUrl: "http://127.0.0.1:1")) // no server answers there
        {
            UpdateItem(down).PerformClick();
            Assert.True(Pump(() => Toasts().Contains("Güncelleme denetlenemedi: ")));
        }
    }

    [Fact]
    public void NewerVersionIsDownloadedOnceAndBadAnswersFail()
    {
        var exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        File.WriteAllBytes(exe, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
        var (server, url) = StartServer("9.9.1", exe);
        var updater = new Updater(new AgentConfig(url));
        using (server)
        {
            var got = Task.Run(() => updater.DownloadIfNewerAsync(CancellationToken.None, allowPeek: false)).Result!;
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(got));
            File.Delete(exe); // a background check reuses what it already has
            Assert.Equal(got, Task.Run(() => updater.DownloadIfNewerAsync(CancellationToken.None, allowPeek: true)).Result);
            Assert.ThrowsAny<Exception>(() => Task.Run(() => updater.DownloadIfNewerAsync(CancellationToken.None, allowPeek: false)).Result);
            Assert.False(File.Exists(got + ".part") && new FileInfo(got + ".part").Length > 0);
        }
        // A server whose answer is not a version, and one that cuts the download short.
        var (plain, plainUrl) = StartServer();
        using (plain)
            Assert.IsType<InvalidDataException>(Assert.ThrowsAny<AggregateException>(
                () => Task.Run(() => new Updater(new AgentConfig(plainUrl + "/x")).DownloadIfNewerAsync(CancellationToken.None, false)).Result).InnerException!.InnerException ?? new InvalidDataException());
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(() =>
        {
            for (var i = 0; i < 2; i++)
            {
                using var c = listener.AcceptTcpClient();
                var s = c.GetStream();
                var req = new StreamReader(s).ReadLine() ?? "";
                var reply = req.Contains("/agent/version")
                    ? "HTTP/1.1 200 OK\r\nContent-Length: 19\r\n\r\n{\"version\":\"9.9.2\"}"
                    : "HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\nyarim";
                var b = System.Text.Encoding.ASCII.GetBytes(reply);
                s.Write(b, 0, b.Length);
            }
        });
        Assert.ThrowsAny<Exception>(() => Task.Run(() => new Updater(new AgentConfig($"http://127.0.0.1:{port}")).DownloadIfNewerAsync(CancellationToken.None, false)).Result);
        Assert.False(File.Exists(Path.Combine(AgentPaths.DataDir, "update", "DrabedorAgent-9.9.2.exe")));
        listener.Stop();
    }

    [Fact]
    public void LowDiskWarnsOnce()
    {
        var saved = DiskWatch.Threshold;
        DiskWatch.Threshold = long.MaxValue;
        try
        {
            DiskWatch.CheckAsync(CancellationToken.None).Wait();
            Assert.True(Pump(() => Toasts().Contains("Diskte yer azaldı")));
            var count = Application.OpenForms.Count;
            DiskWatch.CheckAsync(CancellationToken.None).Wait();
            Assert.Equal(count, Application.OpenForms.Count);
        }
        finally { DiskWatch.Threshold = saved; }
    }

    [Fact]
    public void BakedBuildInstallsItselfAndSetsAutostart()
    {
        Assert.False(Installer.NeedsRelaunchFromInstallDir()); // no baked address: nothing is installed
        var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "baked-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(tmp, "out"));
        foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) File.Copy(dll, Path.Combine(tmp, "out", Path.GetFileName(dll)));
        var build = Process.Start(new ProcessStartInfo("dotnet",
            $"build \"{Path.Combine(Repo(), "src", "DrabedorAgent.csproj")}\" --no-restore --no-dependencies -p:DrabedorServer=http://127.0.0.1:9 " +
            $"-p:IntermediateOutputPath={tmp}/obj/ -o {tmp}/out") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, output);

        var installed = Path.Combine(tmp, "home", ".local", "share", "Programs", "Drabedor", "DrabedorAgent.exe");
        Process Start(string exe) => Child(tmp, exe, null);
        string Log() => ChildLog(tmp);
        try
        {
            using (var first = Start(Path.Combine(tmp, "out", "DrabedorAgent.exe")))
                Assert.True(first.WaitForExit(30000)); // copies itself and starts the installed copy
            Assert.True(File.Exists(installed));
            Assert.True(Pump(() => Log().Contains("Bekçi görevi kuruldu"), 30000), Log());
            Assert.Contains($"schtasks.exe /Create /F /SC MINUTE /MO 10 /TN Drabedor Agent /TR \"{installed}\" --autostart", File.ReadAllText(Path.Combine(tmp, "stubs.log")));
            var run = File.ReadAllText(Directory.GetFiles(Path.Combine(tmp, "home", ".mono", "registry"), "values.xml", SearchOption.AllDirectories)
                .Single(f => f.ToLowerInvariant().Contains(Path.Combine("currentversion", "run"))));
            Assert.Contains($"&quot;{installed}&quot; --autostart", run);
            Kill(installed);

            int Tries() => Log().Split('\n').Count(l => l.Contains("Sunucu bağlantısı"));
            var before = Tries();
            using (var again = Start(installed))
            {
                Assert.True(Pump(() => Tries() > before + 1, 20000)); // it runs, reaching for its server
                again.Kill();
            }
            Assert.Single(Log().Split('\n'), l => l.Contains("Agent kuruldu"));
        }
        finally
        {
            Kill(tmp);
        }
    }

    [Fact]
    public void OnlineAgainAppliesTheNewerVersionAndStartsIt()
    {
        var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"))).FullName;
        var app = Directory.CreateDirectory(Path.Combine(tmp, "app")).FullName;
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DrabedorAgent.exe"), Path.Combine(app, "DrabedorAgent.exe"));
        var served = Path.Combine(tmp, "new.exe");
        File.WriteAllBytes(served, File.ReadAllBytes(Path.Combine(app, "DrabedorAgent.exe")).Concat(new byte[] { 1, 2, 3 }).ToArray());
        var port = FreePort();
        try
        {
            using (Child(tmp, Path.Combine(app, "DrabedorAgent.exe"), $"http://127.0.0.1:{port}"))
            {
                Assert.True(Pump(() => ChildLog(tmp).Contains("Sunucu bağlantısı"), 20000)); // offline first
                using var server = new Drabedor.Server.StubServer(port, "9.9.9", served);
                Assert.True(Pump(() => ChildLog(tmp).Contains("Güncelleme uygulandı"), 30000), ChildLog(tmp));
            }
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Path.Combine(app, "DrabedorAgent.exe")));
            Assert.True(File.Exists(Path.Combine(app, "DrabedorAgent.exe.old")));
            Assert.True(Pump(() => Directory.GetDirectories("/proc").Any(d => Cmd(d).Contains(app) && Cmd(d).Contains("--updated")), 10000));
        }
        finally { Kill(tmp); }
    }

    /// <summary>An agent in its own process, with its own home, the stand-ins on PATH.</summary>
    private static Process Child(string tmp, string exe, string? server)
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        foreach (var key in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MONO") || k.StartsWith("XDG")).ToList())
            psi.EnvironmentVariables.Remove(key);
        psi.EnvironmentVariables["HOME"] = Path.Combine(tmp, "home");
        psi.EnvironmentVariables["DRABEDOR_STUB_LOG"] = Path.Combine(tmp, "stubs.log");
        psi.EnvironmentVariables["PATH"] = Path.Combine(Repo(), "stubs", "bin") + ":" + psi.EnvironmentVariables["PATH"];
        if (server != null) psi.EnvironmentVariables["DRABEDOR_SERVER"] = server;
        return Process.Start(psi)!;
    }

    private static string ChildLog(string tmp)
    {
        var log = Path.Combine(tmp, "home", ".local", "share", "Drabedor", "agent.log");
        try { return File.Exists(log) ? File.ReadAllText(log) : ""; }
        catch (IOException) { return ""; }
    }

    private static string Cmd(string procDir)
    {
        try { return File.ReadAllText(Path.Combine(procDir, "cmdline")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Ends the agents started from that path.</summary>
    private static void Kill(string path)
    {
        foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
        {
            try
            {
                if (Cmd(dir).Contains(path)) Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException) { } // already gone
        }
    }
}
