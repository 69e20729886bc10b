/*
 * Builds the welcome page: a bobbing Ember, greeting text, a start button and a have-account link,
 * with start as the default action.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using System;
using Windows.System;

namespace CalneTo.App.FirstRun;

public sealed class WelcomeScreen : UserControl, IFirstRunScreen
{
    public WelcomeScreen(bool backward, Action start, Action haveAccount)
    {
        var ember = new EmberView(height: 268, EmberMood.Neutral, EmberStage.Spark);
        var art = Pieces.Bobbing(ember);
        var speech = Pieces.Words(FirstRunWords.Hi, FirstRunWords.Promise, hero: true);
        var buttons = new StackPanel { Spacing = 14 };
        buttons.Children.Add(Pieces.MomentButton(FirstRunWords.GetStarted, start));
        buttons.Children.Add(Pieces.Link(FirstRunWords.HaveAccount, haveAccount));
        Content = new CentredMoment(art, speech, buttons, wordsGap: 18, actionsGap: 36, twinkles: true);
        Default = start;
        // Going backward or having reduce motion on skips the greeting; otherwise Hello runs 300
        // ms after load, and only if the control is still loaded.
        if (!backward && !Frames.ReduceMotion)
            Loaded += (_, _) => Tween.After(300, () => IsLoaded, ember.Hello);
    }

    public Action Default { get; }

}
