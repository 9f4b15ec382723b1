/*
 * Turns BGRA frames into VP8 packets: each frame is converted to a reused I420 buffer and passed
 * to the SIPSorcery Vp8Codec. After normal initialisation, the constructor reads the codec's
 * private context through reflection and replaces its configuration with screen-oriented
 * rate-control settings, then applies individual codec controls. If the context cannot be found,
 * the codec keeps its defaults and SetBitrate has no effect. The first Encode, and the first one
 * after ForceKeyFrame, requests a key frame.
 */
using System;
using System.Runtime.InteropServices;
using SIPSorceryMedia.Encoders.Codecs;

namespace Drabedor.Agent.Session
{
    /// <summary>
    /// VP8 ekran kodlayıcı: CBR, 500 ms başlangıç tamponu, hataya dayanıklı mod,
    /// token bölümleri, kare düşürme (drop) yok, lag-in-frames yok.
    /// </summary>
    internal sealed class ScreenEncoder : IVideoEncoder, IDisposable
    {
        private readonly Vp8Codec _codec = new Vp8Codec();
        private readonly int _width, _height;
        /// <summary>
        /// Starts true so the very first encoded frame is a key frame.
        /// </summary>
        private bool _forceKey = true;

        private vpxmd.VpxCodecCtx _ctx;
        private vpxmd.VpxCodecEncCfg _cfg;

        public ScreenEncoder(int width, int height, uint kbps, uint maxQuantizer)
        {
            _width = width;
            _height = height;
            _codec.InitialiseEncoder((uint)width, (uint)height, kbps);

            var ctxField = typeof(Vp8Codec).GetField("_vpxEncodeCtx",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A missing field or a different type leaves ctx null, so the encoder falls back to
            // its defaults.
            var ctx = ctxField?.GetValue(_codec) as vpxmd.VpxCodecCtx;
            if (ctx == null)
            {
                Core.Log.Write("Kodlayıcı ayarları uygulanamadı (kütüphane değişmiş); varsayılanlarla devam.");
                return;
            }
            var cfg = new vpxmd.VpxCodecEncCfg();
            if (vpxmd.vpx_encoder.VpxCodecEncConfigDefault(
                    vpxmd.vp8cx.VpxCodecVp8Cx(), cfg, 0) == vpxmd.VpxCodecErrT.VPX_CODEC_OK)
            {
                cfg.GW = (uint)width;
                cfg.GH = (uint)height;
                // Threads are capped at four and leave one core free, with at least one. Example:
                // 8 cores gives 4 and 2 cores gives 1.
                cfg.GThreads = (uint)Math.Max(1, Math.Min(ParallelThreads, Environment.ProcessorCount - 1));
                cfg.GErrorResilient = 1;
                cfg.GLagInFrames = 0;
                cfg.RcEndUsage = vpxmd.VpxRcMode.VPX_CBR;
                cfg.RcTargetBitrate = kbps;
                cfg.RcMinQuantizer = 2;
                cfg.RcMaxQuantizer = maxQuantizer;
                cfg.RcUndershootPct = 100;
                cfg.RcOvershootPct = 15;
                cfg.RcBufSz = 1000;
                cfg.RcBufInitialSz = 500;
                cfg.RcBufOptimalSz = 600;
                cfg.RcDropframeThresh = 0;
                cfg.KfMode = vpxmd.VpxKfMode.VPX_KF_AUTO;
                cfg.KfMaxDist = 300u;
                var rc = vpxmd.vpx_encoder.VpxCodecEncConfigSet(ctx, cfg);
                if (rc != vpxmd.VpxCodecErrT.VPX_CODEC_OK)
                    Core.Log.Write($"Kodlayıcı yapılandırması reddedildi: {rc}");
                else
                {
                    // Context and config are stored only after the encoder accepts them;
                    // SetBitrate checks these fields before doing anything.
                    _ctx = ctx;
                    _cfg = cfg;
                }
            }

            // Ekran içeriğine özel ayarlar: CPU hızı, SCREEN modu, statik eşik, gürültü arıtma yok,
            // token bölümleri, anahtar kare bit hızı sınırı.
            Control(ctx, 13, -8, "cpuused");
            Control(ctx, 31, 1, "screen");
            Control(ctx, 17, 100, "static");
            Control(ctx, 15, 0, "noise");
            Control(ctx, 18, 2, "partitions");
            Control(ctx, 26, 400, "intra");
        }

        private const int ParallelThreads = 4;

        private static void Control(vpxmd.VpxCodecCtx ctx, int id, int value, string what)
        {
            vpxmd.VpxCodecErrT rc;
            // A missing export is mapped to an incapable result, so each setting failure is logged
            // rather than thrown.
            try { rc = vpx_codec_control_(ctx.__Instance, id, value); }
            catch (EntryPointNotFoundException) { rc = vpxmd.VpxCodecErrT.VPX_CODEC_INCAPABLE; }
            if (rc != vpxmd.VpxCodecErrT.VPX_CODEC_OK)
                Core.Log.Write($"Kodlayıcı ayarı ({what}) uygulanamadı: {rc}");
        }

        [DllImport("vpxmd", CallingConvention = CallingConvention.Cdecl)]
        private static extern vpxmd.VpxCodecErrT vpx_codec_control_(IntPtr ctx, int id, int value);

        public void ForceKeyFrame() { _forceKey = true; }

        /// <summary>Çalışırken hedef bit hızını değiştirir.</summary>
        public void SetBitrate(uint kbps)
        {
            // Does nothing when no custom config was applied or the rate is unchanged; otherwise
            // the whole stored config is submitted again with the new target.
            if (_ctx == null || _cfg == null || _cfg.RcTargetBitrate == kbps) return;
            _cfg.RcTargetBitrate = kbps;
            var rc = vpxmd.vpx_encoder.VpxCodecEncConfigSet(_ctx, _cfg);
            if (rc != vpxmd.VpxCodecErrT.VPX_CODEC_OK)
                Core.Log.Write($"Bit hızı değiştirilemedi: {rc}");
        }

        public byte[] TakeLate() { return null; }
        public bool KeyFrameIgnored { get { return false; } }

        private byte[] _i420;

        public byte[] Encode(byte[] bgra, int stride)
        {
            // Allocated once at full Y size plus two quarter-size chroma planes and then reused.
            // Example: 1280x720 needs 1382400 bytes.
            var i420 = _i420 ?? (_i420 = new byte[_width * _height * 3 / 2]);
            BgraToI420(bgra, _width, _height, stride, i420);
            var force = _forceKey;
            // The flag is consumed before encoding, so a single request produces only one key
            // frame.
            _forceKey = false;
            return _codec.Encode(i420, vpxmd.VpxImgFmt.VPX_IMG_FMT_I420, force);
        }

        /// <summary>BT.601 BGRA→I420; satır çiftleri paralel işlenir.</summary>
        public static unsafe void BgraToI420(byte[] bgra, int w, int h, int stride, byte[] dst)
        {
            // The U plane starts right after Y and V after a further quarter of ySize; w and h
            // must be even, or the last column and row get no chroma.
            int ySize = w * h, cw = w / 2;
            fixed (byte* src0 = bgra, dst0 = dst)
            {
                var src = src0;
                var d = dst0;
                // Parallel.For returns only after every row pair finishes, so the fixed pointers
                // stay pinned for all of the work. Each iteration writes disjoint output rows, so
                // no locking is needed.
                System.Threading.Tasks.Parallel.For(0, h / 2, new System.Threading.Tasks.ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2)
                }, row =>
                {
                    var r0 = src + 2 * row * stride;
                    var r1 = r0 + stride;
                    var y0 = d + 2 * row * w;
                    var y1 = y0 + w;
                    var u = d + ySize + row * cw;
                    var v = d + ySize + ySize / 4 + row * cw;
                    for (int xx = 0; xx < cw; xx++)
                    {
                        // Bytes 0 to 2 of each pixel are B, G and R; the fourth byte is skipped.
                        int b0 = r0[0], g0 = r0[1], r0r = r0[2], b1 = r0[4], g1 = r0[5], r1r = r0[6];
                        int b2 = r1[0], g2 = r1[1], r2 = r1[2], b3 = r1[4], g3 = r1[5], r3 = r1[6];
                        // The addition happens before the shift, so this is (sum + 128) >> 8 plus
                        // 16. Example: white 255,255,255 gives 56228 >> 8 = 219, so Y is 235.
                        y0[0] = (byte)((66 * r0r + 129 * g0 + 25 * b0 + 128 >> 8) + 16);
                        y0[1] = (byte)((66 * r1r + 129 * g1 + 25 * b1 + 128 >> 8) + 16);
                        y1[0] = (byte)((66 * r2 + 129 * g2 + 25 * b2 + 128 >> 8) + 16);
                        y1[1] = (byte)((66 * r3 + 129 * g3 + 25 * b3 + 128 >> 8) + 16);
                        int sr = r0r + r1r + r2 + r3, sg = g0 + g1 + g2 + g3, sb = b0 + b1 + b2 + b3;
                        // The chroma inputs are sums of four pixels, so shifting by 10 instead of
                        // 8 also averages the 2x2 block. Example: white gives weights summing to
                        // zero, so U is 128.
                        u[xx] = (byte)((-38 * sr - 74 * sg + 112 * sb + 512 >> 10) + 128);
                        v[xx] = (byte)((112 * sr - 94 * sg - 18 * sb + 512 >> 10) + 128);
                        r0 += 8; r1 += 8; y0 += 2; y1 += 2;
                    }
                });
            }
        }

        public void Dispose() { _codec.Dispose(); }
    }
}
