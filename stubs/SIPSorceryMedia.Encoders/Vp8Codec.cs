// Stand-in for SIPSorceryMedia.Encoders (Vp8Codec and the vpxmd members that ScreenEncoder names),
// which NuGet does not serve here. Real VP8 through Debian's libvpx (libvpx.so.7); the config struct
// offsets are those of vpx_codec_enc_cfg_t in libvpx 1.12 on 64-bit Linux.
using System;
using System.Runtime.InteropServices;

namespace vpxmd
{
    public enum VpxCodecErrT { VPX_CODEC_OK, VPX_CODEC_ERROR, VPX_CODEC_MEM_ERROR, VPX_CODEC_ABI_MISMATCH, VPX_CODEC_INCAPABLE, VPX_CODEC_UNSUP_BITSTREAM, VPX_CODEC_UNSUP_FEATURE, VPX_CODEC_CORRUPT_FRAME, VPX_CODEC_INVALID_PARAM, VPX_CODEC_LIST_END }
    public enum VpxRcMode { VPX_VBR, VPX_CBR, VPX_CQ, VPX_Q }
    public enum VpxKfMode { VPX_KF_DISABLED, VPX_KF_AUTO }
    public enum VpxImgFmt { VPX_IMG_FMT_I420 = 258 }

    /// <summary>vpx_codec_ctx_t, allocated unmanaged.</summary>
    public sealed class VpxCodecCtx
    {
        public IntPtr __Instance { get; } = Marshal.AllocHGlobal(256);
    }

    /// <summary>vpx_codec_enc_cfg_t, allocated unmanaged; the fields ScreenEncoder sets.</summary>
    public sealed class VpxCodecEncCfg
    {
        public IntPtr __Instance { get; } = Marshal.AllocHGlobal(1024);
        private uint this[int offset]
        {
            get => (uint)Marshal.ReadInt32(__Instance, offset);
            set => Marshal.WriteInt32(__Instance, offset, (int)value);
        }
        public uint GThreads { get => this[4]; set => this[4] = value; }
        public uint GW { get => this[12]; set => this[12] = value; }
        public uint GH { get => this[16]; set => this[16] = value; }
        public uint GErrorResilient { get => this[36]; set => this[36] = value; }
        public uint GLagInFrames { get => this[44]; set => this[44] = value; }
        public uint RcDropframeThresh { get => this[48]; set => this[48] = value; }
        public VpxRcMode RcEndUsage { get => (VpxRcMode)this[72]; set => this[72] = (uint)value; }
        public uint RcTargetBitrate { get => this[112]; set => this[112] = value; }
        public uint RcMinQuantizer { get => this[116]; set => this[116] = value; }
        public uint RcMaxQuantizer { get => this[120]; set => this[120] = value; }
        public uint RcUndershootPct { get => this[124]; set => this[124] = value; }
        public uint RcOvershootPct { get => this[128]; set => this[128] = value; }
        public uint RcBufSz { get => this[132]; set => this[132] = value; }
        public uint RcBufInitialSz { get => this[136]; set => this[136] = value; }
        public uint RcBufOptimalSz { get => this[140]; set => this[140] = value; }
        public VpxKfMode KfMode { get => (VpxKfMode)this[160]; set => this[160] = (uint)value; }
        public uint KfMaxDist { get => this[168]; set => this[168] = value; }
    }

    public static class vp8cx
    {
        [DllImport("libvpx.so.7", EntryPoint = "vpx_codec_vp8_cx")]
        public static extern IntPtr VpxCodecVp8Cx();
    }

    public static class vpx_encoder
    {
        public static VpxCodecErrT VpxCodecEncConfigDefault(IntPtr iface, VpxCodecEncCfg cfg, uint usage) =>
            Native.vpx_codec_enc_config_default(iface, cfg.__Instance, usage);

        public static VpxCodecErrT VpxCodecEncConfigSet(VpxCodecCtx ctx, VpxCodecEncCfg cfg) =>
            Native.vpx_codec_enc_config_set(ctx.__Instance, cfg.__Instance);
    }

    internal static class Native
    {
        private const string Lib = "libvpx.so.7";
        [DllImport(Lib)] public static extern VpxCodecErrT vpx_codec_enc_config_default(IntPtr iface, IntPtr cfg, uint usage);
        [DllImport(Lib)] public static extern VpxCodecErrT vpx_codec_enc_config_set(IntPtr ctx, IntPtr cfg);
        [DllImport(Lib)] public static extern VpxCodecErrT vpx_codec_enc_init_ver(IntPtr ctx, IntPtr iface, IntPtr cfg, long flags, int ver);
        [DllImport(Lib)] public static extern VpxCodecErrT vpx_codec_encode(IntPtr ctx, IntPtr img, long pts, ulong duration, long flags, ulong deadline);
        [DllImport(Lib)] public static extern IntPtr vpx_codec_get_cx_data(IntPtr ctx, ref IntPtr iter);
        [DllImport(Lib)] public static extern IntPtr vpx_img_wrap(IntPtr img, VpxImgFmt fmt, uint w, uint h, uint align, IntPtr data);
        [DllImport(Lib)] public static extern void vpx_img_free(IntPtr img);
        [DllImport(Lib)] public static extern VpxCodecErrT vpx_codec_destroy(IntPtr ctx);
    }
}

namespace SIPSorceryMedia.Encoders.Codecs
{
    using vpxmd;

    public sealed class Vp8Codec : IDisposable
    {
        private const int EncoderAbi = 25; // VPX_ENCODER_ABI_VERSION of libvpx 1.12
        private VpxCodecCtx? _vpxEncodeCtx;
        private IntPtr _img, _frame;
        private int _frameSize;
        private long _pts;

        public void InitialiseEncoder(uint width, uint height, uint kbps)
        {
            var iface = vp8cx.VpxCodecVp8Cx();
            var cfg = new VpxCodecEncCfg();
            Check(vpx_encoder.VpxCodecEncConfigDefault(iface, cfg, 0), "config");
            cfg.GW = width;
            cfg.GH = height;
            cfg.RcTargetBitrate = kbps;
            var ctx = new VpxCodecCtx();
            Check(Native.vpx_codec_enc_init_ver(ctx.__Instance, iface, cfg.__Instance, 0, EncoderAbi), "init");
            _vpxEncodeCtx = ctx;
            _frameSize = (int)(width * height * 3 / 2);
            _frame = Marshal.AllocHGlobal(_frameSize);
            _img = Native.vpx_img_wrap(IntPtr.Zero, VpxImgFmt.VPX_IMG_FMT_I420, width, height, 1, _frame);
        }

        /// <summary>One I420 frame in, the VP8 frame out (empty when the encoder holds it back).</summary>
        public byte[] Encode(byte[] frame, VpxImgFmt format, bool forceKeyFrame)
        {
            var ctx = _vpxEncodeCtx ?? throw new InvalidOperationException("encoder not initialised");
            Marshal.Copy(frame, 0, _frame, Math.Min(frame.Length, _frameSize));
            Check(Native.vpx_codec_encode(ctx.__Instance, _img, _pts++, 1, forceKeyFrame ? 1 : 0, 1), "encode");
            var output = new System.IO.MemoryStream();
            var iter = IntPtr.Zero;
            IntPtr pkt;
            while ((pkt = Native.vpx_codec_get_cx_data(ctx.__Instance, ref iter)) != IntPtr.Zero)
            {
                if (Marshal.ReadInt32(pkt) != 0) continue; // VPX_CODEC_CX_FRAME_PKT
                var data = new byte[(int)Marshal.ReadInt64(pkt, 16)];
                Marshal.Copy(Marshal.ReadIntPtr(pkt, 8), data, 0, data.Length);
                output.Write(data, 0, data.Length);
            }
            return output.ToArray();
        }

        private static void Check(VpxCodecErrT rc, string what)
        {
            if (rc != VpxCodecErrT.VPX_CODEC_OK) throw new InvalidOperationException($"vpx {what}: {rc}");
        }

        public void Dispose()
        {
            if (_vpxEncodeCtx == null) return;
            Native.vpx_codec_destroy(_vpxEncodeCtx.__Instance);
            Native.vpx_img_free(_img);
            Marshal.FreeHGlobal(_frame);
            _vpxEncodeCtx = null;
        }
    }
}
