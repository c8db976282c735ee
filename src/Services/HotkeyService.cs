using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharpHook;
using SharpHook.Data;

namespace RefDrop.Services;

/// <summary>
/// Global hotkeys via SharpHook.
/// Modifier matching ignores left/right distinctions and hook-internal flags
/// by masking the event down to the four modifier categories (ctrl/alt/meta/shift).
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private readonly Action<string> _trigger;
    private readonly TaskPoolGlobalHook _hook;
    private bool _running;

    public HotkeyService(Action<string> actionTrigger)
    {
        _trigger = actionTrigger;
        _hook = new TaskPoolGlobalHook();
        _hook.KeyPressed += OnKeyPressed;
    }

    // Register the default Ctrl+Shift chord map.
    public void RegisterDefaults()
    {
        Bind("capture.region",          KeyCode.Vc1, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.fullscreen",      KeyCode.Vc2, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.active_window",   KeyCode.Vc3, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.window",          KeyCode.Vc4, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.scroll",          KeyCode.Vc5, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.delayed",         KeyCode.Vc6, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.freeform",        KeyCode.Vc7, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.fixed",           KeyCode.Vc8, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.step_recorder",   KeyCode.Vc9, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.repeat_last",     KeyCode.VcR, EventMask.Shift | EventMask.Ctrl);
        Bind("capture.ocr",             KeyCode.VcT, EventMask.Shift | EventMask.Ctrl);
    }

    public void Bind(string actionId, KeyCode key, EventMask required)
    {
        // Duplicate or conflicting bindings are accepted, and only the earliest one in the list
        // can match.
        _bindings.Add(new Binding(actionId, key, required));
    }

    public void Start()
    {
        // A repeated Start is ignored while running, so the hook is launched at most once.
        if (_running) return;
        _running = true;
        try
        {
            // SharpHook's TaskPoolGlobalHook.RunAsync() returns immediately.
            // The hook runs until you call Dispose(). A hook that fails to run faults the task;
            // that is logged and clears the flag, so a later Start tries again.
            _hook.RunAsync().ContinueWith(t =>
            {
                _running = false;
                Console.WriteLine($"[hotkey] hook FAILED: {t.Exception?.GetBaseException()}");
            }, TaskContinuationOptions.OnlyOnFaulted);
            // The count covers only bindings registered before Start.
            Console.WriteLine($"[hotkey] hook started; {_bindings.Count} bindings registered");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[hotkey] hook FAILED to start: {ex}");
        }
    }

    public void Dispose()
    {
        // The constructor created the hook, so it is disposed whether or not Start ran. After
        // Dispose resets the flag, Start would call RunAsync again on the same disposed hook.
        _running = false;
        _hook.Dispose();
    }

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        var keyCode = e.Data.KeyCode;
        // Strip down to the modifier bits and ignore everything else.
        var raw = e.RawEvent.Mask;
        // Dropping non-modifier mask bits keeps lock keys and mouse buttons from blocking a match.
        var mods = raw & ModifierBits;

        if (mods != EventMask.None)
            Console.WriteLine($"[hotkey] press key={keyCode} mods={mods}");

        foreach (var b in _bindings)
        {
            if (b.Key != keyCode) continue;
            if (!HasRequiredModifiers(mods, b.Required)) continue;
            // Disallow extra modifiers — e.g. Ctrl+Alt+Shift+1 shouldn't fire
            if ((mods & (ModifierBits & ~b.Required)) != EventMask.None) continue;
            Console.WriteLine($"[hotkey] -> {b.ActionId}");
            // The trigger runs on the hook's event thread, so handlers that touch UI must marshal
            // themselves.
            _trigger(b.ActionId);
            // The first matching binding wins, and a later duplicate of the same chord never
            // fires.
            return;
        }
    }

    // A required modifier category is satisfied by either its left or right key.
    private static bool HasRequiredModifiers(EventMask mods, EventMask required)
    {
        foreach (var group in new[] { EventMask.Shift, EventMask.Ctrl, EventMask.Alt, EventMask.Meta })
        {
            // Example: with Required=Ctrl|Shift and only right Ctrl plus left Shift held, both
            // groups have a bit set and the check passes.
            if ((required & group) != EventMask.None && (mods & group) == EventMask.None) return false;
        }
        return true;
    }

    private record Binding(string ActionId, KeyCode Key, EventMask Required);

    private readonly List<Binding> _bindings = new();
    private const EventMask ModifierBits = EventMask.Shift | EventMask.Ctrl
                                         | EventMask.Alt | EventMask.Meta;
}
