/*
 * Keeps a small string-to-string map across runs, encrypted with DPAPI for the current Windows
 * user and stored as a single file under the roaming application-data folder. The constructor
 * loads the file once, and every successful `Write` or effective `Delete` re-encrypts and rewrites
 * the whole map. Read and write failures are logged and swallowed, so callers never see an
 * exception from here.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valdemex.Services;

/// <summary>
/// Keeps the session token and the signed licence between runs.
///
/// DPAPI keeps the token out of reach of other user accounts on the same machine.
/// </summary>
internal sealed class LicenseStore
{
    /// <summary>
    /// Static, so all instances in the process share one lock, even though each instance loads and
    /// holds its own copy of the dictionary.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valdemex", "license.bin");
    /// <summary>
    /// Passed to both `Protect` and `Unprotect`. Changing these bytes makes existing files fail to
    /// decrypt, and `Load` then starts empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valdemex.license.v1");

    private Dictionary<string, string> _data = new();

    public LicenseStore() => Load();

    public string? Read(string key)
    {
        lock (Gate) return _data.TryGetValue(key, out var value) ? value : null;
    }

    public void Write(string key, string value)
    {
        lock (Gate)
        {
            _data[key] = value;
            Save();
        }
    }

    public void Delete(string key)
    {
        lock (Gate)
        {
            // `Remove` returns false for an absent key, so deleting a missing key leaves the file
            // untouched.
            if (_data.Remove(key)) Save();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var raw = File.ReadAllBytes(FilePath);
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser));
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // A file whose JSON is the literal null deserializes to null, which keeps the empty
            // dictionary.
            if (data != null) _data = data;
        }
        catch (Exception ex)
        {
            // A corrupt or foreign file simply acts like a fresh machine: the user signs in again.
            AppLog.Write("licence store could not be read", ex);
            _data = new();
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_data);
            var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            var tmp = FilePath + ".tmp";
            // Writing to a temporary file and then moving it means an interrupted write leaves the
            // previous file whole, not truncated.
            File.WriteAllBytes(tmp, sealed_);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // The in-memory value has already changed, so this run still sees it, but the next run
            // loads whatever file was last saved.
            AppLog.Write("licence store could not be saved", ex);
        }
    }
}
