/*
 * Why someone turns a locked switch off: the tiles the off sheet offers before the 72-hour wait.
 */
namespace CalneTo.App.SleepMode;

/// <summary>The reason picked on the off sheet; DontNeed and TooRestrictive choose their own edit.</summary>
internal enum Reason { NeedForWork, TooRestrictive, FalseBlocking, TakingABreak, DontNeed, Other }
