using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Drabedor.Agent.Core;

/// <summary>
/// Holds the built-in repair tools and training videos, and ranks them against a free-text query;
/// all matching runs on text passed through Fold.
/// </summary>
internal static class HelpCatalog
{
    public sealed record Item(string Title, string Text, string Keywords, string? Action = null,
        string? Video = null, bool Confirm = false, string? Page = null);

    public static string? Edition()
    {
        // Label and Original are folded together, so a key can match either one; a null Label
        // counts as empty.
        var exes = EvvotiaScanner.Last?.Select(e => Fold((e.Label ?? "") + " " + e.Original)).ToList();
        if (exes is not { Count: > 0 }) return null;
        // Returns the first key, in the dictionary's enumeration order, whose folded form appears
        // in any scanned entry, or null when nothing was scanned or nothing matches.
        return _usual.Keys.FirstOrDefault(key =>
        {
            var k = Fold(key).Trim();
            // An empty folded key would match every string, so it is skipped. A key that folds to
            // "market" also matches "gurcomm" followed by a digit at a word start.
            return k.Length > 0 && exes.Any(s => s.Contains(k) || (k == "market" && Regex.IsMatch(s, @"\bgurcomm\d")));
        });
    }

    /// <summary>
    /// The edition must be an exact key of the map, as Edition returns it, and folded must already
    /// be passed through Fold. The result is how many of that edition's terms it contains, or 0 for
    /// a null or unknown edition.
    /// </summary>
    public static int Usualness(string? edition, string folded)
    {
        if (edition == null || !_usual.TryGetValue(edition, out var usual)) return 0;
        return usual.Count(x => { var t = Fold(x).Trim(); return t.Length > 0 && folded.Contains(t); });
    }

    public static bool IsTool(string? action) => action != null && Tools.Any(t => t.Action == action);

    public static List<Item> Search(string? q)
    {
        var words = Fold(q).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // An empty or punctuation-only query lists every tool but no videos.
        if (words.Length == 0) return Tools.ToList();
        return Tools.Concat(Videos)
            .Select(i => (Entry: i, Folded: Fold(i.Title + " " + i.Text + " " + i.Keywords)))
            .Select(x => (x.Entry, Hits: words.Count(w => x.Folded.Contains(w))))
            .Where(x => x.Hits == words.Length || (words.Length > 2 && x.Hits >= words.Length - 1))
            .OrderByDescending(x => x.Hits)
            .ThenBy(x => x.Entry.Video != null)
            .Select(x => x.Entry)
            .ToList();
    }

    /// <summary>
    /// Lowercases with Turkish rules, strips accents and turns everything but letters and digits
    /// into spaces. For example, "Açılmıyor" becomes "acilmiyor" and "İşlem Öncesi" becomes "islem
    /// oncesi".
    /// </summary>
    public static string Fold(string? s)
    {
        var sb = new StringBuilder();
        var norm = (s ?? "").ToLower(new CultureInfo("tr-TR")).Normalize(NormalizationForm.FormD);
        foreach (var c in norm)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c is 'ı' ? 'i' : char.IsLetterOrDigit(c) ? c : ' ');
        return sb.ToString();
    }

    public static readonly Item[] Tools =
    [
        new("Zenrenix sorun gider (veritabanı onarımı)",
            "Zenrenix veritabanındaki bozuk tabloları bulur ve onarır. Program açılmıyor, kilitleniyor ya da tablo hatası veriyorsa deneyin.",
            "evvotia acilmiyor donuyor kilitlendi hata tablo bozuk crashed onarim veritabani mysql", Action: "builtin:repair", Confirm: true),
        new("İşlem öncesi yedek al",
            "Zenrenix veritabanlarının yedeğini prg1\\İşlem Öncesi Yedekler klasörüne alır.",
            "yedek al backup veritabani kayip", Action: "builtin:backup"),
        new("Terazi sorun gider",
            "Zenrenix'u kapatır, COM portlarını yeniler ve terazinin port numarasını Zenrenix ayarına göre düzeltir. Yönetici izni ister.",
            "terazi tarti com port baglanmiyor agirlik gelmiyor okumuyor", Action: "builtin:terazi", Confirm: true),
        new("Terazi kontrol et",
            "Terazinin bağlı olduğu COM portu dinler; teraziden gelen veriyi canlı gösterir. Port bilinmiyorsa tüm portları tarar.",
            "terazi tarti kontrol test com port veri geliyor mu agirlik okumuyor hangi port", Page: "terazi"),
        new("Yazarkasa sorun gider",
            "Takılan POS / yazarkasa programlarını (Ingenico, Inpos) kapatır. Ardından POS cihazını yeniden başlatın.",
            "yazarkasa pos okc ingenico inpos fis cikmiyor odeme kart takildi", Action: "builtin:pos", Confirm: true),
        new("Diski temizle",
            "Zenrenix klasörlerindeki dağınık .sql yedeklerini yedeksql klasörüne taşır, 1 aydan eski yedekleri siler.",
            "disk dolu yer yok c surucusu temizle yavas sql yedek", Action: "builtin:diskclean", Confirm: true),
        new("MySQL servisini yeniden başlat",
            "Veritabanı servisini durdurup yeniden başlatır. Zenrenix veritabanına bağlanamıyorsa deneyin. Yönetici izni ister.",
            "mysql baglanamiyor veritabani servis odbc baglanti hatasi", Action: "builtin:mysql", Confirm: true),
        new("Yazıcı kuyruğunu temizle",
            "Takılan yazdırma işlerini siler ve yazıcı servisini yeniden başlatır. Yönetici izni ister.",
            "yazici yazdirmiyor fis barkod etiket kuyruk takildi print", Action: "builtin:spooler", Confirm: true),
        new("Geçici dosyaları temizle",
            "Windows'un geçici dosyalarını siler.",
            "gecici temp yavas disk dolu temizle", Action: "builtin:temp"),
        new("Saati eşitle",
            "Bilgisayarın saatini internetten eşitler. Yönetici izni ister.",
            "saat tarih yanlis senkron e-fatura", Action: "builtin:time"),
        new("Masaüstünü yeniden başlat",
            "Donan görev çubuğunu / masaüstünü (Explorer) yeniden başlatır.",
            "masaustu gorev cubugu dondu explorer simge", Action: "builtin:explorer"),
    ];

    /// <summary>
    /// The title is repeated in the keywords, so every video can be found by its own title.
    /// </summary>
    private static IEnumerable<Item> V(string version, params (string Title, string Url)[] list) =>
        list.Select(v => new Item("Eğitim: " + v.Title, "Zenrenix " + version + " eğitim videosu.",
            "egitim video nasil yapilir " + v.Title, Video: v.Url));

    public static readonly Item[] Videos =
    [
        .. V("Zirai 9 / Ticari 5",
            ("Genel Eğitim Videosu", "https://youtu.be/AA09DdWznqQ"),
            ("Stok Kartı - Ürün Kartı Ekleme / Silme / Düzenleme", "https://www.youtube.com/watch?v=sTeJZPcBqGI"),
            ("Müşteri Kartları Ekleme / Silme / Düzenleme", "https://youtu.be/PRukMq3vO10"),
            ("Firma Kartı Ekleme / Silme / Düzenleme", "https://youtu.be/TfYGxOvh7lM"),
            ("Mal Alış - Stok Giriş - Fatura Giriş", "https://youtu.be/p6yzAXDSDoA"),
            ("Satış İşlemleri", "https://youtu.be/kHCCb2W4luc"),
            ("Müşteri Hesapları", "https://youtu.be/jZbYwBvi36A"),
            ("Firma Hesapları", "https://youtu.be/vMTd9kXiB6A"),
            ("Stoklar", "https://youtu.be/g6ZDGU_Z4IU"),
            ("Raporlar", "https://youtu.be/h38YCLH4UtM"),
            ("Kasa İşlemleri", "https://www.youtube.com/watch?v=mTdu1Vu9nj4"),
            ("Banka İşlemleri", "https://youtu.be/teu6xarJNCw"),
            ("Fatura Oluşturma İşlemleri", "https://youtu.be/LXOR374ei2o")),
        .. V("diğer sürümler",
            ("Genel Eğitim Videosu", "https://youtu.be/9uGOegWv-Ok"),
            ("Stok Kartı - Ürün Kartı Ekleme / Silme / Düzenleme", "https://www.youtube.com/watch?v=Kd3dbVHopvk"),
            ("Müşteri Kartları Ekleme / Silme / Düzenleme", "https://www.youtube.com/watch?v=8bISE_izgm0"),
            ("Firma Kartı Ekleme / Silme / Düzenleme", "https://www.youtube.com/watch?v=CQExCVFDAHs"),
            ("Mal Alış - Stok Giriş - Fatura Giriş", "https://www.youtube.com/watch?v=Dk_obqCZhIM"),
            ("Müşteri Hesapları", "https://www.youtube.com/watch?v=ue06G36lX9g"),
            ("Firma Hesapları", "https://www.youtube.com/watch?v=etczt1mrPp4"),
            ("Stoklar", "https://www.youtube.com/watch?v=csyUPYtgeOI"),
            ("Stok Hareketleri (Ayrıntılı)", "https://www.youtube.com/watch?v=vNav4rT1NNI"),
            ("Raporlar", "https://www.youtube.com/watch?v=fRUuG87afhI"),
            ("Çek İşlemleri", "https://www.youtube.com/watch?v=bM1zoahwWNc"),
            ("Kasa İşlemleri", "https://www.youtube.com/watch?v=BttXItwPXhA"),
            ("Banka İşlemleri", "https://www.youtube.com/watch?v=oFrWrZt9qb0"),
            ("Fatura Oluşturma İşlemleri", "https://www.youtube.com/watch?v=Qt4pksVtVx0"),
            ("Sipariş Ekranı", "https://www.youtube.com/watch?v=mG1BrKX59FE"),
            ("SMS İşlemleri", "https://www.youtube.com/watch?v=xE3CxUuq2q0"),
            ("İstatistikler", "https://www.youtube.com/watch?v=Ww5ceGCAZ1o")),
    ];

    /// <summary>
    /// Replaces the whole map. Keys are looked up with the default, case-sensitive comparer in
    /// Usualness.
    /// </summary>
    public static void SetUsual(Dictionary<string, string[]> map)
    {
        _usual = map;
    }
    private static Dictionary<string, string[]> _usual = new()
    {
        ["Market"] = ["terazi", "açılmıyor", "yazarkasa"],
    };
}
