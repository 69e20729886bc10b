/*
 * Holds the two things the update flow can show, and the test fixture that replaces a real answer.
 * Parse maps required to the mandatory update type, so required:1.2.3 yields (mandatory, 1.2.3),
 * and updated yields no answer at all.
 */
namespace CalneTo.Core.Updates;

/// <summary>What is being shown about updates right now.</summary>
public abstract record UpdateShowing
{
    /// <summary>
    /// Private, so Ask and Updated are the only kinds.
    /// </summary>
    private UpdateShowing()
    {
    }

    /// <summary>An update is offered.</summary>
    public sealed record Ask(AppUpdateOffer Offer) : UpdateShowing;

    /// <summary>The copy running here was just updated.</summary>
    public sealed record Updated : UpdateShowing
    {
        public static readonly Updated Now = new Updated();
    }
}

/// <summary>A made-up answer used instead of asking the site.</summary>
/// <param name="Answer">The answer to give, or <c>null</c> to claim the copy was just updated.</param>
public sealed record UpdateFixture(AppVersionAnswer Answer)
{
    public bool Updated => Answer == null;

    /// <summary>Reads <c>updated</c>, <c>suggested:VERSION</c> or <c>required:VERSION</c>; anything else is <c>null</c>.</summary>
    public static UpdateFixture Parse(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;

        spec = spec.Trim();
        // The cast picks the answer constructor over the record's copy constructor.
        if (spec == "updated") return new UpdateFixture((AppVersionAnswer)null);

        var parts = spec.Split(':', 2);
        if (parts.Length != 2 || parts[0] is not ("suggested" or "required") || parts[1].Length == 0) return null;

        return new UpdateFixture(new AppVersionAnswer(parts[0] == "required" ? "mandatory" : "suggested", parts[1]));
    }
}
