using System.Text.Json.Serialization;

namespace Valdemex.Theme;

/// <summary>
/// Persisted by name, so member names must stay stable across releases.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColorThemeID { Valdemex, Yellow, LightGreen, Violet, Blue, Colors, Paper }
