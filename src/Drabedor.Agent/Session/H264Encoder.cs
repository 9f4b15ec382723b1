/*
 * Encodes BGRA screen frames into H.264 through a Media Foundation encoder transform. The
 * constructor picks and configures a transform, then reads the SPS/PPS sequence header. In async
 * mode it also starts a pump thread. Each Encode call converts one frame to NV12, submits it, and
 * returns at most one encoded frame from a shared queue. That queue is filled by Drain, either
 * inline for synchronous transforms or from the pump thread on output events. The pump and Encode
 * coordinate only through two semaphores and that queue, so Encode must not be called before
 * construction finishes or after Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Drabedor.Agent.Session;

/// <summary>
/// Media Foundation üzerinden donanım ile H.264 düşük gecikmeli kodlama (NVENC, Quick Sync, AMD VCN).
/// Çip seçimi Windows'un kendi <c>MFTEnumEx</c> sırasına bırakılır; GPU yoksa kodlayıcı yine yazılım
/// kipine düşer.
///
/// Donanım sürücülerinin çoğu asenkron kip ister: giriş <c>ProcessInput</c>, çıkış
/// <c>ProcessOutput</c> ile, <c>METransformNeedInput</c> ve <c>METransformHaveOutput</c> olayları geldiğinde
/// yapılır.
///
/// Olaylar ayrı bir iş parçacığından okunur; kodlama çağrısı yalnızca onların sinyallerini bekler.
/// </summary>
internal sealed class H264Encoder : IVideoEncoder, IDisposable
{
    /// <summary>
    /// Native entry points are called directly; the methods without PreserveSig = false return
    /// HRESULTs that the code checks through Check.
    /// </summary>
    [DllImport("mfplat.dll")]
    static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")]
    static extern int MFTEnumEx(Guid category, uint flags, ref MFT_REGISTER_TYPE_INFO input, ref MFT_REGISTER_TYPE_INFO output, out IntPtr activates, out int count);
    [DllImport("mfplat.dll", PreserveSig = false)]
    static extern void MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll", PreserveSig = false)]
    static extern void MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll")]
    static extern int MFCreateMemoryBuffer(uint max, out IMFMediaBuffer buffer);

    /// <summary>
    /// Enumeration flags are combined in the constructor; leaving out the sync flag limits the
    /// search to asynchronous hardware transforms.
    /// </summary>
    const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    const uint MFT_ENUM_FLAG_HARDWARE = 0x4;
    const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;
    /// <summary>
    /// These HRESULTs are compared by value: not-accepting input is tolerated, need-more-input ends
    /// a drain, and stream-change triggers renegotiation.
    /// </summary>
    const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    static Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    static Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    static Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    static Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    static Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    static Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    static Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    static Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    // Kodek ayarları: salt okunur (önceden tanımlı).
    static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    static readonly Guid CODECAPI_AVEncCommonMaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    /// <summary>
    /// This key carries the same GUID value as MF_LOW_LATENCY, so low latency is requested both as
    /// a transform attribute and through the codec API.
    /// </summary>
    static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    static readonly Guid CODECAPI_AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    /// <summary>
    /// HardwareAvailable combines this with the cached probe result, so setting it to true reports
    /// no hardware without re-running the probe.
    /// </summary>
    public static volatile bool Failed;
    /// <summary>
    /// Flipped from 0 to 1 by Startup with Interlocked.Exchange, so only the first caller in the
    /// process runs MFStartup.
    /// </summary>
    static int _started;

    /// <summary>Donanım kodlayıcısı ölçülmüş şekilde vardı mı? Olmayana CPU'yu harcatmayız.</summary>
    public static bool HardwareAvailable => !Failed && _hw.Value;

    /// <summary>
    /// The lazy probe runs once per process: it opens a small hardware-only encoder and pushes one
    /// black 640x360 frame through it. Any exception makes the answer false and is logged once.
    /// </summary>
    static readonly Lazy<bool> _hw = new(() =>
    {
        try
        {
            // Task.Run moves the probe onto a thread-pool thread, which is MTA, so the
            // constructor's STA check does not reject it even when the first caller is an STA UI
            // thread.
            return Task.Run(() =>
            {
                using H264Encoder e = new(640, 360, 25, 1000, hardwareOnly: true);
                // The frame is 640 pixels of 4 bytes each per row, so the stride is 2560; the
                // probe only has to not throw, and a null return still counts as success.
                e.Encode(new byte[640 * 360 * 4], 640 * 4);
                return true;
            }).Result;
        }
        catch (Exception ex)
        {
            Core.Log.Write("H.264 donanım kodlayıcı yok: " + ex.GetBaseException().Message);
            return false;
        }
    });

    readonly int _w;
    readonly int _h;
    readonly int _fps;
    readonly IMFTransform _mft;
    readonly ICodecAPI? _codec;
    readonly bool _async;
    readonly bool _providesSamples;
    /// <summary>
    /// Output buffer size used when this code allocates samples for ProcessOutput; see the
    /// constructor for how it is sized.
    /// </summary>
    readonly uint _outSize;
    /// <summary>
    /// Counts METransformNeedInput events from the pump; each async Encode consumes one permit
    /// before it submits a frame.
    /// </summary>
    readonly SemaphoreSlim _needInput = new(0);
    /// <summary>
    /// Released by the pump only when a drain actually queued data, letting Encode return that
    /// frame in the same call.
    /// </summary>
    readonly SemaphoreSlim _haveOutput = new(0);
    /// <summary>
    /// Encoded frames, each with its start codes, are written by Drain on whichever thread runs it
    /// and read by Take on the caller's thread.
    /// </summary>
    readonly ConcurrentQueue<byte[]> _out = new();
    /// <summary>
    /// Started at construction so sample timestamps begin near zero; TimeSpan ticks are 100 ns, the
    /// unit Media Foundation uses for sample times.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Thread? _pump;
    /// <summary>
    /// Set by ForceKeyFrame and consumed by the next Encode, which issues the codec API request
    /// just before ProcessInput.
    /// </summary>
    bool _forceKey;
    volatile bool _disposed;
    /// <summary>
    /// Stopwatch timestamp of the first still-unanswered key-frame request; zero means no request
    /// is pending.
    /// </summary>
    long _keyAskedAt;

    public string Name { get; } = "";

    public H264Encoder(int width, int height, int fps, uint kbps, bool hardwareOnly = false)
    {
        // STA iş parçacığında bazı sürücüler açılmayı reddediyor; sessiz bir hata yerine açık bir hata verilir.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            throw new InvalidOperationException("H.264 kodlayıcı MTA iş parçacığında açılmalı");
        // Width and height are rounded down to even values because NV12 chroma covers 2x2 blocks,
        // so 1921x1081 becomes 1920x1080.
        _w = width & ~1;
        _h = height & ~1;
        _fps = fps;
        T("startup");
        Startup();

        MFT_REGISTER_TYPE_INFO inType = new() { Major = MFMediaType_Video, Sub = MFVideoFormat_NV12 };
        MFT_REGISTER_TYPE_INFO outType = new() { Major = MFMediaType_Video, Sub = MFVideoFormat_H264 };
        // With hardwareOnly, only hardware transforms are enumerated; otherwise synchronous
        // software encoders are included as a fallback after hardware in the sorted order.
        uint flags = MFT_ENUM_FLAG_SORTANDFILTER | MFT_ENUM_FLAG_HARDWARE | (hardwareOnly ? 0u : MFT_ENUM_FLAG_SYNCMFT);
        // Setting GD_H264SW to 1 replaces the flags so that only synchronous software encoders are
        // listed.
        if (Environment.GetEnvironmentVariable("GD_H264SW") == "1")
            flags = MFT_ENUM_FLAG_SORTANDFILTER | MFT_ENUM_FLAG_SYNCMFT;
        Check(MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags, ref inType, ref outType, out IntPtr acts, out int count), "MFTEnumEx");
        if (count == 0)
            throw new NotSupportedException("H.264 kodlayıcı bulunamadı");

        // Windows'un sıraladığı kodlayıcıları sırayla deneriz: ilki açılmazsa bir sonraki. Hiçbiri açılmazsa
        // son hata çıkar.
        Exception? last = null;
        IMFTransform? ok = null;
        try
        {
            int skip = 0;
            // GD_H264SKIP starts the loop at a later candidate; a missing or non-numeric value
            // leaves skip at 0.
            int.TryParse(Environment.GetEnvironmentVariable("GD_H264SKIP"), out skip);
            for (int i = skip; i < count && ok == null; i++)
            {
                try
                {
                    // Each array slot holds a raw IMFActivate pointer; GetObjectForIUnknown wraps
                    // it in a runtime callable wrapper that holds its own reference.
                    IMFActivate act = (IMFActivate)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(acts, i * IntPtr.Size));
                    Guid iid = typeof(IMFTransform).GUID;
                    T("activate " + i);
                    act.ActivateObject(ref iid, out object mft);
                    T("activated");
                    IMFTransform cand = (IMFTransform)mft;
                    try { Configure(cand, kbps); }
                    catch (Exception x)
                    {
                        // Başarısız kodlayıcıyı kapatırız; aksi hâlde sürücü meşgul kalabilir.
                        last = x;
                        T("configure failed: " + x.Message);
                        // Shutting down the activation object releases the partly configured
                        // transform before the next candidate is tried.
                        try { act.ShutdownObject(); } catch { }
                        continue;
                    }
                    ok = cand;
                    // The friendly name is read from the activation object's attributes, so it
                    // names the transform that was actually chosen.
                    Name = FriendlyName((IMFAttributes)(object)act);
                }
                catch (Exception x) { last = x; T("activate failed: " + x.Message); }
            }
        }
        finally
        {
            // Every pointer in the array is released and the array freed, including skipped and
            // failed ones; the chosen transform stays alive through its own wrapper.
            for (int i = 0; i < count; i++)
                Marshal.Release(Marshal.ReadIntPtr(acts, i * IntPtr.Size));
            Marshal.FreeCoTaskMem(acts);
        }
        // If no candidate configured, the last activation or configuration error becomes the inner
        // exception.
        _mft = ok ?? throw new NotSupportedException("H.264 kodlayıcı başlatılamadı: " + last?.Message, last);
        T("configured");
        // Null when the transform has no codec API; SetBitrate and forced key frames then become
        // no-ops.
        _codec = _mft as ICodecAPI;

        IMFAttributes attrs;
        // A transform is treated as async only when its attributes can be read and
        // MF_TRANSFORM_ASYNC is nonzero; any failure along that chain means synchronous mode.
        _async = _mft.GetAttributes(out attrs) == 0 && attrs.GetUINT32(ref MF_TRANSFORM_ASYNC, out uint async) == 0 && async != 0;
        _mft.GetOutputStreamInfo(0, out MFT_OUTPUT_STREAM_INFO info);
        _providesSamples = (info.Flags & 0x300) != 0; // PROVIDES_SAMPLES | CAN_PROVIDE_SAMPLES
        // The reported size may be zero, so a raw NV12 frame size is the floor: 1920x1080 gives
        // 3,110,400 bytes.
        _outSize = Math.Max(info.Size, (uint)(_w * _h * 3 / 2));
        T($"info flags={info.Flags:X} size={info.Size} async={_async} name={Name}");
        // The sequence header is read after the output type is set and before streaming starts;
        // Drain prepends it to key frames that lack an SPS.
        ReadSequenceHeader();
        T("seq");
        // Begin-streaming and start-of-stream are sent before any ProcessInput, and before the
        // pump thread starts.
        _mft.ProcessMessage(0x10000000 /* NOTIFY_BEGIN_STREAMING */, IntPtr.Zero);
        _mft.ProcessMessage(0x10000003 /* NOTIFY_START_OF_STREAM */, IntPtr.Zero);

        // The pump is a background thread, so it does not keep the process alive; synchronous
        // transforms need no pump because Encode drains inline.
        if (_async)
        {
            _pump = new Thread(Pump) { IsBackground = true, Name = "H264 olayları" };
            _pump.Start();
        }
    }

    /// <summary>
    /// Called once per candidate during construction, when _w, _h and _fps are already set. It
    /// throws through Check if either media type is refused, which moves the constructor on to the
    /// next candidate.
    /// </summary>
    void Configure(IMFTransform t, uint kbps)
    {
        // Asenkron kilidi aç, bit hızı, GOP ve düşük gecikme ayarla. Çıkış biçimi giriş biçiminden önce
        // ayarlanmalı.

        IMFAttributes attrs;
        // Attribute failures are ignored one by one, because some transforms reject the unlock or
        // low-latency attribute but still encode.
        if (t.GetAttributes(out attrs) == 0)
        {
            try { attrs.SetUINT32(ref MF_TRANSFORM_ASYNC_UNLOCK, 1); } catch { }
            try { attrs.SetUINT32(ref MF_LOW_LATENCY, 1); } catch { }
        }
        if (t is ICodecAPI api)
        {
            // Only rate-control mode failures are logged; each remaining Set reports failure by
            // returning false, and those results are ignored.
            if (!Set(api, CODECAPI_AVEncCommonRateControlMode, 2 /* VBR */))
                Core.Log.Write("H.264 kodlayıcı değişken bit hızını (VBR) kabul etmedi; kendi varsayılanıyla çalışıyor.");
            Set(api, CODECAPI_AVEncCommonMeanBitRate, kbps * 1000);
            // Peak is twice the mean: 1000 kbps gives a mean of 1,000,000 and a maximum of
            // 2,000,000 bits per second.
            Set(api, CODECAPI_AVEncCommonMaxBitRate, kbps * 2000);
            // Ten seconds of frames per GOP, e.g. 250 at 25 fps; forced key frames supply intra
            // refreshes in between.
            Set(api, CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 10));
            Set(api, CODECAPI_AVEncMPVDefaultBPictureCount, 0);
            Set(api, CODECAPI_AVLowLatencyMode, 1);
            Set(api, CODECAPI_AVEncCommonQualityVsSpeed, 50);
        }
        T("codecapi done");

        MFCreateMediaType(out IMFMediaType outType);
        outType.SetGUID(ref MF_MT_MAJOR_TYPE, ref MFMediaType_Video);
        outType.SetGUID(ref MF_MT_SUBTYPE, ref MFVideoFormat_H264);
        outType.SetUINT32(ref MF_MT_AVG_BITRATE, kbps * 1000);
        // Frame size packs width into the high 32 bits and height into the low 32 bits: 1920x1080
        // is (1920 << 32) | 1080.
        outType.SetUINT64(ref MF_MT_FRAME_SIZE, ((ulong)_w << 32) | (uint)_h);
        // Frame rate is packed as the ratio fps/1 in the same high/low layout.
        outType.SetUINT64(ref MF_MT_FRAME_RATE, ((ulong)_fps << 32) | 1);
        outType.SetUINT32(ref MF_MT_INTERLACE_MODE, 2 /* aşamalı tarama */);
        outType.SetUINT32(ref MF_MT_MPEG2_PROFILE, 66 /* Temel profil */);
        T("set out");
        Check(t.SetOutputType(0, outType, 0), "çıkış biçimi");
        T("set out ok");

        MFCreateMediaType(out IMFMediaType inType);
        inType.SetGUID(ref MF_MT_MAJOR_TYPE, ref MFMediaType_Video);
        inType.SetGUID(ref MF_MT_SUBTYPE, ref MFVideoFormat_NV12);
        inType.SetUINT64(ref MF_MT_FRAME_SIZE, ((ulong)_w << 32) | (uint)_h);
        inType.SetUINT64(ref MF_MT_FRAME_RATE, ((ulong)_fps << 32) | 1);
        inType.SetUINT32(ref MF_MT_INTERLACE_MODE, 2);
        Check(t.SetInputType(0, inType, 0), "giriş biçimi");
    }

    /// <summary>Çalışırken ortalama bit hızını değiştirir.</summary>
    public void SetBitrate(uint kbps)
    {
        // Only the mean bitrate is changed, so the peak stays at twice the value given at
        // construction; without a codec API the call has no effect.
        if (_codec != null)
            Set(_codec, CODECAPI_AVEncCommonMeanBitRate, kbps * 1000);
    }

    /// <summary>
    /// Boxes the value so the codec API receives it as a VARIANT, and turns any exception into
    /// false; callers decide whether a refusal matters.
    /// </summary>
    static bool Set(ICodecAPI c, Guid key, uint value)
    {
        object v = value;
        try { c.SetValue(ref key, ref v); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Returns "H.264" when the attribute is missing or the string is null; otherwise it copies the
    /// allocated UTF-16 string and frees it in every case.
    /// </summary>
    static string FriendlyName(IMFAttributes a)
    {
        Guid k = MFT_FRIENDLY_NAME_Attribute;
        // Both a failing HRESULT and a null pointer mean the name is missing, so nothing is freed
        // on that path.
        if (a.GetAllocatedString(ref k, out IntPtr p, out uint n) != 0 || p == IntPtr.Zero) return "H.264";
        try { return Marshal.PtrToStringUni(p) ?? "H.264"; }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// Copies MF_MT_MPEG_SEQUENCE_HEADER from the current output type into _seqHeader. Any failure
    /// leaves the previous header, or the initial empty array, in place.
    /// </summary>
    void ReadSequenceHeader()
    {
        try
        {
            T("seq get type");
            // This call throws on failure, and the catch below swallows it, so transforms that do
            // not expose a current type still construct.
            _mft.GetOutputCurrentType(0, out IMFMediaType t);
            Guid k = MF_MT_MPEG_SEQUENCE_HEADER;
            T("seq size");
            int hr = t.GetBlobSize(ref k, out uint n);
            T($"seq size hr={hr:X} n={n}");
            // The blob is stored only if both the size query and the copy succeed, so a partial
            // read never replaces a good header.
            if (hr == 0 && n > 0)
            {
                byte[] b = new byte[n];
                if (t.GetBlob(ref k, b, n, out _) == 0) _seqHeader = b;
                T("seq blob");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trace messages are written only when the GD_H264TRACE environment variable equals 1; it is
    /// read on every call.
    /// </summary>
    static void T(string m)
    {
        if (Environment.GetEnvironmentVariable("GD_H264TRACE") == "1")
            Core.Log.Write("H264 " + m);
    }

    /// <summary>
    /// Empty until ReadSequenceHeader succeeds; Drain checks its length before prepending it.
    /// </summary>
    byte[] _seqHeader = Array.Empty<byte>();

    /// <summary>
    /// The timestamp is set only when no request is pending, so repeated calls do not push back the
    /// half-second deadline used by KeyFrameIgnored.
    /// </summary>
    public void ForceKeyFrame()
    {
        _forceKey = true;
        if (_keyAskedAt == 0)
            _keyAskedAt = Stopwatch.GetTimestamp();
    }

    /// <summary>İstenen anahtar kare yarım saniyedir gelmedi mi? Öyleyse kodlayıcı isteği yok sayıyor.</summary>
    public bool KeyFrameIgnored => _keyAskedAt != 0
        && Stopwatch.GetTimestamp() - _keyAskedAt > Stopwatch.Frequency / 2;

    /// <summary>
    /// The stride is the byte length of one source row, at least 4 * width. Returns one queued
    /// encoded frame or null. Frames are timestamped from the internal clock, not by call count, so
    /// irregular call intervals keep real timing.
    /// </summary>
    public unsafe byte[]? Encode(byte[] bgra, int stride)
    {
        // With a pump, submitting only after a NeedInput permit keeps the transform from being
        // overfed.
        if (_async)
        {
            // Sürücü giriş istemiyorsa kare atlanır: gecikmekten iyidir.
            if (!_needInput.Wait(60)) return Take();
        }

        // The NV12 length is the luma plane plus half again for interleaved chroma: 1920x1080
        // gives 3,110,400 bytes.
        int ySize = _w * _h;
        int nv12 = ySize * 3 / 2;
        // Capacity uses the height rounded up to a multiple of 16 plus 4096 bytes of slack:
        // 1920x1080 allocates 1920*1088*3/2 + 4096 = 3,137,536 bytes.
        Check(MFCreateMemoryBuffer((uint)(_w * ((_h + 15) & ~15) * 3 / 2 + 4096), out IMFMediaBuffer buf), "tampon");
        buf.Lock(out IntPtr p, out uint max, out uint cur);
        try { BgraToNv12(bgra, _w, _h, stride, (byte*)p); }
        finally { buf.Unlock(); }
        // The valid length is the unpadded NV12 size, even though the buffer is larger.
        buf.SetCurrentLength((uint)nv12);

        MFCreateSample(out IMFSample sample);
        sample.AddBuffer(buf);
        // Clock ticks are already in the 100 ns units the sample time expects.
        sample.SetSampleTime(_clock.Elapsed.Ticks);
        // Duration is one frame in 100 ns units: 25 fps gives 400,000, i.e. 40 ms.
        sample.SetSampleDuration(10_000_000 / _fps);

        // The request goes out before this frame's ProcessInput so it applies to this frame or
        // soon after; the flag is cleared even if the codec refuses.
        if (_forceKey && _codec != null)
        {
            _forceKey = false;
            Set(_codec, CODECAPI_AVEncVideoForceKeyFrame, 1);
        }

        T("input");
        // The HRESULT is kept so that MF_E_NOTACCEPTING can be tolerated; in that case the frame
        // is dropped without an error.
        int hr = _mft.ProcessInput(0, sample, 0);
        T("input done");
        // The transform holds its own references to the sample and buffer, so the local wrappers
        // are released right away instead of waiting for the garbage collector.
        Marshal.ReleaseComObject(sample);
        Marshal.ReleaseComObject(buf);
        if (hr < 0 && hr != MF_E_NOTACCEPTING)
            Check(hr, "kodlama");

        // Synchronous transforms are drained until they ask for more input, so several frames may
        // queue up, but only one is returned per call.
        if (!_async)
        {
            // Yazılım kodlayıcı hemen üretir: bu çerçevenin çıkışı da bu tura yazılır.
            while (Drain()) { }
            return Take();
        }

        // Çıkış hazır sinyalini kısa süre bekle, sonra kuyruktan al.
        _haveOutput.Wait(40);
        // After the 40 ms wait, or its timeout, the oldest queued frame is returned, which may
        // belong to an earlier input.
        return Take();
    }

    /// <summary>
    /// Returns the oldest encoded frame, or null when the queue is empty; it is a non-blocking
    /// dequeue.
    /// </summary>
    byte[]? Take() => _out.TryDequeue(out byte[]? v) ? v : null;

    /// <summary>Kuyrukta bekleyen çıktıyı yeni kare vermeden alır.</summary>
    public byte[]? TakeLate() => Take();

    /// <summary>Asenkron sürücüden olay okur: giriş isteğinde giriş sinyali verir, çıktı olayında çıkışı okur.</summary>
    void Pump()
    {
        // The pump calls GetEvent with flags 0, which blocks, so this thread sleeps until the
        // transform posts an event.
        IMFMediaEventGenerator g = (IMFMediaEventGenerator)_mft;
        while (!_disposed)
        {
            // A failed GetEvent, such as after shutdown, ends the thread; the loop also stops once
            // Dispose sets _disposed.
            if (g.GetEvent(0, out IMFMediaEvent ev) < 0) return;
            try
            {
                ev.GetType(out uint type);
                // Event types other than need-input and have-output are ignored, but each event is
                // still released in the finally.
                if (type == 601 /* METransformNeedInput */)
                {
                    _needInput.Release();
                }
                else if (type == 602 /* METransformHaveOutput */)
                {
                    // On a have-output event the pump drains once and signals Encode only if a
                    // frame was queued.
                    if (Drain()) _haveOutput.Release();
                }
            }
            catch (Exception e)
            {
                if (!_disposed) Core.Log.Write("H.264 olay hatası: " + e.Message);
            }
            finally { Marshal.ReleaseComObject(ev); }
        }
    }

    /// <summary>Sürücünün sunduğu çıkışı okur; <c>MF_E_TRANSFORM_NEED_MORE_INPUT</c> gelince false döner.</summary>
    bool Drain()
    {
        // A second attempt is allowed only after a stream-change renegotiation; if both attempts
        // hit stream change, it returns false.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            MFT_OUTPUT_DATA_BUFFER ob = default;
            IMFSample? ours = null;
            // When the transform does not provide samples, this code allocates one with a buffer
            // of _outSize bytes and passes an added interface reference in ob.Sample.
            if (!_providesSamples)
            {
                MFCreateSample(out ours);
                Check(MFCreateMemoryBuffer(_outSize, out IMFMediaBuffer ob2), "çıkış tamponu");
                ours.AddBuffer(ob2);
                Marshal.ReleaseComObject(ob2);
                // This reference is released in the finally below, separately from the ours
                // wrapper.
                ob.Sample = Marshal.GetComInterfaceForObject(ours, typeof(IMFSample));
            }
            T("output");
            // Exactly one output buffer is requested, for stream 0.
            int hr = _mft.ProcessOutput(0, 1, ref ob, out _);
            T($"output {hr:X}");
            try
            {
                // On stream change the first available output type is accepted, if one exists, and
                // the sequence header is re-read so later key frames get the new SPS/PPS.
                if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    // Çıkış tipi değişti (çözünürlük/profil): sürücünün önerdiğini kabul et, tekrar dene.
                    if (_mft.GetOutputAvailableType(0, 0, out IMFMediaType nt) == 0)
                        _mft.SetOutputType(0, nt, 0);
                    ReadSequenceHeader();
                    continue;
                }
                // Need-more-input is the normal end of a drain and is not an error.
                if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return false;
                Check(hr, "kodlama çıkışı");

                // The wrapper takes its own reference; the raw pointer in ob.Sample is still
                // released in the finally.
                IMFSample got = (IMFSample)Marshal.GetObjectForIUnknown(ob.Sample);
                try
                {
                    // Converting to a contiguous buffer lets the whole frame be copied with one
                    // Marshal.Copy, even if the sample holds several buffers.
                    got.ConvertToContiguousBuffer(out IMFMediaBuffer b);
                    b.Lock(out IntPtr p, out _, out uint len);
                    byte[] nal = new byte[len];
                    Marshal.Copy(p, nal, 0, (int)len);
                    b.Unlock();
                    Marshal.ReleaseComObject(b);
                    Guid ck = MFSampleExtension_CleanPoint;
                    // Only clean-point samples are patched, and only when a header is known and
                    // the first 64 bytes carry no SPS NAL, so a header is never doubled.
                    if (((IMFAttributes)(object)got).GetUINT32(ref ck, out uint key) == 0 && key != 0
                        && _seqHeader.Length != 0 && !HasSps(nal))
                    {
                        // Çoğu sürücü SPS/PPS'i yalnız bir kez verir; sonradan katılan çözücüler için anahtar
                        // karelerin başına eklenir.
                        byte[] both = new byte[_seqHeader.Length + nal.Length];
                        Buffer.BlockCopy(_seqHeader, 0, both, 0, _seqHeader.Length);
                        Buffer.BlockCopy(nal, 0, both, _seqHeader.Length, nal.Length);
                        nal = both;
                    }
                    // Any IDR slice (NAL type 5) in the output clears the pending request, whether
                    // or not it was forced.
                    if (IsKeyFrame(nal))
                        _keyAskedAt = 0; // sürücü sözünü tuttu
                    // Empty outputs are not queued, but the method still reports true.
                    if (nal.Length > 0) _out.Enqueue(nal);
                }
                finally { Marshal.ReleaseComObject(got); }
                return true;
            }
            finally
            {
                // Both pointers the transform may have filled are released whether the call
                // succeeded, failed or threw.
                if (ob.Sample != IntPtr.Zero) Marshal.Release(ob.Sample);
                if (ob.Events != IntPtr.Zero) Marshal.Release(ob.Events);
                if (ours != null) Marshal.ReleaseComObject(ours);
            }
        }
        // Reached only when both attempts ended in stream change.
        return false;
    }

    /// <summary>Çerçevede bir H.264 anahtar kesiti (tür 5) var mı?</summary>
    public static bool IsKeyFrame(byte[] b)
    {
        // Scans the whole buffer for a 3-byte start code 00 00 01 whose next byte has NAL type 5
        // in its low 5 bits, i.e. an IDR slice; 4-byte start codes match too, since they end with
        // the same three bytes.
        for (int i = 0; i + 3 < b.Length; i++)
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1 && (b[i + 3] & 0x1F) == 5) return true;
        return false;
    }

    static bool HasSps(byte[] b)
    {
        // Same start-code scan as IsKeyFrame but for NAL type 7 (SPS), limited to the first 64
        // bytes, where a prefixed header would begin.
        for (int i = 0; i + 3 < b.Length && i < 64; i++)
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1 && (b[i + 3] & 0x1F) == 7) return true;
        return false;
    }

    /// <summary>BGRA → NV12. Satır çiftleri paralel dönüştürülür.</summary>
    public static unsafe void BgraToNv12(byte[] bgra, int w, int h, int stride, byte* d)
    {
        // Each parallel step converts one pair of source rows into two luma rows and one
        // interleaved UV row; cw counts 2x2 blocks per row.
        int ySize = w * h, cw = w / 2;
        fixed (byte* src = bgra)
        {
            byte* s0 = src;
            // Parallelism is capped at half the logical processors, at least 1; row pairs write
            // disjoint destination ranges, so no locking is needed.
            Parallel.For(0, h / 2, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) }, row =>
            {
                // Source rows are addressed by the caller's stride, and luma rows by w bytes, so
                // row padding in the source is skipped.
                byte* p0 = s0 + 2L * row * stride, p1 = p0 + stride;
                byte* y0 = d + 2L * row * w, y1 = y0 + w;
                // The UV plane starts right after the luma plane; each row pair owns w bytes of
                // it, holding cw U/V byte pairs.
                byte* uv = d + ySize + row * (long)w;
                for (int col = 0; col < cw; col++)
                {
                    int b0 = p0[0], g0 = p0[1], r0 = p0[2];
                    int b1 = p0[4], g1 = p0[5], r1 = p0[6];
                    int b2 = p1[0], g2 = p1[1], r2 = p1[2];
                    int b3 = p1[4], g3 = p1[5], r3 = p1[6];
                    // Fixed-point limited-range luma scaled by 256 with rounding: white
                    // (255,255,255) gives (220*255 + 128) >> 8 = 219, then 219 + 16 = 235; black
                    // gives 16.
                    y0[0] = (byte)(((66 * r0 + 129 * g0 + 25 * b0 + 128) >> 8) + 16);
                    y0[1] = (byte)(((66 * r1 + 129 * g1 + 25 * b1 + 128) >> 8) + 16);
                    y1[0] = (byte)(((66 * r2 + 129 * g2 + 25 * b2 + 128) >> 8) + 16);
                    y1[1] = (byte)(((66 * r3 + 129 * g3 + 25 * b3 + 128) >> 8) + 16);
                    // The four pixels of a 2x2 block are summed, so the chroma formulas shift by
                    // 10 (256 * 4) to both scale and average.
                    int r = r0 + r1 + r2 + r3, g = g0 + g1 + g2 + g3, b = b0 + b1 + b2 + b3;
                    // For grey blocks the coefficients sum to zero, so U and V come out as 512 >>
                    // 10 = 0 plus 128, i.e. 128.
                    uv[0] = (byte)(((-38 * r - 74 * g + 112 * b + 512) >> 10) + 128);
                    uv[1] = (byte)((( 112 * r - 94 * g - 18 * b + 512) >> 10) + 128);
                    p0 += 8; p1 += 8; y0 += 2; y1 += 2; uv += 2;
                }
            });
        }
    }

    /// <summary>
    /// A second call returns at once. End-of-stream and Shutdown failures are ignored so the
    /// transform is always released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is set first so the pump stops looping and does not log errors caused by the
        // shutdown.
        try { _mft.ProcessMessage(0x10000001 /* NOTIFY_END_OF_STREAM */, IntPtr.Zero); } catch { }
        try { (_mft as IMFShutdown)?.Shutdown(); } catch { }
        // The wait for the pump is bounded at one second, after which the transform is released
        // anyway.
        _pump?.Join(1000);
        try { Marshal.ReleaseComObject(_mft); } catch { }
    }

    /// <summary>
    /// Any negative HRESULT becomes a COMException that carries the operation label and the code in
    /// eight hex digits.
    /// </summary>
    static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException($"H.264 {what} (0x{hr:X8})", hr);
    }

    /// <summary>
    /// Process-wide, one-time Media Foundation startup, guarded by _started; it is never paired
    /// with a shutdown here.
    /// </summary>
    static void Startup()
    {
        // Exchange returns the old value, so only the call that sees 0 runs MFStartup.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            Check(MFStartup(0x00020070, 0 /* MULTITHREADED */), "MFStartup");
    }

    /// <summary>
    /// These structs are used in place of native structures, so field order and types must match
    /// them exactly.
    /// </summary>
    struct MFT_REGISTER_TYPE_INFO { public Guid Major; public Guid Sub; }
    struct MFT_OUTPUT_STREAM_INFO { public uint Flags; public uint Size; public uint Alignment; }
    /// <summary>
    /// Sample and Events are raw pointers so Drain can release exactly the references the transform
    /// hands back.
    /// </summary>
    struct MFT_OUTPUT_DATA_BUFFER { public uint StreamId; public IntPtr Sample; public uint Status; public IntPtr Events; }

    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICodecAPI
    {
        /// <summary>
        /// Placeholder slots keep SetValue at its vtable position; they must never be called.
        /// </summary>
        void _c0(); void _c1(); void _c2(); void _c3(); void _c4(); void _c5();
        void SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
    }

    [ComImport, Guid("7FEE9E9A-4A89-47a6-899C-B6A53A70FB67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFActivate
    {
        /// <summary>
        /// The placeholders fill the inherited attribute methods so that ActivateObject and
        /// ShutdownObject land on the right vtable slots.
        /// </summary>
        void _a0(); void _a1(); void _a2(); void _a3(); void _a4(); void _a5(); void _a6(); void _a7(); void _a8(); void _a9(); void _a10();
        void _a11(); void _a12(); void _a13(); void _a14(); void _a15(); void _a16(); void _a17(); void _a18(); void _a19(); void _a20();
        void _a21(); void _a22(); void _a23(); void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
        void ActivateObject(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object o);
        void ShutdownObject();
    }

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFAttributes
    {
        /// <summary>
        /// Only the declared methods are used; each placeholder keeps the methods after it at the
        /// correct vtable offset, so none may be removed or reordered.
        /// </summary>
        void _a0(); void _a1(); void _a2(); void _a3();
        [PreserveSig] int GetUINT32(ref Guid key, out uint value);
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        void _a6(); void _a7(); void _a8(); void _a9();
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out uint length);
        [PreserveSig] int GetBlobSize(ref Guid key, out uint size);
        [PreserveSig] int GetBlob(ref Guid key, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buf, uint size, out uint got);
        void _a13(); void _a14(); void _a15(); void _a16(); void _a17();
        void SetUINT32(ref Guid key, uint value);
        void SetUINT64(ref Guid key, ulong value);
        void _a20();
        void SetGUID(ref Guid key, ref Guid value);
        void _a22(); void _a23(); void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
    }

    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFMediaBuffer
    {
        void Lock(out IntPtr p, out uint max, out uint current);
        void Unlock();
        void GetCurrentLength(out uint n);
        void SetCurrentLength(uint n);
    }

    [ComImport, Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFMediaEvent
    {
        void _a0(); void _a1(); void _a2(); void _a3(); void _a4(); void _a5(); void _a6(); void _a7(); void _a8(); void _a9();
        void _a10(); void _a11(); void _a12(); void _a13(); void _a14(); void _a15(); void _a16(); void _a17(); void _a18(); void _a19();
        void _a20(); void _a21(); void _a22(); void _a23(); void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
        void GetType(out uint type);
    }

    [ComImport, Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFMediaEventGenerator
    {
        /// <summary>
        /// The return value is the raw HRESULT so that the pump can end quietly on failure instead
        /// of throwing.
        /// </summary>
        [PreserveSig] int GetEvent(uint flags, out IMFMediaEvent e);
    }

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFMediaType
    {
        void _a0(); void _a1(); void _a2(); void _a3();
        [PreserveSig] int GetUINT32(ref Guid key, out uint value);
        [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
        void _a6(); void _a7(); void _a8(); void _a9(); void _a10();
        [PreserveSig] int GetBlobSize(ref Guid key, out uint size);
        [PreserveSig] int GetBlob(ref Guid key, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buf, uint size, out uint got);
        void _a13(); void _a14(); void _a15(); void _a16(); void _a17();
        void SetUINT32(ref Guid key, uint value);
        void SetUINT64(ref Guid key, ulong value);
        void _a20();
        void SetGUID(ref Guid key, ref Guid value);
        void _a22(); void _a23(); void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFSample
    {
        /// <summary>
        /// Thirty placeholder slots cover the inherited attribute methods before the
        /// sample-specific ones.
        /// </summary>
        void _a0(); void _a1(); void _a2(); void _a3(); void _a4(); void _a5(); void _a6(); void _a7(); void _a8(); void _a9();
        void _a10(); void _a11(); void _a12(); void _a13(); void _a14(); void _a15(); void _a16(); void _a17(); void _a18(); void _a19();
        void _a20(); void _a21(); void _a22(); void _a23(); void _a24(); void _a25(); void _a26(); void _a27(); void _a28(); void _a29();
        void GetSampleFlags(out uint f);
        void SetSampleFlags(uint f);
        void GetSampleTime(out long t);
        void SetSampleTime(long t);
        void GetSampleDuration(out long d);
        void SetSampleDuration(long d);
        void GetBufferCount(out uint n);
        void GetBufferByIndex(uint i, out IMFMediaBuffer b);
        void ConvertToContiguousBuffer(out IMFMediaBuffer b);
        void AddBuffer(IMFMediaBuffer b);
    }

    [ComImport, Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFShutdown { void Shutdown(); }

    [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMFTransform
    {
        /// <summary>
        /// Every transform method is declared in vtable order; the parameterless ones only reserve
        /// slots and must not be called.
        /// </summary>
        void GetStreamLimits(out uint a, out uint b, out uint c, out uint d);
        void GetStreamCount(out uint i, out uint o);
        void GetStreamIDs();
        void GetInputStreamInfo();
        void GetOutputStreamInfo(uint id, out MFT_OUTPUT_STREAM_INFO info);
        [PreserveSig] int GetAttributes(out IMFAttributes a);
        void GetInputStreamAttributes();
        void GetOutputStreamAttributes();
        void DeleteInputStream();
        void AddInputStreams();
        void GetInputAvailableType();
        [PreserveSig] int GetOutputAvailableType(uint id, uint index, out IMFMediaType t);
        [PreserveSig] int SetInputType(uint id, IMFMediaType t, uint flags);
        [PreserveSig] int SetOutputType(uint id, IMFMediaType t, uint flags);
        void GetInputCurrentType();
        void GetOutputCurrentType(uint id, out IMFMediaType t);
        void GetInputStatus();
        void GetOutputStatus();
        void SetOutputBounds();
        void ProcessEvent();
        void ProcessMessage(uint msg, IntPtr param);
        [PreserveSig] int ProcessInput(uint id, IMFSample sample, uint flags);
        [PreserveSig] int ProcessOutput(uint flags, uint count, ref MFT_OUTPUT_DATA_BUFFER buffers, out uint status);
    }
}
