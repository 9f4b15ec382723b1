using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Drabedor.Agent.Session;

/// <summary>
/// DXGI Desktop Duplication ile GPU tarafı yakalama. GDI BitBlt'ten belirgin
/// şekilde ucuz: donanım composed yüzeyi kopyalanır ve değişmeyen frame'lerde
/// CPU'ya tarama gelmez (AcquireNextFrame timeout). Yalnız 2D masaüstü görüntüsü için;
/// herhangi bir hata ile <see cref="TryCreate"/> null döner ve çağıran taraf
/// GDI yoluna geçer.
///
/// D3D11 / DXGI çağrıları informational başarı kodları da dönebiliyor; bu yüzden
/// tüm çağrılar <see cref="Check"/>'ten geçiyor ve yalnız negatif (FAILED)
/// değerlerde istisna atılıyor.
/// </summary>
internal sealed class DxgiDuplicator : IDisposable
{
    public enum Result { Frame, Unchanged, Lost }

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);

    // vtable slotları
    private const int IDXGIFACTORY1_ENUMADAPTERS1 = 12;
    private const int IDXGIADAPTER_ENUMOUTPUTS = 7;
    private const int IDXGIOUTPUT_GETDESC = 7;
    private const int IDXGIOUTPUT1_DUPLICATEOUTPUT = 22;
    private const int ODUPL_ACQUIRENEXTFRAME = 8;
    private const int ODUPL_RELEASEFRAME = 14;
    private const int ID3D11TEXTURE2D_GETDESC = 10;
    private const int ID3D11DEVICE_CREATETEXTURE2D = 5;
    private const int ID3D11DEVICECONTEXT_COPYRESOURCE = 47;
    private const int ID3D11DEVICECONTEXT_MAP = 14;
    private const int ID3D11DEVICECONTEXT_UNMAP = 15;

    private const int D3D_DRIVER_TYPE_UNKNOWN = 0;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 32;
    private const uint D3D11_SDK_VERSION = 7;
    private const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    private const int D3D11_USAGE_STAGING = 3;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out IntPtr factory);

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software,
        uint flags, IntPtr levels, uint levelCount, uint sdkVersion, out IntPtr device, out int level, out IntPtr context);

    private readonly int _w, _h;
    private IntPtr _device;
    private IntPtr _context;
    private IntPtr _dup;
    private IntPtr _staging;
    private bool _haveFrame;

    /// <summary>Aktif yakalama kapalı (HDR / uzak masaüstü): bu oturum boyunca tekrar denenmesin.</summary>
    public static volatile bool Disabled;
    private static string? _lastNote;

    /// <summary>En az bir frame'in staging'e başarıyla kopyalanıp kopyalanmadığı.</summary>
    public bool HadFrame => _haveFrame;

    private DxgiDuplicator(int w, int h) { _w = w; _h = h; }

    public static DxgiDuplicator? TryCreate(Rectangle bounds)
    {
        // GD_NODXGI=1 → DXGI yolu devre dışı, GDI kullanılır.
        if (Environment.GetEnvironmentVariable("GD_NODXGI") == "1" || Disabled) return null;
        var d = new DxgiDuplicator(bounds.Width, bounds.Height);
        try
        {
            d.Open(bounds);
            return d;
        }
        catch (Exception ex)
        {
            d.Dispose();
            Note("DXGI yakalama kullanılamıyor, GDI ile devam: " + ex.Message);
            return null;
        }
    }

    /// <summary>Aynı nedeni her bağlantıda değil, yalnız değiştiğinde ve bir kez yaz (günlük kalabalıklaşmasın).</summary>
    private static void Note(string m)
    {
        if (m != _lastNote) { _lastNote = m; Core.Log.Write(m); }
    }

    private void Open(Rectangle bounds)
    {
        Check(CreateDXGIFactory1(IID_IDXGIFactory1, out var factory), "CreateDXGIFactory1");
        try
        {
            IntPtr output = IntPtr.Zero, adapter = IntPtr.Zero;
            for (uint a = 0;; a++)
            {
                if (Call<EnumDel>(factory, IDXGIFACTORY1_ENUMADAPTERS1).Invoke(factory, a, out var ad) != 0) break;
                for (uint o = 0;; o++)
                {
                    if (Call<EnumDel>(ad, IDXGIADAPTER_ENUMOUTPUTS).Invoke(ad, o, out var op) != 0) break;
                    var desc = new DXGI_OUTPUT_DESC();
                    // DXGI masaüstü koordinatları ekran sınırlarıyla karşılaştırılır.
                    if (Call<OutDescDel>(op, IDXGIOUTPUT_GETDESC).Invoke(op, ref desc) == 0 &&
                        desc.AttachedToDesktop != 0 &&
                        desc.Left == bounds.Left && desc.Top == bounds.Top &&
                        desc.Right == bounds.Right && desc.Bottom == bounds.Bottom)
                    {
                        // Rotation: 1=identity, 2=90, 3=180, 4=270; yalnız identity destekleniyor.
                        if (desc.Rotation > 1) { Marshal.Release(op); Marshal.Release(ad); throw new NotSupportedException("ekran döndürülmüş"); }
                        output = op; adapter = ad;
                        break;
                    }
                    Marshal.Release(op);
                }
                if (output != IntPtr.Zero) break;
                Marshal.Release(ad);
            }
            if (output == IntPtr.Zero) throw new NotSupportedException("ekran DXGI'da bulunamadı");

            try
            {
                int hr = D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, IntPtr.Zero,
                                           D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0,
                                           D3D11_SDK_VERSION, out _device, out _, out _context);
                Check(hr, "D3D11CreateDevice");

                // DuplicateOutput IDXGIOutput1'te.
                Guid iid = IID_IDXGIOutput1;
                Check(Marshal.QueryInterface(output, ref iid, out var output1), "IDXGIOutput1");
                try
                {
                    Check(Call<DupDel>(output1, IDXGIOUTPUT1_DUPLICATEOUTPUT).Invoke(output1, _device, out _dup), "DuplicateOutput");
                }
                finally
                {
                    Marshal.Release(output1);
                }
            }
            finally
            {
                Marshal.Release(output);
                Marshal.Release(adapter);
            }
        }
        finally
        {
            Marshal.Release(factory);
        }
    }

    /// <summary>Masaüstünü <paramref name="dst"/>'e (32bppArgb, <paramref name="dstStride"/>) yazar.
    /// <paramref name="copyEvenIfUnchanged"/>: değişim olmasa bile son görüntü yazılır.</summary>
    public Result Capture(IntPtr dst, int dstStride, bool copyEvenIfUnchanged)
    {
        var info = new DXGI_OUTDUPL_FRAME_INFO();
        var hr = Call<AcquireDel>(_dup, ODUPL_ACQUIRENEXTFRAME).Invoke(_dup, (uint)(_haveFrame ? 0 : 100), ref info, out var res);
        if (hr == DXGI_ERROR_WAIT_TIMEOUT)
        {
            if (!_haveFrame) return Result.Lost;          // ilk yakalamada frame yok → zaman aşımı
            if (copyEvenIfUnchanged) CopyStaging(dst, dstStride);
            return Result.Unchanged;
        }
        if (hr == DXGI_ERROR_ACCESS_LOST || hr < 0) return Result.Lost;

        try
        {
            // LastPresentTime = 0 → yalnız fare güncellemesi; ilk frame yine de alınır.
            bool fresh = info.LastPresentTime != 0 || !_haveFrame;
            if (fresh)
            {
                // Texture2D
                Guid tiid = IID_ID3D11Texture2D;
                Check(Marshal.QueryInterface(res, ref tiid, out var tex), "Texture2D");
                try
                {
                    if (_staging == IntPtr.Zero)
                    {
                        var desc = new D3D11_TEXTURE2D_DESC();
                        Call<TexDescDel>(tex, ID3D11TEXTURE2D_GETDESC).Invoke(tex, ref desc);
                        if (desc.Format != DXGI_FORMAT_B8G8R8A8_UNORM)
                            throw new NotSupportedException($"masaüstü biçimi {desc.Format} (HDR?)");
                        if (desc.Width != _w || desc.Height != _h) throw new NotSupportedException($"boyut {desc.Width}x{desc.Height}");
                        desc.MipLevels = 1; desc.ArraySize = 1; desc.SampleCount = 1; desc.SampleQuality = 0;
                        desc.Usage = D3D11_USAGE_STAGING; desc.BindFlags = 0; desc.CPUAccessFlags = 0x00020000; // CPU okuma
                        desc.MiscFlags = 0;
                        Check(Call<CreateTexDel>(_device, ID3D11DEVICE_CREATETEXTURE2D).Invoke(_device, ref desc, IntPtr.Zero, out _staging), "CreateTexture2D");
                    }
                    Call<CopyDel>(_context, ID3D11DEVICECONTEXT_COPYRESOURCE).Invoke(_context, _staging, tex);
                }
                finally
                {
                    Marshal.Release(tex);
                }
                _haveFrame = true;
            }
            if (fresh || copyEvenIfUnchanged) CopyStaging(dst, dstStride);
            return fresh ? Result.Frame : Result.Unchanged;
        }
        finally
        {
            Marshal.Release(res);
            Call<ReleaseFrameDel>(_dup, ODUPL_RELEASEFRAME).Invoke(_dup);
        }
    }

    private unsafe void CopyStaging(IntPtr dst, int dstStride)
    {
        var map = new D3D11_MAPPED_SUBRESOURCE();
        Check(Call<MapDel>(_context, ID3D11DEVICECONTEXT_MAP).Invoke(_context, _staging, 0, 1 /* READ */, 0, ref map), "Map");
        try
        {
            int rowBytes = _w * 4;                             // BGRA
            var sp = (byte*)map.pData;
            var dp = (byte*)dst;
            for (int y = 0; y < _h; y++)
                Buffer.MemoryCopy(sp + (long)y * map.RowPitch, dp + (long)y * dstStride, dstStride, rowBytes);
        }
        finally
        {
            Call<UnmapDel>(_context, ID3D11DEVICECONTEXT_UNMAP).Invoke(_context, _staging, 0);
        }
    }

    public void Dispose()
    {
        var items = new[] { _staging, _dup, _context, _device };
        foreach (var p in items) { if (p != IntPtr.Zero) Marshal.Release(p); }
        _staging = _dup = _context = _device = IntPtr.Zero;
    }

    private static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException($"{what} (0x{hr:X8})", hr);
    }

    private static T Call<T>(IntPtr obj, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
    }

    // ---------------------------------------------------------------- delegates

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int AcquireDel(IntPtr self, uint timeoutMs, ref DXGI_OUTDUPL_FRAME_INFO info, out IntPtr resource);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyDel(IntPtr self, IntPtr dst, IntPtr src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexDel(IntPtr self, ref D3D11_TEXTURE2D_DESC desc, IntPtr init, out IntPtr tex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DupDel(IntPtr self, IntPtr device, out IntPtr dup);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumDel(IntPtr self, uint index, out IntPtr item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapDel(IntPtr self, IntPtr res, uint sub, int type, uint flags, ref D3D11_MAPPED_SUBRESOURCE m);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int OutDescDel(IntPtr self, ref DXGI_OUTPUT_DESC desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ReleaseFrameDel(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void TexDescDel(IntPtr self, ref D3D11_TEXTURE2D_DESC desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapDel(IntPtr self, IntPtr res, uint sub);

    private struct D3D11_MAPPED_SUBRESOURCE
    {
        public IntPtr pData;
        public int RowPitch, DepthPitch;
    }

    private struct D3D11_TEXTURE2D_DESC
    {
        public int Width, Height, MipLevels, ArraySize, Format;
        public int SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    private struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime, LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced, ProtectedContentMaskedOut;
        public int PointerX, PointerY, PointerVisible;
        public uint TotalMetadataBufferSize, PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public int Left, Top, Right, Bottom;
        public int AttachedToDesktop, Rotation;
        public IntPtr Monitor;
    }
}
