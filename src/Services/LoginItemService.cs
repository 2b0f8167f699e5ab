using Microsoft.Win32;

namespace Valdemex.Services;

/// <summary>
/// Launch at login. The mechanism is the HKCU Run key (per-user; no admin rights)
/// pointing at the running executable.
/// </summary>
public static class LoginItemService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Valdemex";

    /// Is the login item actually registered?
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts; a value of any other type reads as disabled.
            return key?.GetValue(ValueName) is string;
        }
        catch { return false; }
    }

    public static void Sync(bool enabled)
    {
        try
        {
            // A missing Run key is created, so enabling works on a profile that has none yet.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                           ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return;
            if (enabled)
            {
                var exe = Environment.ProcessPath;
                // With no known process path nothing is written and a previous entry is left as it
                // is.
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue(ValueName, $"\"{exe}\""); // quoted: the path may contain spaces
            }
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Best-effort: failures are ignored.
        }
    }
}
