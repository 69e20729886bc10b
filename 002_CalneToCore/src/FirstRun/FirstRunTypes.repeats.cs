/*
 * Repeat of FirstRunStep (the one built is in FirstRunFlow.cs), cut from FirstRunTypes.cs so the
 * type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.FirstRun;

public enum FirstRunStep
{
    Story,
    Help,
    Mistake,
    Updates,

    ChooseMap,
    ChooseIntro,
    Healthy,
    Flooded,

    SwitchOn,
    MacScreen,
    Permissions,
    Ready,
    OnGuard,

    Test,
    TestResult,
    Noticing,
    Healed,

    SaveStreak,
    Everywhere,
    Reminders,
    Family10,
    HowMuchOne,
    HowMuchTwo,
    HowMuchThree,
    AdvisoryPause,
    Earn,
    Symptoms
}
