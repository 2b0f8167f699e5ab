using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Valdemex.Services;

namespace Valdemex.Views.Settings;

/// <summary>
/// The alert sound picker: "Off" and the sounds Windows offers (the .wav files in
/// %WINDIR%\Media, by file name without the extension). Picking one stores it and plays it once.
/// </summary>
public sealed class SoundChooser : ComboBox
{
    public SoundChooser(Func<string> current, Action<string> pick)
    {
        MinWidth = 200;
        Items.Add(AlertSounds.Off);
        foreach (var name in WindowsSounds()) Items.Add(name);
        // The saved choice is selected before the handler is attached, so opening the tab plays
        // nothing and stores nothing.
        SelectedItem = Items.Cast<string>().FirstOrDefault(n => string.Equals(n, current(), StringComparison.OrdinalIgnoreCase));
        System.Windows.Automation.AutomationProperties.SetName(this, "Alert sound");
        SelectionChanged += (_, _) =>
        {
            if (SelectedItem is not string name) return;
            pick(name);
            AlertSounds.Play(name);
        };
    }

    private static string[] WindowsSounds()
    {
        try
        {
            return Directory.GetFiles(AlertSounds.MediaFolder, "*.wav")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("sounds: could not list " + AlertSounds.MediaFolder, ex);
            return Array.Empty<string>();
        }
    }
}
