/*
 * A section opens on Open, or on NoCard or LostKey.
 */
namespace CalneTo.App.SleepMode;

// The page a section opens on.
internal enum OpenCardPage { Open, NoCard }
internal enum OpenKeyPage { Open, LostKey }
