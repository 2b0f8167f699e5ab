using System.IO;

namespace Valdemex.Services;

/// <summary>
/// Plays the alert sounds the settings name. A name is a Windows sound file in %WINDIR%\Media,
/// with or without ".wav" (e.g. "Windows Notify System Generic"), or a full path; "Off" or blank
/// is silence.
/// </summary>
public static class AlertSounds
{
    // Kept so the player isn't collected while it plays; a new sound replaces the one playing.
    private static System.Media.SoundPlayer? _player;

    public const string Off = "Off";

    /// <summary>Where Windows keeps its sounds.</summary>
    public static string MediaFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");

    public static void Play(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == Off) return;
        var path = Path.IsPathRooted(name) ? name
            : Path.Combine(MediaFolder, Path.HasExtension(name) ? name : name + ".wav");
        try
        {
            _player = new System.Media.SoundPlayer(path);
            _player.Play();
        }
        catch (Exception ex)
        {
            AppLog.Write($"AlertSounds.Play({name}) failed", ex);
        }
    }
}
