/*
 * Names countdown kinds, the reasons a countdown can finish, and two internal button styles.
 */
namespace Valdemex.Countdown;

public enum CountdownKind { Meeting, Reminder }

public enum FinishReason { CountdownEnded, UserCancelled, UserJoined, Snoozed, Acknowledged }

/// <summary>Brand button styling.</summary>
internal enum IndigoScreenButtonKind { Primary, Secondary }
