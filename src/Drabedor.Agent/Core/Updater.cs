using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Drabedor.Agent.Core;

/// <summary>Sunucudaki sürümü denetler, yenisini indirir ve çalışan exe'nin yerine koyup başlatır.</summary>
internal sealed class Updater(AgentConfig config)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string UpdateDir = Path.Combine(AgentPaths.DataDir, "update");

    public static Version Current => typeof(Updater).Assembly.GetName().Version!;

    /// <summary>
    /// Sunucuda daha yeni sürüm varsa indirir ve yolunu döner; güncelse null. allowPeek: aynı sürüm daha önce
    /// indirilmişse (arka plan denetimi) yeniden indirilmez, o dosya kullanılır.
    /// </summary>
    public async Task<string?> DownloadIfNewerAsync(CancellationToken ct, bool allowPeek)
    {
        using var answer = await Http.GetAsync(config.ServerUrl + "/agent/version", ct);
        answer.EnsureSuccessStatusCode();
        Version latest;
        try { latest = Version.Parse(JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("version").GetString()!); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("Sunucunun sürüm yanıtı okunamadı.", ex);
        }
        if (latest <= Current) return null;

        var exe = Path.Combine(UpdateDir, $"DrabedorAgent-{latest}.exe");
        if (allowPeek && File.Exists(exe)) return exe;
        Directory.CreateDirectory(UpdateDir);
        var part = exe + ".part";
        using (var r = await Http.GetAsync(config.ServerUrl + "/agent/download", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            using (var file = File.Create(part))
            using (var body = await r.Content.ReadAsStreamAsync())
                await body.CopyToAsync(file, 81920, ct);
            if (r.Content.Headers.ContentLength is { } size && new FileInfo(part).Length != size)
            {
                File.Delete(part);
                throw new IOException("İndirme yarım kaldı.");
            }
        }
        if (File.Exists(exe)) File.Delete(exe);
        File.Move(part, exe);
        Log.Write($"Yeni sürüm indirildi: {latest}");
        return exe;
    }

    /// <summary>Yeni exe'yi çalışanın yerine koyar ve başlatır (hidden: yalnız tepside, muted: simge durumunda).</summary>
    public void Apply(string exe, bool hidden, bool muted)
    {
        var self = Compat.ProcessPath!;
        var old = self + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(self, old); // çalışan exe silinemez ama adı değiştirilebilir
        File.Copy(exe, self);
        Log.Write($"Güncelleme uygulandı, yeni sürüm başlatılıyor: {exe}");
        Process.Start(new ProcessStartInfo(self, "--updated" + (hidden ? " --autostart" : muted ? " --minimized" : "")) { UseShellExecute = false });
    }
}

/// <summary>Sistem sürücüsünde boş yer azalınca kullanıcıyı bir kez uyarır.</summary>
internal static class DiskWatch
{
    internal static long Threshold = 2L << 30; // 2 GB
    private static bool _warned;

    public static async Task CheckAsync(CancellationToken ct)
    {
        if (_warned) return;
        var drive = new DriveInfo(Path.GetPathRoot(AgentPaths.DataDir)!);
        long free;
        try { free = await Task.Run(() => drive.AvailableFreeSpace, ct); }
        catch (IOException ex) { Log.Write("Boş alan okunamadı: " + ex.Message); return; }
        if (free >= Threshold || _warned) return;
        _warned = true;
        Log.Write($"Diskte yer az: {free / (1 << 20)} MB");
        UI.Toast.ShowCorner("Diskte yer azaldı",
            $"{drive.Name} sürücüsünde yalnızca {free / (double)(1 << 30):0.0} GB boş yer kaldı. Zenrenix yavaşlayabilir ya da yedek alamayabilir; " +
            "\"Diski temizle\" aracını deneyebilirsiniz.", 15000);
    }
}
