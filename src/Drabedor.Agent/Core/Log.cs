using System.Reflection;

namespace Drabedor.Agent.Core;

/// <summary>Ajanın günlüğü: AgentPaths.DataDir altındaki agent.log dosyası.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AgentPaths.DataDir);
                File.AppendAllText(Path.Combine(AgentPaths.DataDir, "agent.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>Ajanın kalıcı dosyalarının klasörü (kimlik, son talep, günlük).</summary>
internal static class AgentPaths
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drabedor");
}

internal static class Compat
{
    /// <summary>Çalışan DrabedorAgent.exe'nin yolu (Mono'da süreç yolu mono'nun kendisidir).</summary>
    public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
}
