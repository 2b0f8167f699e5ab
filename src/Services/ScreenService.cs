using System.Runtime.InteropServices;
using System.Windows;

namespace Valdemex.Services;

/// <summary>One display, in physical pixels.</summary>
public sealed class ScreenInfo
{
    /// <summary>The device name Windows gives the display (e.g. \\.\DISPLAY2); saved in the screen choices.</summary>
    public required string Id { get; init; }
    /// <summary>1-based as the user sees it: Screen 1 is the one with the taskbar.</summary>
    public required int Number { get; init; }
    public required Rect BoundsPx { get; init; }
    public required Rect WorkAreaPx { get; init; }
    public required bool IsPrimary { get; init; }
}

/// <summary>The connected displays, read from Windows each time they are asked for.</summary>
public static class ScreenService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>Every display, numbered: the primary one (it holds the taskbar) first, then left to right.</summary>
    public static IReadOnlyList<ScreenInfo> All()
    {
        var screens = System.Windows.Forms.Screen.AllScreens
            .OrderByDescending(s => s.Primary)
            .ThenBy(s => s.Bounds.X)
            .ThenBy(s => s.Bounds.Y)
            .ToList();
        return screens.Select((s, i) => new ScreenInfo
        {
            Id = s.DeviceName,
            Number = i + 1,
            BoundsPx = new Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height),
            WorkAreaPx = new Rect(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height),
            IsPrimary = s.Primary,
        }).ToList();
    }

    /// <summary>The display holding the foreground window, else the primary one; null for an empty list.</summary>
    public static ScreenInfo? Focused(IReadOnlyList<ScreenInfo> screens)
    {
        var name = System.Windows.Forms.Screen.FromHandle(GetForegroundWindow()).DeviceName;
        return screens.FirstOrDefault(s => s.Id == name)
               ?? screens.FirstOrDefault(s => s.IsPrimary) ?? screens.FirstOrDefault();
    }

    /// <summary>Pixels per device-independent unit on that display (1.5 at 144 dpi); 1 when Windows can't say.</summary>
    public static double DpiScaleFor(ScreenInfo screen)
    {
        var centre = new POINT { X = (int)(screen.BoundsPx.X + screen.BoundsPx.Width / 2), Y = (int)(screen.BoundsPx.Y + screen.BoundsPx.Height / 2) };
        try
        {
            var monitor = MonitorFromPoint(centre, MONITOR_DEFAULTTONEAREST);
            if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0) return dpiX / 96.0;
        }
        catch (Exception ex)
        {
            AppLog.Write("ScreenService.DpiScaleFor failed", ex);
        }
        return 1;
    }
}
