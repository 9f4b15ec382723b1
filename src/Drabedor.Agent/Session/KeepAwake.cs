/*
 * Keeps the display on and the system awake through a Windows power request, shared by reference
 * count. The first Acquire creates and sets the request, later Acquires only count, and only the
 * Release that brings the count back to zero clears and closes it; failures are logged, not
 * thrown.
 */
using System;
using System.Runtime.InteropServices;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.Session;

/// <summary>
/// Oturum boyunca makinenin uyumasını/ekranını kapatmasını engeller.
/// </summary>
internal static class KeepAwake
{
    private const int PowerRequestDisplayRequired = 0, PowerRequestSystemRequired = 1;
    private static readonly object Gate = new();
    private static int _count;
    private static IntPtr _request;

    public static void Acquire()
    {
        lock (Gate)
        {
            // The count rises even when creation below fails, so each Acquire still pairs with one
            // Release.
            if (_count++ > 0) return;
            try
            {
                var ctx = new REASON_CONTEXT
                {
                    Version = 0,
                    Flags = 1, // POWER_REQUEST_CONTEXT_SIMPLE_STRING
                    SimpleReasonString = "Drabedor uzak destek oturumu",
                };
                _request = PowerCreateRequest(ref ctx);
                // Zero and -1 both count as failure; storing zero makes Release skip clearing a
                // handle that does not exist.
                if (_request == IntPtr.Zero || _request == new IntPtr(-1))
                {
                    _request = IntPtr.Zero;
                    Log.Write("Uyku engellenemedi: PowerCreateRequest");
                    return;
                }
                // A single & runs both calls even if the first fails, so one of the two requests
                // can still take effect.
                var ok = PowerSetRequest(_request, PowerRequestDisplayRequired) &
                         PowerSetRequest(_request, PowerRequestSystemRequired);
                Log.Write(ok ? "Oturum boyunca uyku ve ekran kapanması engellendi." : $"Uyku engellenemedi (hata {Marshal.GetLastWin32Error()})");
            }
            catch (Exception ex) { Log.Write("Uyku engellenemedi: " + ex.Message); }
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            // An extra Release at zero is ignored; with count 2, the first Release only lowers it
            // to 1.
            if (_count == 0 || --_count > 0 || _request == IntPtr.Zero) return;
            PowerClearRequest(_request, PowerRequestDisplayRequired);
            PowerClearRequest(_request, PowerRequestSystemRequired);
            CloseHandle(_request);
            _request = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int type);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
}
