using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Valdemex.Countdown;

/// <summary>
/// A borderless, topmost window that holds a countdown or reminder over a screen or in a corner.
/// </summary>
public sealed class OverlayPanel : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    private readonly bool _noActivate;
    private Rect? _boundsPx;

    /// <summary>Raised when Esc is pressed while the panel has keyboard focus.</summary>
    public event Action? EscapePressed;

    /// <param name="transparent">See-through where the content draws nothing (the corner card's
    /// shadow margin).</param>
    /// <param name="noActivate">Never takes focus from the window I am working in.</param>
    public OverlayPanel(bool transparent, bool noActivate)
    {
        _noActivate = noActivate;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = transparent;
        // Transparent also for an opaque panel: the content paints the whole screen, and a blurred
        // panel (WindowBlur) must show through.
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = !noActivate;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            EscapePressed?.Invoke();
        };
    }

    /// <summary>Covers the given rectangle of physical pixels on a screen of that DPI scale.</summary>
    public void Place(Rect boundsPx, double dpiScale)
    {
        if (dpiScale <= 0) dpiScale = 1;
        _boundsPx = boundsPx;
        Left = boundsPx.X / dpiScale;
        Top = boundsPx.Y / dpiScale;
        Width = boundsPx.Width / dpiScale;
        Height = boundsPx.Height / dpiScale;
        MoveToBounds();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // Kept out of Alt+Tab; a no-activate panel also keeps focus where it was when clicked.
        var style = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64() | WS_EX_TOOLWINDOW | (_noActivate ? WS_EX_NOACTIVATE : 0);
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(style));
        MoveToBounds();
    }

    // WPF converts Left/Top with one DPI for every screen, so the pixel rectangle is applied again
    // once the window has a handle.
    private void MoveToBounds()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero || _boundsPx is not Rect b) return;
        SetWindowPos(hwnd, IntPtr.Zero, (int)b.X, (int)b.Y, (int)b.Width, (int)b.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }
}

/// <summary>
/// A low-level keyboard hook that reports Esc wherever focus is; the key still reaches the
/// focused window.
/// </summary>
public sealed class EscapeKeyHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int VK_ESCAPE = 0x1B;

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    // The delegate is held in a field so the collector can't free it while Windows still calls it.
    private readonly HookProc _proc;
    private readonly Action _onEscape;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private IntPtr _hook;

    public EscapeKeyHook(Action onEscape)
    {
        _onEscape = onEscape;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _proc = OnKey;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
    }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        // The first field of KBDLLHOOKSTRUCT is the virtual-key code. The action is posted, so the
        // hook returns at once: Windows drops a low-level hook that answers slowly.
        if (code >= 0 && wParam == WM_KEYDOWN && Marshal.ReadInt32(lParam) == VK_ESCAPE)
            _dispatcher.BeginInvoke(_onEscape);
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}
