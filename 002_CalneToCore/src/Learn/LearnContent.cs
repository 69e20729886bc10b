/*
 * Turns the Learn document's root object into a LearnContent and derives the tab's views from it.
 * From reads three optional arrays and keeps only entries that have a key, slug or body text. It
 * drops null entries, but a wrong-typed value anywhere throws LearnWireException and ends the
 * whole decode. Tracks joins articles to categories by key, Article finds one by slug, and
 * RenderablePlaylists filters and orders playlists. All three only read the lists the record was
 * built with.
 */
namespace CalneTo.Core.Learn;

using System.Text.Json.Nodes;

// The Learn tab's content: categories, articles and playlists decoded from one JSON
// document, and the pure anatomy that turns it into the tab's tracks.

/// <summary>
/// The decoded Learn document. Untrusted input: an entry without its key or body is
/// skipped, and a document with neither articles nor playlists decodes to null.
/// </summary>
public sealed record LearnContent(
    int ContentVersion,
    string Fingerprint,
    string Tier,
    ValueList<LearnCategory> Categories,
    ValueList<LearnArticle> Articles,
    ValueList<LearnPlaylist> Playlists)
{
    public const string TierFree = "free";
    public const string TierPremium = "premium";

    /// <summary>
    /// Categories don't count here, so a document holding only categories is empty, which matches
    /// the null From returns for it.
    /// </summary>
    public bool IsEmpty => Articles.Count == 0 && Playlists.Count == 0;

    // Categories in ascending sort order, each with its articles by sort order then slug;
    // a category with no articles makes no track.
    public IReadOnlyList<LearnTrack> Tracks()
    {
        // Articles whose category matches no category key are grouped here but never reach a
        // track.
        var byCategory = Articles.GroupBy(a => a.Category).ToDictionary(g => g.Key, g => g.ToList());
        return
        [
            .. Categories
                .OrderBy(c => c.SortOrder)
                .Select(category => byCategory.TryGetValue(category.Key, out var articles) && articles.Count > 0
                    ? new LearnTrack(category, ValueList.ToValueList(
                        articles.OrderBy(a => a.SortOrder).ThenBy(a => a.Slug, StringComparer.Ordinal)))
                    : null)
                .OfType<LearnTrack>(),
        ];
    }

    /// <summary>
    /// Uses ordinal string equality; with duplicate slugs the first in document order wins, and an
    /// unknown slug gives null.
    /// </summary>
    public LearnArticle? Article(string slug) => Articles.FirstOrDefault(a => a.Slug == slug);

    /// <summary>
    /// Playlists with equal sort order keep their document order.
    /// </summary>
    public IReadOnlyList<LearnPlaylist> RenderablePlaylists() =>
    [
        .. Playlists.Where(p => p.IsRenderable).OrderBy(p => p.SortOrder),
    ];

    internal static LearnContent? From(JsonObject data)
    {
        // A missing categories array reads as empty. A JSON null element becomes null and OfType
        // drops it, but a non-object element throws and ends the whole decode.
        var categories = ValueList.ToValueList(
            (LearnJson.Array(data, "categories") ?? new JsonArray())
                .Select(n => LearnJson.OptionalObject(n))
                .Select(raw =>
                {
                    if (raw == null) return null;
                    var key = LearnJson.String(raw, "key").Trimmed() ?? "";
                    var category = new LearnCategory(
                        key,
                        LearnJson.String(raw, "title").Trimmed() ?? "",
                        LearnJson.String(raw, "subtitle").Trimmed() ?? "",
                        LearnJson.Int(raw, "sort_order") ?? 0);
                    // The record is built before the check, but only entries whose trimmed key is
                    // non-empty survive, so a whitespace-only key is dropped.
                    return key.Length != 0 ? category : null;
                })
                .OfType<LearnCategory>());

        var articles = ValueList.ToValueList(
            (LearnJson.Array(data, "articles") ?? new JsonArray())
                .Select(n => LearnJson.OptionalObject(n))
                .Select(raw =>
                {
                    if (raw == null) return null;
                    var slug = LearnJson.String(raw, "slug").Trimmed() ?? "";
                    var body = LearnJson.String(raw, "body") ?? "";
                    var bodyPreview = LearnJson.String(raw, "body_preview") ?? "";
                    var category = LearnJson.String(raw, "category").Trimmed() ?? "";
                    var title = LearnJson.String(raw, "title").Trimmed() ?? "";
                    var subtitle = LearnJson.String(raw, "subtitle").Trimmed() ?? "";
                    var emoji = LearnJson.String(raw, "emoji").Trimmed() ?? "";
                    var cta = LearnJson.String(raw, "cta").Trimmed() ?? "";
                    // Negative minutes clamp to 0, so -5 reads as 0; values beyond int range have
                    // already saturated in Int.
                    var minutes = Math.Max(LearnJson.Int(raw, "minutes") ?? 0, 0);
                    var sortOrder = LearnJson.Int(raw, "sort_order") ?? 0;
                    var premium = LearnJson.Bool(raw, "premium") ?? false;
                    // Because && binds tighter than ||, an article needs a non-empty slug and at
                    // least one of body or preview with visible text. Unlike the other strings,
                    // body and preview are not trimmed.
                    if (slug.Length == 0 || body.IsBlank() && bodyPreview.IsBlank()) return null;
                    return new LearnArticle(
                        slug, category, title, subtitle, emoji, minutes, premium, sortOrder, cta, body, bodyPreview);
                })
                .OfType<LearnArticle>());

        // LearnPlaylist.Read receives null for a JSON null element, and only its non-null results
        // are kept.
        var playlists = ValueList.ToValueList(
            (LearnJson.Array(data, "playlists") ?? new JsonArray())
                .Select(n => LearnPlaylist.Read(LearnJson.OptionalObject(n)))
                .OfType<LearnPlaylist>());

        // With no surviving article or playlist the document decodes to null, whatever categories
        // it holds.
        if (articles.Count == 0 && playlists.Count == 0) return null;

        return new LearnContent(
            LearnJson.Int(data, "content_version") ?? 0,
            LearnJson.String(data, "fingerprint").Trimmed() ?? "",
            LearnJson.String(data, "tier") == TierPremium ? TierPremium : TierFree,
            categories,
            articles,
            playlists);
    }
}

/// <summary>One step of a playlist: its title and the text that goes with it.</summary>
public sealed record LearnStep(string Title, string Body);
