using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.Input;

/// <summary>Windows SendInput ile klavye ve fare girişi; tuşlar tarayıcı kodlarıyla adlandırılır ("KeyV", "ControlLeft").</summary>
internal static class Native
{
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public int mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    private static readonly Dictionary<string, ushort> Named = new()
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["NumpadEnter"] = 0x0D, ["ShiftLeft"] = 0xA0, ["ShiftRight"] = 0xA1,
        ["ControlLeft"] = 0xA2, ["ControlRight"] = 0xA3, ["AltLeft"] = 0xA4, ["AltRight"] = 0xA5, ["Pause"] = 0x13,
        ["CapsLock"] = 0x14, ["Escape"] = 0x1B, ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23,
        ["Home"] = 0x24, ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28,
        ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["MetaLeft"] = 0x5B, ["MetaRight"] = 0x5C,
        ["ContextMenu"] = 0x5D, ["NumpadMultiply"] = 0x6A, ["NumpadAdd"] = 0x6B, ["NumpadSubtract"] = 0x6D,
        ["NumpadDecimal"] = 0x6E, ["NumpadDivide"] = 0x6F, ["NumLock"] = 0x90, ["ScrollLock"] = 0x91,
        ["Semicolon"] = 0xBA, ["Equal"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE, ["Slash"] = 0xBF,
        ["Backquote"] = 0xC0, ["BracketLeft"] = 0xDB, ["Backslash"] = 0xDC, ["BracketRight"] = 0xDD, ["Quote"] = 0xDE,
        ["IntlBackslash"] = 0xE2,
    };

    /// <summary>Sağ Ctrl/Alt, ok tuşları ve gezinme tuşları "genişletilmiş" tuştur.</summary>
    private static readonly HashSet<string> Extended =
    [
        "ControlRight", "AltRight", "ArrowLeft", "ArrowUp", "ArrowRight", "ArrowDown", "Insert", "Delete", "Home", "End",
        "PageUp", "PageDown", "NumpadEnter", "NumpadDivide", "MetaLeft", "MetaRight", "ContextMenu", "PrintScreen",
    ];

    /// <summary>Tarayıcı tuş kodunun Windows sanal tuş kodu; bilinmeyen kod için 0.</summary>
    public static ushort Vk(string code)
    {
        if (Named.TryGetValue(code, out var vk)) return vk;
        if (code.Length == 4 && code.StartsWith("Key")) return code[3];
        if (code.Length == 6 && code.StartsWith("Digit")) return code[5];
        if (code.Length == 7 && code.StartsWith("Numpad") && char.IsDigit(code[6])) return (ushort)(0x60 + code[6] - '0');
        if (code.StartsWith("F") && int.TryParse(code.Substring(1), out var f) && f is >= 1 and <= 24) return (ushort)(0x6F + f);
        return 0;
    }

    public static INPUT KeyInput(string code, bool down) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = Vk(code),
                dwFlags = (down ? 0 : KEYEVENTF_KEYUP) | (Extended.Contains(code) ? KEYEVENTF_EXTENDEDKEY : 0),
            },
        },
    };

    public static void Key(string code, bool down)
    {
        if (Vk(code) == 0) { Log.Write("Bilinmeyen tuş: " + code); return; }
        Send(KeyInput(code, down));
    }

    public static void Send(params INPUT[] inputs)
    {
        try
        {
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))) != inputs.Length)
                Log.Write($"Giriş gönderilemedi (hata {Marshal.GetLastWin32Error()})");
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            Log.Write("Giriş gönderilemedi: " + ex.Message);
        }
    }
}

/// <summary>Teknisyenin fare ve klavye olayları ("control" kanalından).</summary>
internal static class InputHandler
{
    private const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_WHEEL = 0x800,
        MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;

    /// <summary>{t:"key", code, down} ya da {t:"mouse", x, y (0..1), a: move|down|up|wheel, b: 0 sol 1 orta 2 sağ, d}.</summary>
    public static void Handle(JsonElement m)
    {
        if (m.GetProperty("t").GetString() == "key")
            Native.Key(m.GetProperty("code").GetString() ?? "", m.GetProperty("down").GetBoolean());
        else
            Native.Send(Mouse(m.GetProperty("x").GetDouble(), m.GetProperty("y").GetDouble(), m.GetProperty("a").GetString() ?? "move",
                m.TryGetProperty("b", out var b) ? b.GetInt32() : 0, m.TryGetProperty("d", out var d) ? d.GetInt32() : 0));
    }

    /// <summary>Ekranın oranıyla (0..1) verilen konuma götüren ve düğme/teker olayını taşıyan SendInput girdisi.</summary>
    public static Native.INPUT Mouse(double x, double y, string action, int button, int delta)
    {
        // Düğme bayrakları: sol 0x2/0x4, sağ 0x8/0x10, orta 0x20/0x40 (bırakma = basma << 1)
        var down = MOUSEEVENTF_LEFTDOWN << (button == 2 ? 2 : button == 1 ? 4 : 0);
        var flags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | action switch
        {
            "down" => down,
            "up" => down << 1,
            "wheel" => MOUSEEVENTF_WHEEL,
            _ => 0u,
        };
        return new Native.INPUT
        {
            type = Native.INPUT_MOUSE,
            u = new Native.InputUnion
            {
                mi = new Native.MOUSEINPUT
                {
                    dx = (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 65535), dy = (int)Math.Round(Math.Max(0, Math.Min(1, y)) * 65535),
                    mouseData = action == "wheel" ? delta : 0, dwFlags = flags,
                },
            },
        };
    }

    /// <summary>Tuşlara sırayla basar, ters sırayla bırakır (ör. Ctrl+V).</summary>
    public static void PressCombo(params string[] codes)
    {
        foreach (var c in codes) Native.Key(c, true);
        foreach (var c in Enumerable.Reverse(codes)) Native.Key(c, false);
    }
}

/// <summary>
/// Teknisyen kilitlediğinde bu bilgisayarın fare ve klavyesi yutulur (düşük düzey kancalar; teknisyenin
/// gönderdiği girdiler "injected" bayrağıyla geçer). Ctrl+Alt+Del kilidi bitirir.
/// </summary>
internal static class LocalInputGuard
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x1;
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    private static readonly HookProc KeyProc = OnKey, MouseProc = OnMouse; // GC toplamasın
    private static Thread? _thread;
    private static volatile bool _swallow;
    private static bool _ctrl, _alt;

    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? name);

    public static bool SwallowLocal
    {
        get => _swallow;
        set
        {
            _swallow = value;
            if (value && _thread == null) StartHooks();
        }
    }

    private static void StartHooks()
    {
        _thread = new Thread(() =>
        {
            try
            {
                var module = GetModuleHandle(null);
                SetWindowsHookEx(WH_KEYBOARD_LL, KeyProc, module, 0);
                SetWindowsHookEx(WH_MOUSE_LL, MouseProc, module, 0);
                Application.Run(); // kancalar bu iş parçacığının mesaj döngüsünde çağrılır
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                Log.Write("Yerel giriş kilitlenemedi: " + ex.Message);
            }
        }) { IsBackground = true, Name = "LocalInputGuard" };
        _thread.Start();
    }

    private static IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && _swallow && (Marshal.ReadInt32(lParam, 8) & LLKHF_INJECTED) == 0)
        {
            // Ctrl+Alt+Del: kilit biter (yutulan tuşların durumu Windows'ta güncellenmediği için burada izlenir)
            var vk = Marshal.ReadInt32(lParam);
            var down = (int)wParam is 0x100 or 0x104; // WM_KEYDOWN, WM_SYSKEYDOWN
            if (vk is 0xA2 or 0xA3) _ctrl = down;
            else if (vk is 0xA4 or 0xA5) _alt = down;
            if (vk == 0x2E && down && _ctrl && _alt) _swallow = false;
            else return (IntPtr)1;
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private static IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam) =>
        code >= 0 && _swallow && (Marshal.ReadInt32(lParam, 12) & LLMHF_INJECTED) == 0
            ? (IntPtr)1 : CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
}
