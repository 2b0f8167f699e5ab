/*
 * Defines the licence data the rest of the app works with: a `LicenseState` value with shared
 * preset instances, a device description, a device-limit pair, and an exception that carries a
 * code plus an optional link token and device list. The internal classes have parameterless
 * constructors and settable properties, so `System.Text.Json` can fill them. They describe
 * sign-in, licence, device-list and ok replies, including a signed payload kept apart from its
 * signature.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Valdemex.Services;

/// <summary>What the server says the licence is at this moment.</summary>
public sealed record LicenseState(LicenseKind Kind, DateTime? TrialEndsAt = null, string? Plan = null, DateTime? PeriodEnd = null)
{
    /// <summary>
    /// These are shared instances for states that carry no dates or plan. Records compare by value,
    /// so a newly built `new LicenseState(LicenseKind.Expired)` still equals `Expired`.
    /// </summary>
    public static readonly LicenseState SignedOut = new(LicenseKind.SignedOut);
    public static readonly LicenseState NoTrial = new(LicenseKind.NoTrial);
    public static readonly LicenseState Expired = new(LicenseKind.Expired);
    public static readonly LicenseState NeedsOnline = new(LicenseKind.NeedsOnline);
}

public sealed class LicenseDevice
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public long LastSeenAt { get; set; }
    /// <summary>
    /// Nullable, so a missing flag stays distinguishable from an explicit false.
    /// </summary>
    public bool? Current { get; set; }
}

public sealed record DeviceLimit(string? LinkToken, IReadOnlyList<LicenseDevice> Devices);

public sealed class LicenseException : Exception
{
    public string Code { get; }
    public string? LinkToken { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when the
    /// initializer sets no devices.
    /// </summary>
    public IReadOnlyList<LicenseDevice> Devices { get; init; } = Array.Empty<LicenseDevice>();

    public LicenseException(string code, string message) : base(message) => Code = code;
}

internal sealed class ApiLicense
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
    /// <summary>
    /// Nullable, so an absent limit is null rather than zero.
    /// </summary>
    public int? DevicesMax { get; set; }
}

internal sealed class LicensePayload
{
    public string State { get; set; } = "";
    public long AccountId { get; set; }
    public long DeviceId { get; set; }
    public string? Plan { get; set; }
    public double? TrialEndsAt { get; set; }
    public double? PeriodEnd { get; set; }
    public double IssuedAt { get; set; }
    public double CheckBy { get; set; }
}

internal sealed class AccountInfo { public string Email { get; set; } = ""; }

internal sealed class SignInResponse
{
    public string Token { get; set; } = "";
    public int DeviceId { get; set; }
    public AccountInfo Account { get; set; } = new();
    public ApiLicense License { get; set; } = new();
}

internal sealed class LicenseResponse { public ApiLicense License { get; set; } = new(); }
internal sealed class DevicesResponse
{
    public List<LicenseDevice> Devices { get; set; } = new();
    /// <summary>
    /// When a reply omits this property, deserialization leaves the initializer's value of 3 in
    /// place.
    /// </summary>
    public int MaxDevices { get; set; } = 3;
}
internal sealed class OkResponse { public bool? Ok { get; set; } }
