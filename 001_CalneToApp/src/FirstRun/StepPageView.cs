/*
 * How the setup step page's Ember looks: the face that goes with the voice the step's words are
 * said in (watching, determined, worried, caring).
 */
using CalneTo.Core.Journey;
using CalneTo.Core.Setup;

namespace CalneTo.App.FirstRun;

/// <summary>The setup step page's view of Ember.</summary>
public static class StepPageView
{
    /// <summary>Ember's face for the voice a step speaks in.</summary>
    public static EmberMood Mood(StepEmber ember) => ember switch
    {
        StepEmber.Determined => EmberMood.Determined,
        StepEmber.Worried => EmberMood.Worried,
        StepEmber.Caring => EmberMood.Caring,
        _ => EmberMood.Watch,
    };
}
