/*
 * Names ICS parse failures, license gating requirements and license states.
 */
namespace Valdemex.Services;

public enum IcsParseError { PayloadTooLarge, NotUtf8 }

public enum LicenseGate { NeedsEmail, NeedsPlan }

public enum LicenseKind { SignedOut, NoTrial, Trial, Active, Expired, NeedsOnline }
