using Microsoft.UI.Xaml;

namespace CalneTo.App.Challenges;

/// <summary>
/// The world the Challenge handlers slot into: ownership, navigation and confirmations, evaluated when an
/// action runs.
/// </summary>
internal sealed record ChallengeDoors(Func<bool> Member, Action SignIn, Action TurnOn, Action<FrameworkElement> Show,
    Action Close, Action<string> Toast, Action Left, Action<string> Open);
