using System.Reflection;

namespace Drabedor.Agent.Core;

/// <summary>
/// Sunucu adresi. Kurulum sürümünde derlemeye gömülür (dotnet build -p:DrabedorServer=...);
/// DRABEDOR_SERVER ortam değişkeni onu geçersiz kılar.
/// </summary>
internal sealed class AgentConfig(string serverUrl)
{
    public string ServerUrl { get; } = serverUrl.TrimEnd('/');

    public static string? BakedServer => typeof(AgentConfig).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "DrabedorServer")?.Value;

    public static bool HasBakedServer => !string.IsNullOrEmpty(BakedServer);

    public static AgentConfig FromSettings() =>
        new(Environment.GetEnvironmentVariable("DRABEDOR_SERVER") ?? BakedServer ?? "");
}

internal enum AgentStatus { Connecting, Online, Reconnecting }

/// <summary>Sunucunun WhatsApp talebi için sunduğu bilgisayar.</summary>
internal sealed record WaMachine(string id, string ad);

internal static class AgentId
{
    /// <summary>Rakamları sağdan üçerli gruplar: 123456789 → "123 456 789".</summary>
    public static string Format(string? id)
    {
        if (string.IsNullOrEmpty(id)) return "— — —";
        var s = id!.Replace(" ", "");
        for (var i = s.Length - 3; i > 0; i -= 3) s = s.Insert(i, " ");
        return s;
    }
}

internal static class AnyDesk
{
    public static string Format(string id) => AgentId.Format(id);

    /// <summary>Bu bilgisayardaki AnyDesk kimliği (system.conf içindeki ad.anynet.id); yoksa null.</summary>
    public static string? ReadId()
    {
        foreach (var root in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData })
        {
            var conf = Path.Combine(Environment.GetFolderPath(root), "AnyDesk", "system.conf");
            try
            {
                if (!File.Exists(conf)) continue;
                var line = File.ReadAllLines(conf).FirstOrDefault(l => l.StartsWith("ad.anynet.id=", StringComparison.Ordinal));
                var id = line?.Substring("ad.anynet.id=".Length).Trim();
                if (!string.IsNullOrEmpty(id)) return id;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write("AnyDesk kimliği okunamadı: " + ex.Message);
            }
        }
        return null;
    }
}
