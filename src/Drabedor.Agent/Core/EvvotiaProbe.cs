using System.Diagnostics;

namespace Drabedor.Agent.Core;

/// <summary>Zenrenix kurulumundan bilgi okur: sürüm türü (kurulum klasöründeki evvotia.ini) ve firma kaydı (MySQL).</summary>
internal static class EvvotiaProbe
{
    /// <summary>Zenrenix firma kaydı: veritabanı, ünvan, vergi dairesi, vergi/TC no, adres, e-posta, web, firma kodu.</summary>
    public sealed record Profile(string Veritabani, string Unvan, string VergiDairesi, string VergiNo,
        string Adres, string Eposta, string Web, string Kod)
    {
        public string Yetkili { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Il { get; set; } = "";
        public string Ilce { get; set; } = "";
    }

    /// <summary>Kurulum klasöründeki evvotia.ini dosyasının "Surum=" satırı (ör. "Market"); yoksa null.</summary>
    public static string? Edition(string? installDir)
    {
        if (installDir == null) return null;
        var ini = Path.Combine(installDir, "evvotia.ini");
        try
        {
            if (!File.Exists(ini)) return null;
            var line = File.ReadAllLines(ini).FirstOrDefault(l => l.TrimStart().StartsWith("Surum=", StringComparison.OrdinalIgnoreCase));
            var value = line?.Substring(line.IndexOf('=') + 1).Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Sürüm türü okunamadı: " + ex.Message);
            return null;
        }
    }

    public const string Database = "ana";

    /// <summary>Zenrenix'in "ana" veritabanındaki firma kaydı; veritabanı ya da kayıt yoksa null.</summary>
    public static Profile? ReadProfile()
    {
        var (ok, output) = Mysql("-N", "-B", "-e",
            "SELECT unvan, vergidairesi, vergino, adres, eposta, web, kod, yetkili, telefon, il, ilce FROM firma LIMIT 1", Database);
        var f = output.Split('\n')[0].Split('\t');
        if (!ok || f.Length < 11) return null;
        string V(int i) => f[i].Trim() == "NULL" ? "" : f[i].Trim();
        return new Profile(Database, V(0), V(1), V(2), V(3), V(4), V(5), V(6)) { Yetkili = V(7), Telefon = V(8), Il = V(9), Ilce = V(10) };
    }

    /// <summary>Zenrenix'in MySQL istemcisini (mysql) çalıştırır; bağlantı bilgisi MySQL'in kendi ayar dosyasından gelir.</summary>
    internal static (bool Ok, string Output) Mysql(params string[] args) => Run("mysql", args);

    internal static (bool Ok, string Output) Run(string program, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) Log.Write($"{program} başarısız ({p.ExitCode}): {err.Result.Trim()}");
            return (p.ExitCode == 0, p.ExitCode == 0 ? output : err.Result.Trim());
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Write($"{program} çalıştırılamadı: " + ex.Message);
            return (false, ex.Message);
        }
    }
}

/// <summary>Bağlanan teknisyenin onay penceresinde görünen adı.</summary>
internal static class RebootMarker
{
    public static string TechOf(string who) => string.IsNullOrWhiteSpace(who) ? "Bir teknisyen" : who.Trim();
}
