using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RefDrop.Services;

/// <summary>
/// Global hotkeys through RegisterHotKey. Registration and WM_HOTKEY delivery happen on one
/// dedicated thread with its own message loop, because hotkeys belong to the thread that
/// registered them.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class Win32HotkeyService : IDisposable
{
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    private const uint WM_HOTKEY = 0x0312, WM_QUIT = 0x0012, WM_APP_REREGISTER = 0x8000 + 1;
    // Ids for the probe in SuggestFreeCombo, away from the ones the loop hands out.
    private const int ProbeId = 0xBF00;

    private readonly Action<string> _trigger;
    private readonly object _gate = new();
    private Dictionary<string, string> _bindings = new();
    private readonly Dictionary<int, string> _registered = new();
    private Thread? _thread;
    private uint _threadId;

    /// <summary>Raised after every registration pass with the action ids that could not be registered.</summary>
    public event Action<IReadOnlyList<string>>? RegistrationsChanged;

    public Win32HotkeyService(Action<string> trigger) { _trigger = trigger; }

    /// <summary>
    /// Replaces every binding. Before Start the bindings are only kept; once running they are
    /// registered again on the hotkey thread.
    /// </summary>
    public void Reregister(Dictionary<string, string> bindings)
    {
        uint threadId;
        lock (_gate)
        {
            _bindings = new Dictionary<string, string>(bindings);
            threadId = _threadId;
        }
        if (threadId != 0) PostThreadMessage(threadId, WM_APP_REREGISTER, 0, 0);
    }

    public void Start()
    {
        if (_thread is not null) return;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => MessageLoop(ready)) { IsBackground = true, Name = "RefDrop.Hotkeys" };
        _thread.Start();
        ready.Wait();
    }

    private void MessageLoop(ManualResetEventSlim ready)
    {
        // PeekMessage creates this thread's message queue, so posts from Reregister/Dispose land.
        PeekMessage(out _, 0, 0, 0, 0);
        lock (_gate) _threadId = GetCurrentThreadId();
        RegisterAll();
        ready.Set();

        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.message == WM_HOTKEY && _registered.TryGetValue((int)msg.wParam, out var action))
            {
                try { _trigger(action); }
                catch (Exception ex) { AppLog.Error("hotkey trigger failed", ex); }
            }
            else if (msg.message == WM_APP_REREGISTER)
            {
                RegisterAll();
            }
        }
        UnregisterAll();
    }

    private void RegisterAll()
    {
        UnregisterAll();
        Dictionary<string, string> bindings;
        lock (_gate) bindings = _bindings;

        var failed = new List<string>();
        var id = 1;
        foreach (var (action, accelerator) in bindings)
        {
            if (string.IsNullOrWhiteSpace(accelerator)) continue;   // unbound
            if (TryParse(accelerator, out var mods, out var vk) && RegisterHotKey(0, id, mods | MOD_NOREPEAT, vk))
                _registered[id++] = action;
            else
                failed.Add(action);
        }
        AppLog.Info("hotkeys registered", $"{_registered.Count} ok, {failed.Count} failed");
        RegistrationsChanged?.Invoke(failed);
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(0, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        if (_thread is null) return;
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
        lock (_gate) _threadId = 0;
    }

    /// <summary>The MOD_* flags of an accelerator such as "Ctrl+Shift+S"; 0 when it has none.</summary>
    public static uint ModifiersFromAccelerator(string accelerator)
    {
        uint mods = 0;
        foreach (var part in accelerator.Split('+', StringSplitOptions.TrimEntries))
            mods |= ModifierFlag(part);
        return mods;
    }

    /// <summary>
    /// The first chord with <paramref name="mods"/> and a letter or digit that no other program
    /// holds, found by registering it briefly; null when every one is taken.
    /// </summary>
    public static string? SuggestFreeCombo(uint mods)
    {
        var keys = Enumerable.Range('A', 26).Concat(Enumerable.Range('0', 10)).Select(c => ((char)c).ToString());
        foreach (var key in keys)
        {
            if (!RegisterHotKey(0, ProbeId, mods | MOD_NOREPEAT, key[0])) continue;
            UnregisterHotKey(0, ProbeId);
            var names = new List<string>();
            if ((mods & MOD_CONTROL) != 0) names.Add("Ctrl");
            if ((mods & MOD_SHIFT) != 0) names.Add("Shift");
            if ((mods & MOD_ALT) != 0) names.Add("Alt");
            if ((mods & MOD_WIN) != 0) names.Add("Win");
            names.Add(key);
            return string.Join("+", names);
        }
        return null;
    }

    /// <summary>
    /// Reads SettingsWindow's accelerator text: modifiers (Ctrl, Shift, Alt, Win) and one key,
    /// A-Z, 0-9 or F1-F24, joined by '+'. At least one modifier is required.
    /// </summary>
    internal static bool TryParse(string accelerator, out uint mods, out uint vk)
    {
        mods = 0;
        vk = 0;
        foreach (var part in accelerator.Split('+', StringSplitOptions.TrimEntries))
        {
            var flag = ModifierFlag(part);
            if (flag != 0) { mods |= flag; continue; }
            if (vk != 0) return false;   // a second key
            if (part.Length == 1 && char.ToUpperInvariant(part[0]) is var c && (c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
                vk = c;
            else if (part.Length is 2 or 3 && part[0] is 'F' or 'f' && int.TryParse(part[1..], out var n) && n is >= 1 and <= 24)
                vk = (uint)(0x70 + n - 1);   // VK_F1 = 0x70
            else
                return false;
        }
        return mods != 0 && vk != 0;
    }

    private static uint ModifierFlag(string name) => name.ToLowerInvariant() switch
    {
        "ctrl" or "control" => MOD_CONTROL,
        "shift" => MOD_SHIFT,
        "alt" => MOD_ALT,
        "win" or "meta" => MOD_WIN,
        _ => 0,
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX, ptY;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
