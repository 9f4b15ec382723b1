using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Drabedor.Server;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Drabedor.Agent.Tests;

internal static class Helpers
{
    static Helpers()
    {
        // Windows-only calls inside WinForms events (the cue banner) land here, as in Program.
        Application.ThreadException += (_, _) => { };
    }

    /// <summary>Answers the next dialog titled <paramref name="title"/> (its accept or cancel button).</summary>
    public static void Answer(string title, bool accept) =>
        WhenShown<Form>(f => f.Text == title, f => ((Button)(accept ? f.AcceptButton : f.CancelButton)!).PerformClick());

    /// <summary>Acts on the next matching window from a timer: a modal dialog runs its own message loop.</summary>
    public static void WhenShown<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && match(x));
            if (f == null) return;
            t.Dispose();
            act(f);
        };
        t.Start();
    }

    public static T Field<T>(object o, string name)
    {
        var type = o.GetType();
        while (type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) == null) type = type.BaseType!;
        return (T)type.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;
    }

    public static void Sql(string sql) =>
        Assert.True(Drabedor.Agent.Core.EvvotiaProbe.Mysql("-e", sql).Ok, sql);

    /// <summary>Runs the WinForms message loop until the condition holds (or the time runs out).</summary>
    public static bool Pump(Func<bool> until, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The stand-in server on a free port and its address.</summary>
    public static (StubServer Server, string Url) StartServer(string? version = null, string? exe = null)
    {
        var port = FreePort();
        return (new StubServer(port, version, exe), $"http://127.0.0.1:{port}");
    }

    public static string Curl(string url, string? post = null)
    {
        using var web = new WebClient { Encoding = System.Text.Encoding.UTF8 };
        return post == null ? web.DownloadString(url) : web.UploadString(url, post);
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static string Repo([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
}
