using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Valdemex.Countdown.Layouts;

/// <summary>
/// DWM behind-window blur for the Glass stage's frosted look. The window's frame is extended over
/// the whole client area with a transparent background, and DWM is asked to blur whatever sits
/// behind the window through the undocumented window composition attribute.
///
/// Acrylic is tried first, then plain blur-behind; a Windows build that rejects both leaves a
/// solid tile, which is still a correct, readable layout.
/// </summary>
public static class WindowBlur
{
    private const int WCA_ACCENT_POLICY = 19;
    private const int ACCENT_DISABLED = 0;
    private const int ACCENT_ENABLE_BLURBEHIND = 3;
    private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;

    // ABGR with 0x4D alpha: a black tint over the blur so body text stays legible.
    private const uint TintAbgr = 0x4D000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

    [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    /// <summary>
    /// Applies the blur, or defers it until the window's handle exists.
    /// </summary>
    public static void Enable(Window? window)
    {
        if (window is null) return;
        try
        {
            var helper = new WindowInteropHelper(window);
            if (helper.Handle == IntPtr.Zero)
            {
                // The handler detaches itself on first use, but calling Enable more than once
                // before the handle exists queues the same number of applications.
                window.SourceInitialized += OnSourceInitialized;
                return;
            }
            Apply(window, helper.Handle, on: true);
        }
        catch
        {
            // Blur is a nicety; a failure here must never take the layout visual down with it.
        }
    }

    public static void Disable(Window? window)
    {
        if (window is null) return;
        try
        {
            var helper = new WindowInteropHelper(window);
            if (helper.Handle == IntPtr.Zero) return;
            Apply(window, helper.Handle, on: false);
        }
        catch
        {
        }
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;
        window.SourceInitialized -= OnSourceInitialized;
        try
        {
            Apply(window, new WindowInteropHelper(window).Handle, on: true);
        }
        catch
        {
        }
    }

    private static void Apply(Window window, IntPtr hwnd, bool on)
    {
        if (hwnd == IntPtr.Zero) return;

        var source = HwndSource.FromHwnd(hwnd);
        if (source?.CompositionTarget != null)
        {
            // A transparent composition background lets the DWM blur show through, and switching
            // off restores the system window colour.
            source.CompositionTarget.BackgroundColor =
                on ? Colors.Transparent : SystemColors.WindowColor;
        }

        var margins = on
            ? new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 }
            : new Margins();
        try { DwmExtendFrameIntoClientArea(hwnd, ref margins); } catch { }

        if (!on)
        {
            // Turning off clears the accent and ignores the result, since there is no fallback to
            // try.
            SetAccent(hwnd, ACCENT_DISABLED, 0);
            return;
        }

        // A nonzero return means the accent was accepted. Only if acrylic is refused is plain
        // blur-behind tried.
        if (!SetAccent(hwnd, ACCENT_ENABLE_ACRYLICBLURBEHIND, TintAbgr))
            SetAccent(hwnd, ACCENT_ENABLE_BLURBEHIND, TintAbgr);
    }

    private static bool SetAccent(IntPtr hwnd, int state, uint tint)
    {
        var policy = new AccentPolicy
        {
            AccentState = state,
            AccentFlags = 2,
            GradientColor = tint,
            AnimationId = 0,
        };
        int size = Marshal.SizeOf<AccentPolicy>();
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(policy, buffer, false);
            var data = new WindowCompositionAttributeData
            {
                Attribute = WCA_ACCENT_POLICY,
                Data = buffer,
                SizeOfData = size,
            };
            return SetWindowCompositionAttribute(hwnd, ref data) != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The unmanaged buffer is freed on every path, including after a failed interop call.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
