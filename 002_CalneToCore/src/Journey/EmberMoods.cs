/*
 * Gives the face actually drawn for a mood and what Ember wears. With shades, any mood outside
 * ShutEyed shows as Calm; every other combination keeps the mood. Worried with shades becomes
 * Calm, while Joy stays Joy.
 */
namespace CalneTo.Core.Journey;

/// <summary>The faces the glasses cover with the eyes, which is how Ember reads as resting (v0.2.4).</summary>
public static class EmberMoods
{
    /// <summary>
    /// Calm is in this set, so applying Face twice gives the same result as applying it once.
    /// </summary>
    public static readonly IReadOnlySet<EmberMood> ShutEyed = new HashSet<EmberMood>
    {
        EmberMood.Joy, EmberMood.Laugh, EmberMood.Calm, EmberMood.Sleepy, EmberMood.Cry,
    };

    /// <summary>The face Ember pulls the glasses onto. A few are left to show (v0.2.4).</summary>
    public static EmberMood Face(this EmberMood mood, EmberWear wear) =>
        wear == EmberWear.Shades && !ShutEyed.Contains(mood) ? EmberMood.Calm : mood;
}
