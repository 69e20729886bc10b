/*
 * Turns a list of program paths into the filters for one block sub-layer. Programs first drops the
 * paths BrowserIdentity marks as never to be cut, then normalizes and de-duplicates the rest and
 * caps them at MostPrograms. Filters expands the resulting list into one filter per layer per
 * program. Filters does no filtering of its own, so it expects Programs' output as its input.
 */
using CalneTo.Core.Guard;

namespace CalneTo.Protection.Browsers;

/// <summary>
/// One sub-layer to cut in, and the programs to cut: by application, on every layer in <see cref="Layers"/>.
/// </summary>
/// <remarks>
/// <para>The applications go in by <i>path</i>, through <see cref="Programs"/>.</para>
/// </remarks>
public sealed record AppCutSet(
    Guid SubLayer,
    ushort SubLayerWeight,
    string SubLayerName,
    string SubLayerDescription,
    string FilterName,
    byte Weight,
    int MostPrograms)
{
    /// <summary>The four layers this implementation covers.</summary>
    /// <remarks>
    /// Outbound v4 and v6, then inbound v4 and v6.
    /// </remarks>
    public static readonly IReadOnlyList<AppCutLayer> Layers =
    [
        AppCutLayer.ConnectV4,
        AppCutLayer.ConnectV6,
        AppCutLayer.AcceptV4,
        AppCutLayer.AcceptV6,
    ];

    /// <summary>The paths this set will cut on, out of the given ones, dropping whatever is never to be cut.</summary>
    /// <remarks>
    /// <para>Paths are normalized and kept once each, ignoring case, up to <see cref="MostPrograms"/>.</para>
    /// </remarks>
    public IReadOnlyList<string> Programs(
        IEnumerable<string> paths,
        string installFolder,
        string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Keyed on the normalized form, so paths that differ only in case once normalized are
        // taken once, under the first one seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var taken = new List<string>();

        foreach(var path in paths)
        {
            // Checked before each path, so the list never grows past MostPrograms; with
            // MostPrograms set to 0 the loop stops at once and the result is empty.
            if(taken.Count == MostPrograms)
                break;

            // The check is given the raw path; normalizing happens afterwards, and only for the
            // paths that pass it.
            if(BrowserIdentity.IsNever(new(path, null, null, null, false, default, 0, false), installFolder, windowsFolder))
                continue;

            var normal = BrowserIdentity.NormalPath(path);

            if(seen.Add(normal))
                taken.Add(normal);
        }

        // The order kept here is the order Filters expands: two programs a and b give eight
        // filters, a on all four layers and then b on the same four.
        return taken;
    }

    /// <summary>One filter per layer in <see cref="Layers"/> per program, in order, at <see cref="Weight"/>.</summary>
    /// <remarks>
    /// <para>Every filter has <see cref="AppCutFilter.ExceptLoopback"/> set.</para>
    /// </remarks>
    public IReadOnlyList<AppCutFilter> Filters(IEnumerable<string> programs)
        => [.. programs.SelectMany(path => Layers.Select(layer => new AppCutFilter(path, layer, true, this.Weight)))];
}
