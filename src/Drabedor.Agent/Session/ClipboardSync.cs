using System.Collections.Specialized;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.Session;

/// <summary>Pano ile dosya alışverişi: buradaki kopyalanmış dosyalar ve teknisyenden gelenlerin panoya konması.</summary>
internal sealed class ClipboardSync
{
    /// <summary>Bu bilgisayarda panoya kopyalanmış dosyalar (teknisyen "get" ile sırasıyla alır).</summary>
    public string[] CopiedFiles => Sta(() => Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : [], []);

    /// <summary>Dosyaları yapıştırılmak üzere panoya koyar.</summary>
    public void SetFiles(string[] paths) => Sta(() =>
    {
        var list = new StringCollection();
        list.AddRange(paths);
        Clipboard.SetFileDropList(list);
        return true;
    }, false);

    // Pano yalnızca STA iş parçacığından kullanılabilir; veri kanalı iş parçacığı MTA'dır.
    private static T Sta<T>(Func<T> work, T fallback)
    {
        var result = fallback;
        var t = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { Log.Write("Pano kullanılamadı: " + ex.Message); }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return result;
    }
}
