/*
 * Builds the setup checklist's heading, its rows and the per-layer sentences from a map of layer
 * to status, always walking WindowsSetup.Layers, so rows and heading follow that list's order.
 * Heading and Rows read the same dictionary. Open picks which layer to expand, and Tone turns a
 * row's mark into +1, -1 or 0.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Setup;

/// <summary>
/// Switch on's heading and rows: what is missing, what it costs, and each
/// layer's state.
/// </summary>
public static class FixWords
{
    public static string Title => Lang.T("Switch on");

    public static string Close => Lang.T("Not now");

    public static FixHeading Heading(
        IReadOnlyDictionary<SetupLayer, SetupStatus> states)
    {
        // A layer missing from the map counts as Checking here, so it is never counted as missing,
        // and it also keeps the heading from cheering.
        SetupStatus StatusOf(SetupLayer l)
            => states.TryGetValue(l, out var status) ? status : SetupStatus.Checking;

        var missing = WindowsSetup.Layers
            .Where(l => StatusOf(l) is SetupStatus.CantRead or SetupStatus.Off)
            .ToList();
        if (missing.Count > 0)
        {
            // A missing Service or Routing layer means nothing can be blocked yet; any other
            // missing layer gets the milder line.
            var needed = missing.Contains(SetupLayer.Service)
                || missing.Contains(SetupLayer.Routing);
            return new FixHeading(Lang.T("I’m missing a power."),
                needed
                    ? Lang.T("Without it I can’t block anything yet.")
                    : Lang.T("Adult sites stay blocked. Without it, some of my powers can’t work."),
                StepEmber.Worried, Cheering: false);
        }
        // With nothing missing, any layer not On, Checking included, means setup is still
        // switching layers on.
        if (WindowsSetup.Layers.Any(l => StatusOf(l) != SetupStatus.On))
        {
            return new FixHeading(Lang.T("A few things are left."),
                Lang.T("I’m switching the rest on. Nothing to do: each ticks when it’s on."),
                StepEmber.Determined, Cheering: false);
        }
        return new FixHeading(Lang.T("Every power is on."),
            Lang.T("I’m on guard."), StepEmber.Watching, Cheering: true);
    }

    public static IReadOnlyList<StepItem> Rows(
        IReadOnlyDictionary<SetupLayer, SetupStatus> states)
    {
        var total = WindowsSetup.Layers.Count;
        var rows = new List<StepItem>(total);
        for (var i = 0; i < total; i++)
        {
            var layer = WindowsSetup.Layers[i];
            // A layer absent from the map takes SetupStatus's default value here, and is marked by
            // the same rules as any other.
            var status = states.TryGetValue(layer, out var found) ? found : default;
            // On is ticked, CantRead or Off is denied, and every other status shows as still
            // working.
            var mark = status == SetupStatus.On ? StepMark.Done
                : status is SetupStatus.CantRead or SetupStatus.Off ? StepMark.Denied
                : StepMark.Working;
            var state = SetupWords.StateWord(status);
            // Steps count from 1, so the third of four layers reads "Step 3 of 4: title. state" to
            // a screen reader.
            rows.Add(new StepItem(layer, i + 1,
                SetupWords.Title(layer), mark, state,
                // What a screen reader says for the row.
                Lang.F("Step {0} of {1}: {2}. {3}", i + 1, total,
                    SetupWords.Title(layer), state)));
        }
        return rows;
    }

    /// <summary>
    /// A layer the user opened wins; with none, SetupWords.Current picks one from the statuses.
    /// </summary>
    public static SetupLayer? Open(
        IReadOnlyDictionary<SetupLayer, SetupStatus> states, SetupLayer? opened)
        => opened ?? SetupWords.Current(states);

    /// <summary>
    /// Any layer without a sentence here gets an empty string.
    /// </summary>
    public static string OnLine(SetupLayer layer) => layer switch
    {
        SetupLayer.Service => Lang.T("CalneTo Service is answering. It runs whether or not anyone is signed in."),
        SetupLayer.Routing => Lang.T("Every browser and app asks me first, so adult sites don’t load anywhere."),
        SetupLayer.NetworkLock => Lang.T("Names are looked up only through me, on every network this PC joins."),
        SetupLayer.Guard => Lang.T("If CalneTo Service ever stops, my backup guard answers in its place."),
        _ => "",
    };

    public static int Tone(StepMark mark) => mark switch
    {
        StepMark.Done => 1,
        StepMark.Denied => -1,
        _ => 0,
    };
}

/// <summary>
/// Switch on's opening statement: <see cref="FixWords"/> decides it, the
/// dialog shows it.
/// </summary>
/// <param name="Heading">Headline: "Every power is on." / "I'm missing a power."</param>
/// <param name="Line">Supporting line under it.</param>
/// <param name="Ember">The hue the voice dresses in.</param>
/// <param name="Cheering">Whether every layer confirmed on.</param>
public sealed record FixHeading(
    string Heading, string Line, StepEmber Ember, bool Cheering);
