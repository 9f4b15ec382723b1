/*
 * Captures one screen rectangle into a 32-bit top-down DIB section whose pixels are exposed
 * through Bits, scaled to an even-sized target no wider than maxWidth. Capture first tries the
 * DXGI duplicator, which is used only when no scaling is needed; otherwise, or after a DXGI
 * failure, it falls back to GDI BitBlt or StretchBlt into the same buffer. Failed DXGI attempts
 * are counted and delayed by a retry deadline, and three counted failures keep capture on GDI. The
 * mouse cursor can be painted over the frame on either path, and Dispose releases the duplicator
 * before the GDI objects.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.Session
{
    /// <summary>
    /// Ekran yakalama: mümkünse ekran kartından (DXGI), değilse Win32 BitBlt/StretchBlt ile.
    /// Hedef boyuta tek adımda (StretchBlt) küçültülür.
    /// </summary>
    internal sealed class ScreenCapture : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public int biSize; public int biWidth; public int biHeight;
            public short biPlanes; public short biBitCount; public int biCompression;
            public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
            public int biClrUsed; public int biClrImportant;
        }

        [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out ICONINFO ii);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr hdc, int x, int y,
            IntPtr icon, int cx, int cy, int step, IntPtr brush, int flags);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi,
            uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] private static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr prev);
        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h,
            IntPtr src, int sx, int sy, int rop);
        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr dst, int x, int y, int w, int h,
            IntPtr src, int sx, int sy, int sw, int sh, int rop);
        private const int SRCCOPY = 0x00CC0020;
        private const int HALFTONE = 4;         // yüksek kalite (pikseller harmanlanır)
        private const int COLORONCOLOR = 3;     // hızlı (pikseller harmanlanmaz)

        public static volatile bool UseGpu = true;

        /// <summary>Fare imleci çizimi.</summary>
        public static volatile bool DrawCursor;
        /// <summary>
        /// Loaded once for the whole process and never freed; PaintCursor draws this when the real
        /// cursor is hidden or has no handle.
        /// </summary>
        private static readonly IntPtr Arrow = LoadCursor(IntPtr.Zero, (IntPtr)32512);

        private readonly Rectangle _source;
        private readonly bool _smooth;
        private readonly IntPtr _screenDc, _memDc, _bitmap, _oldObject;
        private DxgiDuplicator _dxgi;
        /// <summary>
        /// Counted failures; three or more stop new duplicator attempts, and a frame delivered by
        /// DXGI resets it to zero.
        /// </summary>
        private int _dxgiFailures;
        /// <summary>
        /// Millisecond timestamp, on the same scale as the now value in TryGpu, before which no new
        /// duplicator is created.
        /// </summary>
        private long _dxgiRetryAt;

        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Bytes per row of Bits: four bytes per pixel with no padding, which holds because a
        /// 32-bit DIB row is always a multiple of four bytes.
        /// </summary>
        public int Stride { get { return Width * 4; } }
        public IntPtr Bits { get; }

        /// <summary>DXGI ekranda değişiklik bildirmedi; _bgra kareye dokunulmadı, çizim yok.</summary>
        public bool Unchanged { get; private set; }

        /// <summary>Son kare ekran kartından geldi.</summary>
        public bool UsingGpu { get { return _dxgi != null; } }

        public ScreenCapture(Rectangle source, int maxWidth, bool smooth)
        {
            _source = source;
            _smooth = smooth;
            // Scale is capped at 1, so capture is only ever shrunk. Example: a 2560x1440 source
            // with maxWidth 1280 gives scale 0.5 and a 1280x720 target.
            double scale = Math.Min(1.0, (double)maxWidth / source.Width);
            // Clearing the low bit keeps both dimensions even, which the encoder's 2x2 chroma
            // blocks need. A 1365-pixel-wide source with a large maxWidth becomes 1364, so it no
            // longer matches the source and goes through StretchBlt instead of DXGI.
            Width = ((int)(source.Width * scale)) & ~1;
            Height = ((int)(source.Height * scale)) & ~1;

            _screenDc = GetDC(IntPtr.Zero);
            _memDc = CreateCompatibleDC(_screenDc);
            var bmi = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                biWidth = Width, biHeight = -Height, biPlanes = 1, biBitCount = 32
            };
            IntPtr bits;
            _bitmap = CreateDIBSection(_screenDc, ref bmi, 0, out bits, IntPtr.Zero, 0);
            if (_bitmap == IntPtr.Zero)
            {
                DeleteDC(_memDc);
                ReleaseDC(IntPtr.Zero, _screenDc);
                throw new InvalidOperationException("Ekran tamponu oluşturulamadı.");
            }
            Bits = bits;
            // The previous object is kept so Dispose can select it back before deleting the
            // bitmap.
            _oldObject = SelectObject(_memDc, _bitmap);

            SetStretchBltMode(_memDc, smooth ? HALFTONE : COLORONCOLOR);
            // HALFTONE stretching requires the brush origin to be reset after the mode is set.
            SetBrushOrgEx(_memDc, 0, 0, IntPtr.Zero);
        }

        public bool Capture()
        {
            // Reset on every call so a GDI frame or a DXGI change is never reported as unchanged.
            Unchanged = false;
            if (TryGpu()) return true;

            bool ok;
            // Any size mismatch, including the one caused by rounding to even sizes, needs
            // StretchBlt; an exact match uses the cheaper BitBlt.
            if (Width != _source.Width || Height != _source.Height)
                ok = StretchBlt(_memDc, 0, 0, Width, Height,
                    _screenDc, _source.X, _source.Y, _source.Width, _source.Height, SRCCOPY);
            else
                ok = BitBlt(_memDc, 0, 0, Width, Height, _screenDc, _source.X, _source.Y, SRCCOPY);
            if (ok && DrawCursor) PaintCursor();
            return ok;
        }

        /// <summary>
        /// Ekran kartından kopya. DXGI yalnız ölçeksiz yakalamayı karşılar (ölçek GDI'da);
        /// başarısız denemelerden sonra bir süre GDI kullanılır, üç hatadan sonra DXGI denenmez.
        /// </summary>
        private bool TryGpu()
        {
            // DXGI handles only 1:1 capture, so in every unsupported case an existing duplicator
            // is released here rather than kept idle.
            if (!UseGpu || DxgiDuplicator.Disabled
                || Width != _source.Width || Height != _source.Height)
            {
                DropGpu();
                return false;
            }
            long now = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000); // ms; TickCount gibi 24,9 günde dönmez
            if (_dxgi == null)
            {
                // With no duplicator, nothing is tried while the retry deadline is pending or once
                // three failures have been counted.
                if (_dxgiFailures >= 3 || now < _dxgiRetryAt) return false;
                _dxgi = DxgiDuplicator.TryCreate(_source);
                if (_dxgi == null)
                {
                    _dxgiFailures++;
                    _dxgiRetryAt = now + 5000;
                    return false;
                }
                Log.Write($"Ekran yakalama: ekran kartı (DXGI) {Width}x{Height}");
                try
                {
                    // The first capture after creation is made without the cursor and its result
                    // is discarded: this call always returns false, so the current frame still
                    // comes from GDI, and only a Lost result before any frame counts as a failure
                    // with a short 500 ms delay.
                    var first = _dxgi.Capture(Bits, Stride, false);
                    if (first == DxgiDuplicator.Result.Lost && !_dxgi.HadFrame)
                    {
                        _dxgiFailures++;
                        DropGpu();
                        _dxgiRetryAt = now + 500;
                    }
                }
                catch (Exception error)
                {
                    Log.Write("DXGI ilk kare alınamadı: " + error.Message);
                    DropGpu();
                    _dxgiFailures++;
                    _dxgiRetryAt = now + 5000;
                }
                return false;
            }
            try
            {
                var result = _dxgi.Capture(Bits, Stride, DrawCursor);
                if (result == DxgiDuplicator.Result.Unchanged)
                {
                    // With cursor drawing on, the previous pixels get a freshly painted cursor, so
                    // the frame must be reported as changed for the new cursor position to be
                    // sent.
                    Unchanged = !DrawCursor;
                    if (DrawCursor) PaintCursor();
                    return true;
                }
                if (result == DxgiDuplicator.Result.Lost)
                {
                    // Losing access after frames have already arrived does not count as a failure;
                    // the duplicator is recreated after 500 ms.
                    if (!_dxgi.HadFrame) _dxgiFailures++;
                    DropGpu();
                    _dxgiRetryAt = now + 500;
                    return false;
                }
                _dxgiFailures = 0;
                if (DrawCursor) PaintCursor();
                return true;
            }
            catch (Exception error)
            {
                Log.Write("DXGI yakalama hatası, GDI'ya dönülüyor: " + error.Message);
                DropGpu();
                _dxgiFailures++;
                _dxgiRetryAt = now + 5000;
                // Setting the count to the limit makes this fallback to GDI permanent for this
                // instance.
                if (error is NotSupportedException) _dxgiFailures = 3; // tekrar deneme
                return false;
            }
        }

        private void DropGpu()
        {
            if (_dxgi != null) _dxgi.Dispose();
            _dxgi = null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize, flags;
            public IntPtr hCursor;
            public int x, y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot, yHotspot;
            public IntPtr hbmMask, hbmColor;
        }

        private void PaintCursor()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            if (!GetCursorInfo(ref ci)) return;
            // Bit 1 of flags is the showing flag; a hidden or null cursor is replaced by the
            // arrow, so a cursor is still drawn.
            if ((ci.flags & 1) == 0 || ci.hCursor == IntPtr.Zero) ci.hCursor = Arrow;
            ICONINFO info;
            // Nothing is drawn when the pointer is outside the captured rectangle.
            if (!_source.Contains(ci.x, ci.y) || !GetIconInfo(ci.hCursor, out info)) return;
            // GetIconInfo creates copies of the mask and color bitmaps, which the caller must
            // delete to avoid leaking GDI handles.
            if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);

            double sx = (double)Width / _source.Width, sy = (double)Height / _source.Height;
            // Cursor size is the system cursor width scaled by the horizontal factor, but never
            // below 16 pixels.
            int cursorSize = Math.Max(16, (int)Math.Round(GetSystemMetrics(13) * sx));
            // The hotspot offset is subtracted in source pixels before scaling. Example: source X
            // 0, pointer x 1000, hotspot 0, scale 0.5 gives dx 500.
            int dx = (int)((ci.x - _source.X - info.xHotspot) * sx);
            int dy = (int)((ci.y - _source.Y - info.yHotspot) * sy);
            DrawIconEx(_memDc, dx, dy, ci.hCursor, cursorSize, cursorSize, 0, IntPtr.Zero, 3);
        }

        public void Dispose()
        {
            DropGpu();
            // The original object is selected back first, because a bitmap still selected into a
            // DC cannot be deleted.
            SelectObject(_memDc, _oldObject);
            DeleteObject(_bitmap);
            DeleteDC(_memDc);
            ReleaseDC(IntPtr.Zero, _screenDc);
        }
    }
}
