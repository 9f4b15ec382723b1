using Microsoft.Win32;

namespace Drabedor.Agent.Core;

/// <summary>
/// Agent'i kurulum klasörünün dışına (LocalAppData\Programs) kopyalar ve oradan çalıştırır.
/// Özyineleme yok: kopya kendi klasöründe açılır ve yeniden kopyalamaz.
/// </summary>
internal static class Installer
{
    public static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Drabedor");
    public static readonly string InstalledExe = Path.Combine(InstallDir, "DrabedorAgent.exe");
    private static string Self => Compat.ProcessPath!;

    public static bool IsInstalledCopy =>
        string.Equals(Path.GetFullPath(Self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Kendi klasöründen çalışmıyorsa kopyalar ve yeniden başlatılması gerektiğini bildirir.</summary>
    public static bool NeedsRelaunchFromInstallDir()
    {
        if (!AgentConfig.HasBakedServer || IsInstalledCopy) return false;
        try
        {
            Directory.CreateDirectory(InstallDir);
            File.Copy(Self, InstalledExe, true);
            Log.Write("Agent kuruldu: " + InstalledExe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Kurulum yapılamadı, yerinde çalışılıyor: " + ex.Message);
            return false;
        }
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string TaskName = "Drabedor Agent";

    public static void EnsureAutostart()
    {
        if (!AgentConfig.HasBakedServer) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            var cmd = "\"" + Self + "\" --autostart";
            if (key.GetValue("Drabedor") as string != cmd) key.SetValue("Drabedor", cmd);
        }
        catch (Exception ex) { Log.Write("Otomatik başlatma ayarlanamadı: " + ex.Message); }
        EnsureWatchdog();
    }

    /// <summary>
    /// Bekçi görevi: agent kapanırsa (çökme, çıkış) 10 dakika içinde --autostart ile geri açılır.
    /// </summary>
    private static readonly string WatchdogMarker = Path.Combine(AgentPaths.DataDir, "watchdog.txt");

    private static void EnsureWatchdog()
    {
        try
        {
            if (File.Exists(WatchdogMarker) && File.ReadAllText(WatchdogMarker) == Self) return;
            var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe",
                $"/Create /F /SC MINUTE /MO 10 /TN \"{TaskName}\" /TR \"\\\"{Self}\\\" --autostart\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            if (p.ExitCode != 0) { Log.Write("Bekçi görevi kurulamadı: " + err.Trim()); return; }
            Directory.CreateDirectory(AgentPaths.DataDir);
            File.WriteAllText(WatchdogMarker, Self);
            Log.Write("Bekçi görevi kuruldu: agent kapanırsa 10 dakika içinde yeniden başlar.");
        }
        catch (Exception ex) { Log.Write("Bekçi görevi kurulamadı: " + ex.Message); }
    }
}
