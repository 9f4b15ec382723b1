using System.IO;

namespace Drabedor.Agent.Core;

/// <summary>Bilgisayardaki evvotia.exe kurulumlarını bulur; sürüm/ürün bilgisini okur.</summary>
internal static class EvvotiaScanner
{
    public sealed class Exe
    {
        public string Path { get; set; } = "";
        public string Original { get; set; } = "";
        public string FileVersion { get; set; } = "";
        public string Product { get; set; } = "";
        /// <summary>Kurulumun sürüm türü (yalnız asıl evvotia.exe için).</summary>
        public string? Label { get; set; }
        /// <summary>Dosyanın son yazılma zamanı.</summary>
        public DateTimeOffset Modified { get; set; }
    }

    /// <summary>Her düzeyde atlanan klasör adları.</summary>
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Recovery",
        "node_modules", ".git", "WinSxS", "Temp",
    };

    /// <summary>Yalnız sürücü kökünün hemen altında atlanan klasörler.</summary>
    private static readonly HashSet<string> SkipAtRoot = new(StringComparer.OrdinalIgnoreCase)
    {
        "Program Files", "Program Files (x86)", "ProgramData", "Zenrenix kurulum dosyaları", "gurcomkur",
    };

    /// <summary>Klasör kökün hemen altındaysa ve kök düzeyinde atlanacaklardansa true.</summary>
    private static bool SetupCopy(DirectoryInfo d) => d.Parent?.Parent == null && SkipAtRoot.Contains(d.Name);

    /// <summary>Son taramanın sonucu.</summary>
    public static List<Exe>? Last { get; private set; }

    public static List<Exe> Scan()
    {
        var exes = ScanDisk();
        Last = exes;
        return exes;
    }

    private static List<Exe> ScanDisk()
    {
        var exes = new List<Exe>();
        var root = Path.GetPathRoot(Environment.SystemDirectory)!;
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (stack.Count > 0 && exes.Count < 50 && DateTime.UtcNow < deadline)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var f in dir.EnumerateFiles("evvotia.exe"))
                    exes.Add(Read(f));
                foreach (var sub in dir.EnumerateDirectories())
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0 && !Skip.Contains(sub.Name) && !SetupCopy(sub))
                        stack.Push(sub);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        }
        return exes;
    }

    private static Exe Read(FileInfo f)
    {
        var exe = new Exe { Path = f.FullName, Modified = f.LastWriteTime };
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(f.FullName);
            exe.Original = Path.GetFileNameWithoutExtension(vi.OriginalFilename ?? "");
            exe.FileVersion = vi.FileVersion ?? "";
            exe.Product = vi.ProductName ?? "";
        }
        catch (Exception ex)
        {
            Log.Write("Sürüm okunamadı " + f.FullName + ": " + ex.Message);
        }
        if (exe.Original.Equals("evvotia", StringComparison.OrdinalIgnoreCase))
            exe.Label = EvvotiaProbe.Edition(f.DirectoryName);
        return exe;
    }
}
