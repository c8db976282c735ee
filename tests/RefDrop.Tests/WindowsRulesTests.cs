using Avalonia;
using RefDrop.Services;
using RefDrop.Views;

namespace RefDrop.Tests;

/// <summary>The platform-free rules inside the Windows-only parts.</summary>
public class WindowsRulesTests
{
    [Fact]
    public void Accelerators_parse_to_modifier_flags_and_one_virtual_key()
    {
        Assert.True(Win32HotkeyService.TryParse("Ctrl+Shift+K", out var mods, out var vk));
        // Modifier flags are Alt 0x1, Ctrl 0x2, Shift 0x4 and Win 0x8. A letter or digit key is
        // its own uppercase character code.
        Assert.Equal((0x2u | 0x4u, (uint)'K'), (mods, vk));
        Assert.True(Win32HotkeyService.TryParse("Alt+F12", out mods, out vk));
        // Function keys run consecutively from F1 at 0x70, so F12 is 0x7B and F24 is 0x87.
        Assert.Equal((0x1u, 0x7Bu), (mods, vk));
        Assert.True(Win32HotkeyService.TryParse("Win+F24", out _, out vk));
        Assert.Equal(0x87u, vk);
        Assert.True(Win32HotkeyService.TryParse("Ctrl+5", out _, out vk));
        Assert.Equal((uint)'5', vk);

        // Rejected: no modifier, no key, an unsupported key name, two keys, F25 beyond F24, and
        // empty text.
        foreach (var bad in new[] { "K", "Ctrl+Shift", "Ctrl+Enter", "Ctrl+K+J", "Ctrl+F25", "hello", "" })
            Assert.False(Win32HotkeyService.TryParse(bad, out _, out _), bad);

        Assert.Equal(0x2u | 0x1u | 0x8u, Win32HotkeyService.ModifiersFromAccelerator("Ctrl+Alt+Win+Q"));
        Assert.Equal(0u, Win32HotkeyService.ModifiersFromAccelerator("Q"));
    }

    private static readonly Rect Box = new(100, 100, 200, 100);

    [Fact]
    public void Region_grips_resize_their_own_edges_and_flip_past_the_opposite_one()
    {
        // A corner grip moves its two edges. The left edge goes 100-10=90, so the width grows to
        // 210.
        Assert.Equal(new Rect(90, 80, 210, 120), OverlayWindow.Resize(Handle.TopLeft, Box, new Vector(-10, -20)));
        Assert.Equal(new Rect(100, 100, 250, 100), OverlayWindow.Resize(Handle.Right, Box, new Vector(50, 30)));
        // The Bottom grip ignores the X part of the drag, so only the height changes, 100+30.
        Assert.Equal(new Rect(100, 100, 200, 130), OverlayWindow.Resize(Handle.Bottom, Box, new Vector(40, 30)));
        // Dragging the left grip 250 px right passes the right edge at 300.
        Assert.Equal(new Rect(300, 100, 50, 100), OverlayWindow.Resize(Handle.Left, Box, new Vector(250, 0)));
    }

    [Fact]
    public void Moving_a_region_keeps_it_inside_the_screen_and_grips_are_hit_near_their_point()
    {
        var screen = new Size(1000, 500);
        Assert.Equal(new Rect(150, 120, 200, 100), OverlayWindow.Move(Box, new Vector(50, 20), screen));
        // Clamped so X stops at 1000-200=800 and Y stops at 0.
        Assert.Equal(new Rect(800, 0, 200, 100), OverlayWindow.Move(Box, new Vector(5000, -5000), screen));

        // (305,196) is within 8 px of the bottom-right corner (300,200).
        Assert.Equal(Handle.BottomRight, OverlayWindow.HitHandle(Box, new Point(305, 196), 8));
        Assert.Equal(Handle.Top, OverlayWindow.HitHandle(Box, new Point(200, 100), 8));
        Assert.Null(OverlayWindow.HitHandle(Box, new Point(200, 150), 8));
    }
}
