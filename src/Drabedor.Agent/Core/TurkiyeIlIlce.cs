using System.Globalization;

namespace Drabedor.Agent.Core;

/// <summary>Türkiye'nin 81 ili ve ilçeleri (TurkiyeIlIlce.txt, satır başına "İL: İLÇE, İLÇE, …").</summary>
internal static class TurkiyeIlIlce
{
    private static readonly CultureInfo Tr = new("tr-TR");
    private static readonly Dictionary<string, string[]> ByName = Load();

    public static string[] Iller { get; } = ByName.Keys.OrderBy(x => x, StringComparer.Create(Tr, false)).ToArray();

    /// <summary>İlin ilçeleri; bilinmeyen il için boş.</summary>
    public static string[] Ilceler(string? il) => il != null && ByName.TryGetValue(il.Trim().ToUpper(Tr), out var list) ? list : [];

    /// <summary>Metinle (Türkçe büyük/küçük harf farkı gözetmeden) aynı olan öğe; yoksa null.</summary>
    public static string? Bul(string[] items, string? text) =>
        items.FirstOrDefault(i => i.ToUpper(Tr) == text?.Trim().ToUpper(Tr));

    /// <summary>Yazılan metne en uygun öğe: aynısı, aksanları yok sayınca aynısı, ya da tek öğenin başı; yoksa null.</summary>
    public static string? Tahmin(string[] items, string? text)
    {
        var folded = HelpCatalog.Fold(text).Trim();
        if (folded.Length == 0) return null;
        if (Bul(items, text) is { } exact) return exact;
        var same = items.FirstOrDefault(i => HelpCatalog.Fold(i) == folded);
        if (same != null) return same;
        var starts = items.Where(i => HelpCatalog.Fold(i).StartsWith(folded, StringComparison.Ordinal)).Take(2).ToList();
        return starts.Count == 1 ? starts[0] : null;
    }

    private static Dictionary<string, string[]> Load()
    {
        using var s = typeof(TurkiyeIlIlce).Assembly.GetManifestResourceStream("TurkiyeIlIlce.txt")!;
        using var r = new StreamReader(s);
        var list = new Dictionary<string, string[]>();
        while (r.ReadLine() is { } line)
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            list[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
        return list;
    }
}
