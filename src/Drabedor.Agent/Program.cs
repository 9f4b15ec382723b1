using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;

namespace Drabedor.Agent;

internal static class Program
{
    /// <summary>
    /// Bayraklar: --autostart (tepside gizli başlar), --minimized (simge durumunda), --updated (güncellemeden sonra,
    /// eski kopyanın kapanmasını bekler), --preview-main/--preview-consent/--preview-support DOSYA.png (önizleme).
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        AppDomain.CurrentDomain.AssemblyResolve += LoadEmbedded;
        Run(args);
    }

    /// <summary>Exe'nin yanında olmayan bağımlılık (kurulu kopya, güncelleme) exe'nin içinden yüklenir.</summary>
    private static Assembly? LoadEmbedded(object? sender, ResolveEventArgs e)
    {
        using var s = typeof(Program).Assembly.GetManifestResourceStream("lib/" + new AssemblyName(e.Name).Name + ".dll");
        if (s == null) return null;
        var bytes = new byte[s.Length];
        s.Read(bytes, 0, bytes.Length);
        return Assembly.Load(bytes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // bağımlılıklar LoadEmbedded kurulduktan sonra çözülsün
    private static void Run(string[] args)
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Write("Beklenmeyen hata: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("Beklenmeyen hata: " + e.ExceptionObject);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        var config = AgentConfig.FromSettings();
        if (Arg("--preview-main") is { } mainPng)
        {
            using var form = new MainForm(new AgentService(config), new Updater(config), startHidden: false);
            form.SavePreview(mainPng, "Ahmet Yılmaz");
            return;
        }
        if (Arg("--preview-consent") is { } consentPng) { ConsentForm.SavePreview(consentPng, "Ahmet Yılmaz"); return; }
        if (Arg("--preview-support") is { } supportPng) { SupportForm.SavePreview(supportPng); return; }

        if (Installer.NeedsRelaunchFromInstallDir())
        {
            Process.Start(new ProcessStartInfo(Installer.InstalledExe, string.Join(" ", args)) { UseShellExecute = false });
            return;
        }

        using var single = new Mutex(true, "Local\\DrabedorAgent", out var first);
        if (!first && !(args.Contains("--updated") && WaitFor(single)))
        {
            SingleInstance.Signal("Local\\DrabedorAgentShow"); // çalışan kopya penceresini gösterir
            return;
        }
        Installer.EnsureAutostart();
        var agent = new AgentService(config);
        LocalIdEndpoint.Start(() => agent.Id);
        Task.Run(() =>
        {
            try { Log.Write($"Zenrenix taraması: {EvvotiaScanner.Scan().Count} kurulum bulundu."); }
            catch (Exception ex) { Log.Write("Zenrenix taraması yapılamadı: " + ex.Message); }
        });
        Application.Run(new MainForm(agent, new Updater(config), startHidden: args.Contains("--autostart"),
            startMinimized: args.Contains("--minimized")));
        single.ReleaseMutex();
    }

    /// <summary>Güncellemeyi başlatan eski kopyanın kapanmasını bekler.</summary>
    private static bool WaitFor(Mutex m)
    {
        try { return m.WaitOne(TimeSpan.FromSeconds(30)); }
        catch (AbandonedMutexException) { return true; }
    }
}
