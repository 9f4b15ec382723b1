using System.Diagnostics;

namespace Drabedor.Agent.Core;

/// <summary>HelpCatalog.Tools'un "builtin:" eylemleri. Her biri sonucu anlatan bir metin döner.</summary>
internal static class BuiltinTools
{
    /// <summary>Zenrenix klasörü: bulunan evvotia.exe'nin klasörü, yoksa sistem sürücüsündeki prg1.</summary>
    public static string Prg1 => EvvotiaScanner.Last?.FirstOrDefault()?.Path is { } exe
        ? Path.GetDirectoryName(exe)!
        : Path.Combine((Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + Path.DirectorySeparatorChar, "prg1");

    public static Task<(bool Ok, string Text)> RunAsync(string action) => Task.Run(() =>
    {
        try
        {
            return action switch
            {
                "builtin:repair" => Repair(),
                "builtin:backup" => Backup(),
                "builtin:terazi" => Elevated("taskkill /IM evvotia.exe /F & pnputil /scan-devices", "Zenrenix kapatıldı ve COM portları yenilendi. Zenrenix'u açıp teraziyi deneyin."),
                "builtin:pos" => KillPos(),
                "builtin:diskclean" => DiskClean(),
                "builtin:mysql" => Elevated("net stop MySQL & net start MySQL", "MySQL servisi yeniden başlatıldı."),
                "builtin:spooler" => Elevated(@"net stop spooler & del /Q /F %windir%\System32\spool\PRINTERS\* & net start spooler", "Yazıcı kuyruğu temizlendi ve servis yeniden başlatıldı."),
                "builtin:temp" => CleanTemp(),
                "builtin:time" => Elevated("net start w32time & w32tm /resync /force", "Saat internetten eşitlendi."),
                "builtin:explorer" => RestartExplorer(),
                _ => (false, "Bilinmeyen araç: " + action),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log.Write($"{action} başarısız: {ex.Message}");
            return (false, "İşlem tamamlanamadı: " + ex.Message);
        }
    });

    private static (bool, string) Repair()
    {
        var (ok, output) = EvvotiaProbe.Run("mysqlcheck", "--all-databases", "--auto-repair");
        if (!ok) return (false, "Veritabanına bağlanılamadı: " + output);
        var bad = output.Split('\n').Count(l => l.Contains("error") || l.Contains("crashed"));
        return (true, bad == 0 ? "Veritabanı denetlendi, tablolar sağlam." : $"Veritabanı onarıldı ({bad} sorunlu satır).");
    }

    private static (bool, string) Backup()
    {
        var (ok, list) = EvvotiaProbe.Mysql("-N", "-B", "-e", "SHOW DATABASES");
        if (!ok) return (false, "Veritabanına bağlanılamadı: " + list);
        var dbs = list.Split('\n').Select(d => d.Trim())
            .Where(d => d.Length > 0 && d is not ("information_schema" or "performance_schema" or "mysql" or "sys")).ToList();
        if (dbs.Count == 0) return (false, "Yedeklenecek veritabanı bulunamadı.");
        var dir = Path.Combine(Prg1, "İşlem Öncesi Yedekler");
        Directory.CreateDirectory(dir);
        foreach (var db in dbs)
        {
            var (dumped, error) = EvvotiaProbe.Run("mysqldump", "--result-file=" + Path.Combine(dir, $"{db}_{DateTime.Now:yyyyMMdd_HHmm}.sql"), db);
            if (!dumped) return (false, $"{db} yedeklenemedi: {error}");
        }
        return (true, $"{dbs.Count} veritabanı yedeklendi: {dir}");
    }

    /// <summary>Yönetici izniyle (UAC) komut istemi çalıştırır.</summary>
    private static (bool, string) Elevated(string commands, string done)
    {
        using var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
        p.WaitForExit();
        return p.ExitCode == 0 ? (true, done) : (false, $"İşlem başarısız oldu (kod {p.ExitCode}).");
    }

    private static (bool, string) KillPos()
    {
        var pos = Process.GetProcesses().Where(p => p.ProcessName.IndexOf("ingenico", StringComparison.OrdinalIgnoreCase) >= 0
                                                 || p.ProcessName.IndexOf("inpos", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        foreach (var p in pos) p.Kill();
        return (true, pos.Count == 0
            ? "Takılı POS programı bulunamadı. POS cihazını yeniden başlatın."
            : $"{pos.Count} POS programı kapatıldı. POS cihazını yeniden başlatın.");
    }

    private static (bool, string) DiskClean()
    {
        if (!Directory.Exists(Prg1)) return (false, "Zenrenix klasörü bulunamadı: " + Prg1);
        var target = Path.Combine(Prg1, "yedeksql");
        Directory.CreateDirectory(target);
        int moved = 0, deleted = 0;
        foreach (var sql in Directory.EnumerateFiles(Prg1, "*.sql", SearchOption.AllDirectories).ToList())
        {
            if (Path.GetDirectoryName(sql) == target || sql.Contains("İşlem Öncesi Yedekler")) continue;
            var to = Path.Combine(target, Path.GetFileName(sql));
            if (File.Exists(to)) to = Path.Combine(target, $"{Path.GetFileNameWithoutExtension(sql)}_{DateTime.Now:yyyyMMddHHmmss}.sql");
            File.Move(sql, to);
            moved++;
        }
        foreach (var old in Directory.GetFiles(target, "*.sql").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddMonths(-1)))
        {
            File.Delete(old);
            deleted++;
        }
        return (true, moved + deleted == 0 ? "Temizlenecek yedek bulunamadı." : $"{moved} yedek yedeksql klasörüne taşındı, {deleted} eski yedek silindi.");
    }

    private static (bool, string) CleanTemp()
    {
        long freed = 0;
        var temp = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(); // %TEMP%
        foreach (var f in Files(new DirectoryInfo(temp)))
        {
            try { var size = f.Length; f.Delete(); freed += size; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // kullanımdaki dosya
        }
        return (true, freed == 0 ? "Silinecek geçici dosya bulunamadı." : $"{freed / 1048576.0:0.#} MB geçici dosya silindi.");
    }

    /// <summary>Klasördeki ve alt klasörlerindeki dosyalar; okunamayan alt klasör atlanır.</summary>
    private static List<FileInfo> Files(DirectoryInfo dir)
    {
        var files = dir.GetFiles().ToList();
        foreach (var sub in dir.GetDirectories())
        {
            try { files.AddRange(Files(sub)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // erişim izni olmayan klasör
        }
        return files;
    }

    private static (bool, string) RestartExplorer()
    {
        foreach (var p in Process.GetProcessesByName("explorer")) p.Kill();
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false });
        return (true, "Masaüstü yeniden başlatıldı.");
    }
}
