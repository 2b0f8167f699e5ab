/*
 * Declares three enumerations naming button style variants and the two targets a screen picker can
 * choose.
 */
namespace Valdemex.Controls;

public enum BrandPillKind { Primary, Outline, Destructive, DestructiveTinted }
public enum IndigoButtonKind { Primary, Secondary, Destructive, DestructiveTinted, DestructiveSolid, Round, RoundFill }
public enum ScreenPickerTarget { Countdown, Reminder }
