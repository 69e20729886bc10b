/*
 * Separate enums keep card steps and key steps apart, and both flows end on LastLook.
 */
namespace CalneTo.App.SleepMode;

// Setup's steps: the card's make → scan back → last look, and the key's
// save → type back → last look.
internal enum CardStep { Make, ScanBack, LastLook }
internal enum KeyStep { Save, TypeBack, LastLook }
