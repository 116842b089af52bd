/*
 * Registers the media Play/Pause key as a system-wide hotkey on a WPF window's handle, and raises
 * PlayPausePressed when Windows delivers WM_HOTKEY for it. Register needs a window that already
 * has a handle. Dispose unregisters the hotkey and removes the message hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FireControl.Services;

/// <summary>
/// Globaler Medientasten-Handler (Play/Pause) via Win32 RegisterHotKey. Wirkt auch, wenn
/// FireControl nicht im Vordergrund ist.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyPlayPause = 0x9001;
    private const uint VkMediaPlayPause = 0xB3;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private IntPtr _hwnd;
    private HwndSource? _source;

    public event Action? PlayPausePressed;

    public void Register(Window window)
    {
        _hwnd = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(WndProc);
        // No modifier flags, so the bare media key triggers it. The id 0x9001 is the value WndProc
        // compares against wParam.
        RegisterHotKey(_hwnd, HotkeyPlayPause, 0, VkMediaPlayPause);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyPlayPause)
            PlayPausePressed?.Invoke();
        // handled stays false, so the message still reaches other hooks and the window's own
        // processing.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero)
            UnregisterHotKey(_hwnd, HotkeyPlayPause);
        _source?.RemoveHook(WndProc);
        _source = null;
        _hwnd = IntPtr.Zero;
    }
}
