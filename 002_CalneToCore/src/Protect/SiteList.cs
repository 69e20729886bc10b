/*
 * Turns typed or pasted text into sites and keywords for a policy's two block lists, and answers
 * what the block tabs show. Of splits input on commas, semicolons and line breaks. One part goes
 * through One, which uses Add to clean it and check duplicates and caps; several parts go through
 * Many, which sorts them into sites and words and cuts each to the room Room reports. Nothing here
 * edits the policy directly: Adding, Removing and Keeping return actions to run on a
 * PolicyDocument later, while Rows, Quota, Suggestions and the Picked checks read the same lists,
 * always comparing entries through Key.
 */
using System.Globalization;
using System.Text;
using CalneTo.Core.Policy;
using CalneTo.Core.Rules;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// Which list a block tab writes to. The sites tab did this alone until the
/// keywords tab; every writer takes one of these instead of assuming <see cref="Sites"/>.
/// </summary>
public enum BlockList { Sites, Words }

/// <summary>
/// Adding and removing sites, as the site tab does them. The pipeline only reads
/// the lists, so the paragraphs live here (one warrior cap, one trimmer), with the
/// view thin on top.
/// </summary>
public static class SiteList
{
    /// <summary>Suggestions stop being offered once this many sites are listed.</summary>
    public const int SuggestUnder = 5;

    /// <summary>The form the pipeline's block list compares; one trimmer, everywhere.</summary>
    public static string Key(string item) => item.Trim().ToLowerInvariant();

    /// <summary>The settings lock field that names a listed site.</summary>
    public static PolicyField Field(string item) => PolicyField.Site(Key(item));

    /// <summary>The lock field a listed item names: a keyword or a site.</summary>
    public static PolicyField Field(BlockList kind, string item) => kind == BlockList.Words ? PolicyField.Keyword(Key(item)) : PolicyField.Site(Key(item));

    /// <summary>Which list a tab's adds and removals write to.</summary>
    public static List<string> Items(BlockList kind, PolicyDocument policy) => kind == BlockList.Words ? policy.Lists.Keywords : policy.Lists.Sites;

    /// <summary>
    /// Maps a tab's list to the kind WarriorCaps is asked about, so cap checks for sites and
    /// keywords never cross.
    /// </summary>
    private static WarriorCaps.ListKind Cap(BlockList kind) => kind == BlockList.Words ? WarriorCaps.ListKind.Keywords : WarriorCaps.ListKind.Sites;

    /// <summary>
    /// A typed site as the browser finds it, or null when it is not one site: a
    /// scheme and a path are dropped, "www." is dropped, "music.youtube.com" stays,
    /// and a host with no dot in it is a word, not a site. The host is written as the
    /// lists keep it: xn--bcher-kva.de for Bücher.de, which the protocol resolves anyway.
    /// </summary>
    public static string? Site(string typed)
    {
        var host = typed.Trim().ToLowerInvariant();
        foreach (var scheme in new[] { "http://", "https://", "www." })
            if (host.StartsWith(scheme, StringComparison.Ordinal)) host = host[scheme.Length..];
        // Everything from the first slash, query or fragment mark is cut, so "example.com/a?b"
        // keeps "example.com"; a port such as ":8080" is not cut here and fails the character
        // check below.
        var cut = host.IndexOfAny(['/', '?', '#']);
        if (cut >= 0) host = host[..cut];

        // A site needs an inner dot, no empty label and only letters, digits, dots and hyphens, so
        // "localhost", ".com" and "a..b" all give null; non-ASCII letters pass here and are
        // converted next.
        var plain = host.Contains('.') && !host.StartsWith('.') && !host.EndsWith('.')
                    && !host.Contains("..", StringComparison.Ordinal)
                    && host.EnumerateRunes().All(r => Rune.IsLetter(r) || Rune.IsNumber(r) || r.Value is '.' or '-');
        if (!plain) return null;

        // Only a host with non-ASCII letters goes through the IdnMapping; a host it rejects throws
        // ArgumentException, which is read as not a site.
        if (!Ascii.IsValid(host))
        {
            try { host = Idn.GetAscii(host); }
            catch (ArgumentException) { return null; }
        }
        // The host is kept only when HostName.Normalised leaves it unchanged, so a host that form
        // would rewrite is refused rather than altered.
        return HostName.Normalised(host) == host ? host : null;
    }

    /// <summary>
    /// What Enter on the sites tab does with what was typed: one site, or a
    /// comma-separated list split into what goes in and what was held back.
    /// Null for blank, so the tab cannot mask "type something first" as a refusal.
    /// </summary>
    public static SiteEntry? Of(string typed, PolicyDocument policy, bool? warrior) => Of(typed, policy, warrior, BlockList.Sites, false);

    /// <summary>
    /// What Enter does in a block tab: one site or word, or a comma-separated
    /// list, with room for a word and a site each and a note where words go too.
    /// </summary>
    public static SiteEntry? Of(string typed, PolicyDocument policy, bool? warrior, BlockList tab, bool words)
    {
        // The policy must be given, but null typed text is read as blank and returns null like
        // empty input.
        ArgumentNullException.ThrowIfNull(policy);
        var text = (typed ?? "").Trim();
        if (text.Length == 0) return null;

        // Empty pieces are dropped, so "a.com,,b.com" gives two parts; a single part is handled by
        // One with that part, and no part at all by One with the whole trimmed text.
        var parts = text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length <= 1 ? One(parts.Length == 1 ? parts[0] : text, tab, policy, warrior, words) : Many(parts, policy, warrior, words);
    }

    /// <summary>
    /// Cleans one entry for the given list and returns an accepted item, a refusal, or the Already
    /// refusal with the matching listed entry. Duplicates are found through Key, so an entry
    /// differing only in case or outer spaces is Already. The check with false is tried first on
    /// the current count; only when it fails does warrior matter: null gives Checking until the
    /// status is known, otherwise RefusalFor picks NeedsWarrior or Full, and any other answer lets
    /// the item in.
    /// </summary>
    private static (string? Accepted, SiteRefusal? Refused, string? Already) Add(string typed, BlockList kind, PolicyDocument policy, bool? warrior)
    {
        var item = kind == BlockList.Sites ? Site(typed) : WordList.Word(typed);
        if (item is null) return (null, kind == BlockList.Sites ? SiteRefusal.NotASite : SiteRefusal.WordLength, null);

        var existing = Items(kind, policy);
        var already = existing.FirstOrDefault(s => Key(s) == Key(item));
        if (already is not null) return (null, SiteRefusal.Already, already);

        if (WarriorCaps.CanAdd(Cap(kind), existing.Count, false)) return (item, null, null);
        if (warrior is not { } held) return (null, SiteRefusal.Checking, null);
        return WarriorCaps.RefusalFor(Cap(kind), existing.Count, held) switch
        {
            WarriorCaps.Refusal.NeedsWarrior => (null, SiteRefusal.NeedsWarrior, null),
            WarriorCaps.Refusal.Full => (null, SiteRefusal.Full, null),
            _ => (item, null, null)
        };
    }

    private static SiteEntry? One(string typed, BlockList tab, PolicyDocument policy, bool? warrior, bool words)
    {
        // A single word typed on the keywords tab while words are not carried is refused with
        // NotCarried before any cleaning.
        if (tab == BlockList.Words && !words)
            return new([], false, 0, 0, 0, null, SiteRefusal.NotCarried, null);
        var (accepted, refused, already) = Add(typed, tab, policy, warrior);
        // The accepted item lands in Sites or Words by tab; the refusal and the already-listed
        // item are carried either way.
        var entry = tab == BlockList.Sites
            ? new SiteEntry(accepted is null ? [] : [accepted], false, 0, 0, 0, null, refused, already)
            : new SiteEntry([], false, 0, 0, 0, null, refused, already) { Words = accepted is null ? [] : [accepted] };

        // A site on a keywords tab says where it goes, the other way around too.
        if (tab == BlockList.Words && Site(typed) is not null)
        {
            // The hint reruns the full site check, so OtherSite is set only when the site could
            // actually be added; its refusal is dropped.
            var (site, _, _) = Add(typed, BlockList.Sites, policy, warrior);
            if (site is not null) entry = entry with { OtherSite = site };
        }
        if (tab == BlockList.Sites && words && Site(typed) is null)
        {
            // Only text that is not a site is offered as a word, and only when words are carried
            // and the word could be added.
            var (word, _, _) = Add(typed, BlockList.Words, policy, warrior);
            if (word is not null) entry = entry with { OtherWord = word };
        }
        return entry;
    }

    /// <summary>
    /// Each part is tried as a site first, then as a word when words are carried, else counted
    /// refused; a part already listed or repeated in this paste raises added. With words off,
    /// "a.com, a.com, ?" and a.com unlisted accepts one site, counts one added and one refused.
    /// </summary>
    private static SiteEntry Many(IEnumerable<string> parts, PolicyDocument policy, bool? warrior, bool words)
    {
        // Existing entries are keyed once up front; repeats within the paste are caught against
        // acceptedSites, which holds cleaned lowercase hosts.
        var sites = policy.Lists.Sites.Select(Key).ToHashSet(StringComparer.Ordinal);
        var taken = policy.Lists.Keywords.Select(Key).ToHashSet(StringComparer.Ordinal);
        var acceptedSites = new List<string>();
        var acceptedWords = new List<string>();
        var added = 0;
        var refused = 0;
        foreach (var item in parts)
        {
            var site = Site(item);
            if (site is not null)
            {
                if (sites.Contains(site) || acceptedSites.Contains(site)) added++;
                else acceptedSites.Add(site);
                continue;
            }
            if (words && WordList.Word(item) is { } word)
            {
                if (taken.Contains(Key(word)) || acceptedWords.Any(w => Key(w) == Key(word))) added++;
                else acceptedWords.Add(word);
                continue;
            }
            refused++;
        }

        var (siteRoom, siteDry) = Room(BlockList.Sites, policy, warrior);
        var (wordRoom, wordDry) = Room(BlockList.Words, policy, warrior);
        // Each list is cut to its own room in input order, so the earliest new items win;
        // overflowed totals what both cuts dropped, and the reason reported is the sites' one when
        // sites overflowed, else the words'.
        var keptSites = acceptedSites.Take(siteRoom).ToList();
        var keptWords = acceptedWords.Take(wordRoom).ToList();
        var overflowed = acceptedSites.Count - keptSites.Count + acceptedWords.Count - keptWords.Count;
        return new SiteEntry(keptSites, true, added, refused, overflowed,
                             acceptedSites.Count > keptSites.Count ? siteDry
                                 : acceptedWords.Count > keptWords.Count ? wordDry : null, null, null)
        { Words = keptWords };
    }

    /// <summary>How many items a list has room for and why no more fit.</summary>
    private static (int Room, SiteRefusal Dry) Room(BlockList kind, PolicyDocument policy, bool? warrior)
    {
        var existing = Items(kind, policy).Count;
        // With warrior null or false, room fills the count up to 2 and is never negative: a list
        // of 1 has room 1, a list of 3 has 0. With true, a null cap means no limit, so room is
        // int.MaxValue minus the count.
        var whole = Math.Max(0, 2 - existing);
        if (warrior is not { } held) return (whole, SiteRefusal.Checking);
        if (!held) return (whole, SiteRefusal.NeedsWarrior);
        return (Math.Max(0, (WarriorCaps.Cap(Cap(kind), true) ?? int.MaxValue) - existing), SiteRefusal.Full);
    }

    /// <summary>The whole paragraph: add these sites that are not listed yet.</summary>
    public static Action<PolicyDocument> Adding(IReadOnlyList<string> sites) => Adding(sites, []);

    /// <summary>The paragraph for sites, words or both, whichever the paste carried.</summary>
    public static Action<PolicyDocument> Adding(IReadOnlyList<string> sites, IReadOnlyList<string> words) => policy =>
    {
        // Each item is added only if no entry with the same Key exists when the action runs, so
        // running it twice, or on a policy changed since the entry was read, adds nothing twice.
        foreach (var site in sites)
            if (!policy.Lists.Sites.Any(s => Key(s) == Key(site))) policy.Lists.Sites.Add(site);
        foreach (var word in words)
            if (!policy.Lists.Keywords.Any(w => Key(w) == Key(word))) policy.Lists.Keywords.Add(word);
    };

    /// <summary>Take listed sites away.</summary>
    public static Action<PolicyDocument> Removing(IReadOnlyList<string> items) => Removing(items, BlockList.Sites);

    /// <summary>Take listed items away from the kind of list the tab shows.</summary>
    public static Action<PolicyDocument> Removing(IReadOnlyList<string> items, BlockList kind)
    {
        // Keys are fixed when the action is built, and every entry matching one by Key is removed
        // when it runs, so case or spacing variants all go.
        var keys = items.Select(Key).ToHashSet(StringComparer.Ordinal);
        return policy => Items(kind, policy).RemoveAll(s => keys.Contains(Key(s)));
    }

    /// <summary>
    /// Drops the named cooldowns; every other cooldown stays.
    /// </summary>
    public static Action<PolicyDocument> Keeping(IReadOnlyList<string> waitKeys) => policy =>
    {
        foreach (var key in waitKeys) policy.Locks.Cooldowns.Remove(key);
    };

    /// <summary>Every way this site's removal could go, with the lock reason it needs if there is one.</summary>
    public static TurnOff Removal(string item, PolicyDocument policy, DateTimeOffset now) => TurnOff.Of(Field(item), policy, now);

    /// <summary>
    /// Keys the lock field as a keyword on the words tab, so TurnOff looks up that list's lock
    /// rather than a site's.
    /// </summary>
    public static TurnOff Removal(BlockList kind, string item, PolicyDocument policy, DateTimeOffset now)
        => TurnOff.Of(Field(kind, item), policy, now);

    /// <summary>The count and the free tier's cap the tab holds in view, or null off the free tier or without a cap.</summary>
    public static (int Now, int Warrior)? Quota(PolicyDocument policy, bool? warrior) => Quota(BlockList.Sites, policy, warrior);

    /// <summary>
    /// Only an exactly false warrior yields a quota; null and true both give null, as does a list
    /// with no cap for false.
    /// </summary>
    public static (int Now, int Warrior)? Quota(BlockList kind, PolicyDocument policy, bool? warrior)
        => warrior == false && WarriorCaps.Cap(Cap(kind), false) is { } cap ? (Items(kind, policy).Count, cap) : null;

    /// <summary>The rows the tab shows: newest first, narrowed by the typed text.</summary>
    public static IReadOnlyList<SiteRow> Rows(PolicyDocument policy, string? typed, SiteEntry? entry, DateTimeOffset now,
                                              IReadOnlySet<string>? fresh = null) => Rows(BlockList.Sites, policy, typed, entry, now, fresh);

    public static IReadOnlyList<SiteRow> Rows(BlockList kind, PolicyDocument policy, string? typed, SiteEntry? entry, DateTimeOffset now,
                                              IReadOnlySet<string>? fresh = null)
    {
        // Lists are stored oldest first, so reversing gives newest first; the copy means filtering
        // never touches the policy.
        var items = Items(kind, policy).AsEnumerable().Reverse().ToList();
        var filter = (typed ?? "").Trim();
        // A multi-entry result in view skips filtering, so the whole list stays visible.
        if (filter.Length > 0 && entry?.Many != true)
        {
            var needle = kind == BlockList.Sites ? Site(filter) ?? filter.ToLowerInvariant() : filter.ToLowerInvariant();
            items = items.Where(i => i.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // The row an "already listed" refusal named is marked.
        var lit = entry?.Refusal == SiteRefusal.Already && entry.AlreadyItem is { } d ? Key(d) : null;
        // Each row carries its removal outcome, whether its key is in fresh, and whether it is the
        // entry an Already refusal pointed at, compared through Key.
        return [.. items.Select(i => new SiteRow(i, Removal(kind, i, policy, now), fresh?.Contains(Key(i)) == true, Key(i) == lit) { Kind = kind })];
    }

    /// <summary>Sites offered on a short sites tab: the ready-made ones not yet listed, none when the first cannot go in.</summary>
    public static IReadOnlyList<string> Suggestions(BlockList tab, string? typed, PolicyDocument policy, bool? warrior)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Suggestions need an empty filter and fewer than SuggestUnder sites: four listed sites
        // still get them, five do not.
        if (tab != BlockList.Sites || (typed ?? "").Trim().Length > 0 || policy.Lists.Sites.Count >= SuggestUnder)
            return [];
        var held = policy.Lists.Sites.Select(Key).ToHashSet(StringComparer.Ordinal);
        var offered = Suggested.Where(s => !held.Contains(s)).ToList();
        // Only the first remaining suggestion is tried through Add; if it would be refused, for a
        // cap or an unknown status, the whole list is withheld.
        return offered.Count > 0 && Add(offered[0], BlockList.Sites, policy, warrior).Accepted is not null ? offered : [];
    }

    /// <summary>
    /// What a paste takes in one chunk: the same reading <see cref="Of(string, PolicyDocument, bool?)"/> gives
    /// comma-typed text, so a pasted list of sites names more than one.
    /// </summary>
    public static SiteEntry Pasted(string text, PolicyDocument policy, bool? warrior, bool words)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Always takes the multi-entry path, even for one piece, so a pasted lone site comes back
        // with Many set.
        return Many((text ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    policy, warrior, words);
    }

    /// <summary>Whether the tab searches its rows: the sites tab does, the words tab when its words are shown.</summary>
    public static bool Searches(BlockList kind, bool showWords) => kind == BlockList.Sites || showWords;

    /// <summary>Whether every picked row starts a wait before it goes.</summary>
    public static bool PickedStartWaits(IEnumerable<SiteRow> picked)
    {
        var list = picked.ToList();
        // An empty pick returns false, so nothing picked never counts as all waiting.
        return list.Count > 0 && list.All(r => r.Removal.Kind == TurnOffKind.StartsWait);
    }

    /// <summary>Whether any picked row starts a wait before it goes.</summary>
    public static bool PickedSomeWait(IEnumerable<SiteRow> picked) => picked.Any(r => r.Removal.Kind == TurnOffKind.StartsWait);

    /// <summary>The sites offered while the list is short, in the order they are offered.</summary>
    public static IReadOnlyList<string> Suggested { get; } =
        ["reddit.com", "x.com", "instagram.com", "tiktok.com", "tumblr.com", "pinterest.com", "imgur.com", "discord.com"];

    /// <summary>
    /// Shared by every site check; unassigned code points are refused and STD3 rules hold labels to
    /// letters, digits and hyphens.
    /// </summary>
    private static readonly IdnMapping Idn = new() { AllowUnassigned = false, UseStd3AsciiRules = true };
}
