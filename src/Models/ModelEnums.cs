/*
 * Declares settings and calendar enumerations. The layout and repeat types carry
 * JsonStringEnumConverter, so System.Text.Json serializes them by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Valdemex.Models;

public enum AppearanceMode { Dark, Light, System }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CountdownLayout { Ring, Trace, Leader, Coin, Unloading }

public enum ParticipationStatus { Accepted, Tentative, NeedsAction, Declined, Delegated }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReminderRepeat { Once, Daily, Weekly, Custom }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SleepRepeat { Once, Daily, Weekly, Custom }

public enum SleepValidation { Ok, CustomEmpty, Overlap }
