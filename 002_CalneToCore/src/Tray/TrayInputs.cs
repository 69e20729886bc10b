/*
 * What the tray panel is read from: the same live values as Today, whether first run is done,
 * the streak's day count, the Urge SOS length and the culture to write dates in.
 */
using System.Globalization;
using CalneTo.Core.Today;

namespace CalneTo.Core.Tray;

/// <summary>
/// The inputs of <see cref="TrayGlance.Read"/>. Days is null while no streak is known; a null
/// Culture means the current culture.
/// </summary>
public sealed record TrayInputs(
    TodayInputs Today,
    bool FirstRunDone,
    int? Days,
    int SosMinutes,
    CultureInfo? Culture = null);
