using System.IO;

namespace Valdemex.Services;

/// <summary>The app's diagnostic log: one line a message, in valdemex.log beside settings.json.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message, Exception? error)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}" + (error is null ? "" : $": {error}");
        System.Diagnostics.Debug.WriteLine(line);
        try
        {
            lock (Gate)
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valdemex", "valdemex.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { }
    }
}

/// <summary>A UI language: its code and its name in itself.</summary>
public sealed record AppLanguage(string Code, string NativeName);
