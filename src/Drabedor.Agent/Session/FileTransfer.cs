using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using Drabedor.Agent.Core;
using Drabedor.Agent.Input;

namespace Drabedor.Agent.Session;

/// <summary>
/// Dosya aktarımı — data channel üzerinden çift yönlü.
///
/// İki yön:
///   • İstemci → Ajan: istemci "fs" (meta, size) + binary parçalar + "fe" gönderir. Ajan
///     dosyayı masaüstüne, istenen klasöre ya da panoya (geçici klasör üzerinden) yazar;
///     aynı ad varsa "ad (1).uzantı" biçiminde yeni ad seçer.
///   • Ajan → İstemci: ajan aynı protokolle gönderir.
///
/// Gelen binary parçalar belleği doldurmasın diye doğrudan FileStream'e yazılır.
/// Boyut sınırı MaxIncomingBytes (4 GB).
/// </summary>
internal sealed class FileTransfer : IDisposable
{
    private const int ChunkSize = 16384;
    private const long MaxIncomingBytes = 4L << 30; // zararlı/bozuk istemci diski dolduramasın
    private const ulong MaxBuffered = 1 << 20; // gönderimde kanal tamponu üst sınırı

    private static readonly string DesktopDir =
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static readonly string StagingRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drabedor", "transfer");

    private readonly RTCDataChannel _channel;
    private readonly ClipboardSync _clipboard;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _sendCts;
    public event Action<string>? FileReceived; // UI'da gösterilebilsin diye

    // Gelen dosya durumu
    private FileStream? _incoming;
    private string _incomingPath = "";
    private long _incomingSize;
    private long _received;
    private bool _incomingToClipboard;
    private readonly List<string> _pasteBatch = new();
    private bool _incomingLastOfPaste;
    private string? _pasteRoot;

    public FileTransfer(RTCDataChannel channel, ClipboardSync clipboard)
    {
        _channel = channel;
        _clipboard = clipboard;
        _channel.onmessage += OnMessage;
        CleanupStaging();
    }

    private void OnMessage(RTCDataChannel channel, DataChannelPayloadProtocols proto, byte[] data)
    {
        try
        {
            if (proto is DataChannelPayloadProtocols.WebRTC_Binary_Partial
                or DataChannelPayloadProtocols.WebRTC_Binary)
            {
                if (_incoming is null) return;
                _received += data.Length;
                if (_received > _incomingSize || _received > MaxIncomingBytes)
                {
                    AbortIncoming("boyut aşıldı");
                    return;
                }
                _incoming.Write(data, 0, data.Length);
                return;
            }

            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            switch (root.GetProperty("t").GetString())
            {
                case "fs":
                    BeginIncoming(root.GetProperty("name").GetString() ?? "dosya",
                                  root.GetProperty("size").GetInt64(),
                                  root.TryGetProperty("clip", out var c) && c.GetBoolean(),
                                  root.TryGetProperty("dir", out var d) ? d.GetString() : null,
                                  root.TryGetProperty("rel", out var rel) ? rel.GetString() : null);
                    _incomingLastOfPaste = root.TryGetProperty("last", out var l) && l.GetBoolean();
                    break;
                case "ls":
                    List(root.GetProperty("path").GetString() ?? "");
                    break;
                case "dl":
                    var dlPath = root.GetProperty("path").GetString() ?? "";
                    if (File.Exists(dlPath)) _ = SendFileAsync(dlPath);
                    break;
                case "fe":
                    EndIncoming();
                    break;
                case "fx":
                    AbortIncoming("gönderen iptal etti");
                    break;
                case "cancel":
                    _sendCts?.Cancel();
                    break;
                case "get":
                    int i = root.GetProperty("i").GetInt32();
                    var copied = _clipboard.CopiedFiles;
                    if (i >= 0 && i < copied.Length) _ = SendFileAsync(copied[i]);
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Log.Write("Dosya aktarım hatası: " + ex.Message);
            AbortIncoming(ex.Message);
        }
    }

    private void BeginIncoming(string name, long size, bool toClipboard, string? targetDir, string? rel = null)
    {
        AbortIncoming(null);
        if (size < 0 || size > MaxIncomingBytes) throw new InvalidOperationException("Dosya çok büyük.");

        string dir;
        // Yapıştırma: yolu göreli ise (klasör ağacı) staging altında aynı yapıyla oluştur.
        if (toClipboard && PasteFolder(rel) is { Length: > 0 } sub)
        {
            _pasteRoot ??= Path.Combine(StagingRoot, Guid.NewGuid().ToString("N"));
            dir = Path.Combine(_pasteRoot, sub);
            var topDir = Path.Combine(_pasteRoot, sub.Split(Path.DirectorySeparatorChar)[0]);
            if (!_pasteBatch.Contains(topDir)) _pasteBatch.Add(topDir);
        }
        else
        {
            dir = toClipboard ? Path.Combine(StagingRoot, Guid.NewGuid().ToString("N"))
                : !string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir) ? targetDir : DesktopDir;
        }
        Directory.CreateDirectory(dir);
        _incomingPath = UniquePath(dir, SafeName(name));
        _incoming = new FileStream(_incomingPath, FileMode.CreateNew, FileAccess.Write);
        _incomingSize = size;
        _received = 0;
        _incomingToClipboard = toClipboard;
    }

    private void EndIncoming()
    {
        if (_incoming is null) return;
        _incoming.Dispose();
        _incoming = null;
        bool whole = _received == _incomingSize;
        if (!whole)
        {
            File.Delete(_incomingPath);
            Log.Write("Dosya eksik geldi, silindi.");
            if (!_incomingToClipboard || !_incomingLastOfPaste) return; // paketin sonuncusuysa gelenler yine yapıştırılır
        }
        else Log.Write($"Dosya alındı: {_incomingPath} ({_received} bayt)");

        var name = Path.GetFileName(_incomingPath);
        if (_incomingToClipboard)
        {
            if (whole && !_pasteBatch.Any(p => _incomingPath.StartsWith(p + Path.DirectorySeparatorChar)))
                _pasteBatch.Add(_incomingPath);     // tekil dosya (kök düzeyi)
            if (!_incomingLastOfPaste) return; // paket bitmedi
            _pasteRoot = null;                 // paket bitti, sonraki yapıştırma yeni kök alır
            if (_pasteBatch.Count == 0) return; // pakette tam gelen dosya yok
            // Panoya dosya olarak ver + uygulamada Ctrl+V ile yapıştır.
            _clipboard.SetFiles(_pasteBatch.ToArray());
            int n = _pasteBatch.Count;
            _pasteBatch.Clear();
            Thread.Sleep(250);
            Native.Key("ControlLeft", false);   // basılı kalmış Ctrl tuşlarını bırak
            Native.Key("ControlRight", false);
            InputHandler.PressCombo("ControlLeft", "KeyV");
            Log.Write($"Yapıştırılan dosyalar: {n} (Ctrl+V gönderildi)");
            Send(new { t = "pasted", n });
        }
        else
        {
            var where = Path.GetDirectoryName(_incomingPath) == DesktopDir ? "masaüstüne" : Path.GetDirectoryName(_incomingPath) + " klasörüne";
            FileReceived?.Invoke($"{name} {where} kaydedildi.");
            Send(new { t = "saved", name, dir = Path.GetDirectoryName(_incomingPath) });
        }
    }

    private void AbortIncoming(string? reason)
    {
        if (_incoming is null) return;
        _incoming.Dispose();
        _incoming = null;
        try { File.Delete(_incomingPath); } catch (IOException) { }
        if (_incomingToClipboard) { _pasteBatch.Clear(); _pasteRoot = null; } // yarıda kalan yapıştırma paketi bırakılır
        if (reason is not null) Log.Write("Dosya alımı iptal: " + reason);
    }

    /// <summary>Gezgin için bir klasörü listeler. path boşsa kök (kısayollar + sürücüler).</summary>
    private void List(string path)
    {
        try
        {
            if (path.Length == 0)
            {
                // Önce var olan kısayol klasörleri, sonra hazır sürücüler.
                var shortcuts = new[]
                    {
                        ("Masaüstü", DesktopDir),
                        ("Belgeler", Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
                        ("İndirilenler", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                        ("ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
                    }.Where(p => !string.IsNullOrEmpty(p.Item2) && Directory.Exists(p.Item2))
                     .Select(p => new FsItem(p.Item1, p.Item2, true, 0, 0));
                var drives = DriveInfo.GetDrives().Where(dr => dr.IsReady)
                    .Select(dr => new FsItem((dr.Name.TrimEnd(Path.DirectorySeparatorChar) + " " + dr.VolumeLabel).Trim(), dr.Name, true, 0, 0));
                Send(new { t = "ls", path, parent = (string?)null,
                           items = shortcuts.Concat(drives).ToArray() });
                return;
            }
            var dir = new DirectoryInfo(path);
            var items = new List<FsItem>();
            foreach (var e in dir.EnumerateFileSystemInfos())
            {
                if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System)) continue;
                bool isDir = (e.Attributes & FileAttributes.Directory) != 0;
                items.Add(new FsItem(e.Name, e.FullName, isDir, isDir ? 0 : ((FileInfo)e).Length,
                          new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
                if (items.Count >= 2000) break; // aşırı büyük klasörlerde belleği koru
            }
            var arr = items.OrderBy(x => !x.d).ThenBy(x => x.n, StringComparer.CurrentCultureIgnoreCase).ToArray();
            Send(new { t = "ls", path = dir.FullName, parent = dir.Parent?.FullName ?? "", items = arr });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            Send(new { t = "lserr", path, error = ex is UnauthorizedAccessException ? "Bu klasöre erişim izni yok (Yönetici izni gerekebilir)." : ex.Message });
        }
    }

    private void Send(object o)
    {
        if (_channel.readyState != RTCDataChannelState.open) return;
        _channel.send(JsonSerializer.Serialize(o));
    }

    public async Task SendFileAsync(string path)
    {
        await _sendLock.WaitAsync();
        var cts = _sendCts = new CancellationTokenSource();
        try
        {
            var fi = new FileInfo(path);
            _channel.send(JsonSerializer.Serialize(new { t = "fs", name = fi.Name, size = fi.Length }));
            using var fs = fi.OpenRead();
            var buf = new byte[ChunkSize];
            int n;
            while ((n = await fs.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                while (_channel.bufferedAmount > MaxBuffered && _channel.readyState == RTCDataChannelState.open && !cts.IsCancellationRequested)
                    await Task.Delay(10);
                if (_channel.readyState != RTCDataChannelState.open) return;
                if (cts.IsCancellationRequested)
                {
                    _channel.send(JsonSerializer.Serialize(new { t = "fx" }));
                    Log.Write("Dosya gönderimi iptal edildi: " + path);
                    return;
                }
                _channel.send(buf, 0, n);
            }
            _channel.send(JsonSerializer.Serialize(new { t = "fe" }));
            Log.Write("Dosya gönderildi: " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Dosya gönderilemedi: " + ex.Message);
            Send(new { t = "fx" }); // istemci yarım aktarımı beklemesin
        }
        finally
        {
            _sendCts = null;
            cts.Dispose();
            _sendLock.Release();
        }
    }

    /// <summary>Aktarım geçici klasörü — 1 günden eski klasörler temizlenir.</summary>
    private static void CleanupStaging()
    {
        try
        {
            if (!Directory.Exists(StagingRoot)) return;
            foreach (var d in Directory.GetDirectories(StagingRoot))
                if (Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddDays(-1))
                {
                    try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Göreli yolu ('/' ya da '\' ayraçlı) yapışacak klasör alt yoluna çevirir;
    /// boş ve yalnızca noktadan oluşan parçalar ('.', "..") atılır. Tek dosyada boş döner.</summary>
    internal static string PasteFolder(string? rel)
        => string.Join(Path.DirectorySeparatorChar.ToString(), (rel ?? "").Split('/', '\\').Where(p => p.Trim().Trim('.').Length > 0).Select(SafeName));

    private static string SafeName(string name)
    {
        name = Path.GetFileName(name);
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "dosya" : name;
    }

    private static string UniquePath(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        int i = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            i++;
        }
        return path;
    }

    public void Dispose()
    {
        _sendCts?.Cancel();
        AbortIncoming("oturum kapandı");
    }
}
