/*
 * Turns the learning feature's server JSON into immutable models, and carries the UTC time and
 * cache rules that the lesson store relies on. Catalog and Lesson accept bytes, a string or a
 * parsed node, and all of them end in ReadCatalog or ReadLesson through LearnJson.Try. A bad
 * course, lesson, question, try-this card or playlist entry is dropped on its own, while a missing
 * slug or body voids the whole lesson. LearnTime turns fixed-layout ISO timestamps into epoch
 * milliseconds and back. LearnV2Rules and LearnLessonLru decide when to send ETags, when to
 * refetch or serve cached lessons offline, and which cached lesson files to evict.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Learn;

/// <summary>
/// V2 wire JSON → models, and progress helpers:
///   - catalog/lesson missing required field → not found;
///   - malformed question/try_this → dropped while the lesson survives;
///   - bad CTA key → dropped; timestamps are ISO strings.
/// </summary>
public static class LearnV2Parse
{
    public static LearnCatalog? Catalog(ReadOnlySpan<byte> data) => Catalog(LearnJson.Parse(data));
    /// <summary>
    /// The string overload encodes to UTF-8 and takes the byte path, so every input form is parsed
    /// the same way.
    /// </summary>
    public static LearnCatalog? Catalog(string json) => Catalog(System.Text.Encoding.UTF8.GetBytes(json));

    public static LearnCatalog? Catalog(JsonNode? json) =>
        json == null ? null : LearnJson.Try(() => ReadCatalog(LearnJson.Object(json)));

    public static LearnLesson? Lesson(ReadOnlySpan<byte> data) => Lesson(LearnJson.Parse(data));
    public static LearnLesson? Lesson(string json) => Lesson(System.Text.Encoding.UTF8.GetBytes(json));

    public static LearnLesson? Lesson(JsonNode? json) =>
        json == null ? null : LearnJson.Try(() => ReadLesson(LearnJson.Object(json)));

    private static LearnCatalog ReadCatalog(JsonObject data)
    {
        JsonArray rawCourses = LearnJson.Array(data, "courses") ?? [];
        // A course with an empty key is built and then mapped to null, and OfType drops it. The
        // survivors are sorted by sort_order, with ties broken by ordinal key, so the order does
        // not depend on the server's array order.
        var courses = rawCourses.Select(LearnJson.OptionalObject).OfType<JsonObject>().Select(raw =>
        {
            var key = LearnText.Trimmed(LearnJson.String(raw, "key")) ?? "";
            var course = new LearnCourse(
                key,
                LearnText.Trimmed(LearnJson.String(raw, "title")) ?? "",
                LearnText.Trimmed(LearnJson.String(raw, "subtitle")) ?? "",
                LearnText.Trimmed(LearnJson.String(raw, "icon_key")) ?? "",
                LearnText.Trimmed(LearnJson.String(raw, "tone")) ?? "",
                LearnJson.Int(raw, "sort_order") ?? 0,
                LearnText.OrIfEmpty(LearnText.Trimmed(LearnJson.String(raw, "lang")), "en"));
            return key.Length == 0 ? null : course;
        }).ToList().OfType<LearnCourse>().OrderBy(c => c.SortOrder).ThenBy(c => c.Key, StringComparer.Ordinal).ToList();

        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each course key maps to its position in the sorted list, and that position later orders
        // the lessons. TryAdd keeps the first index when two courses share a key.
        for (var i = 0; i < courses.Count; i++) order.TryAdd(courses[i].Key, i);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var lessons = new List<LearnLessonMeta>();
        JsonArray rawLessons = LearnJson.Array(data, "lessons") ?? [];
        foreach (var raw in rawLessons.Select(LearnJson.OptionalObject).OfType<JsonObject>().ToList())
        {
            var slug = LearnText.Trimmed(LearnJson.String(raw, "slug")) ?? "";
            var course = LearnText.Trimmed(LearnJson.String(raw, "course")) ?? "";
            var day = LearnJson.Int(raw, "day_from");
            var dayTo = LearnJson.Int(raw, "day_to");
            // The day range is kept only when both ends are present, day_from is not negative and
            // day_from <= day_to. For example, day_from 3 with day_to 1 stores null for both.
            var dayRangeOk = day is { } from && dayTo is { } to && from >= 0 && from <= to;
            var meta = new LearnLessonMeta(
                slug, course,
                LearnText.Trimmed(LearnJson.String(raw, "title")) ?? "",
                LearnText.Trimmed(LearnJson.String(raw, "subtitle")) ?? "",
                Math.Max(LearnJson.Int(raw, "minutes") ?? 0, 0),
                LearnJson.Bool(raw, "premium") ?? false,
                LearnJson.Int(raw, "sort_order") ?? 0,
                LearnText.Trimmed(LearnJson.String(raw, "summary")) ?? "",
                dayRangeOk ? day : null,
                dayRangeOk ? dayTo : null,
                LearnJson.Bool(raw, "has_quiz") ?? false,
                Math.Max(LearnJson.Int(raw, "step_count") ?? 0, 0),
                LearnText.Trimmed(LearnJson.String(raw, "rev")) ?? "",
                LearnText.OrIfEmpty(LearnText.Trimmed(LearnJson.String(raw, "lang")), "en"),
                LearnText.Trimmed(LearnJson.String(raw, "cta")) ?? "");
            // A lesson is kept only if its slug is non-empty, its course key names a parsed
            // course, and its slug has not been seen before. If a slug repeats, the first
            // occurrence wins.
            if (slug.Length != 0 && order.ContainsKey(course) && seen.Add(slug)) lessons.Add(meta);
        }
        // Lessons are grouped in the sorted course order, then ordered by their own sort_order,
        // then by ordinal slug.
        lessons = lessons.OrderBy(l => order.GetValueOrDefault(l.Course, int.MaxValue))
            .ThenBy(l => l.SortOrder)
            .ThenBy(l => l.Slug, StringComparer.Ordinal)
            .ToList();
        return new LearnCatalog(
            LearnText.OrIfEmpty(LearnText.Trimmed(LearnJson.String(data, "lang")), "en"),
            LearnText.Trimmed(LearnJson.String(data, "fingerprint")) ?? "",
            LearnJson.Bool(data, "entitled") ?? false,
            courses.ToValueList(),
            lessons.ToValueList(),
            Playlists(LearnJson.Array(data, "playlists")));
    }

    private static LearnLesson? ReadLesson(JsonObject data)
    {
        var slug = LearnText.Trimmed(LearnJson.String(data, "slug")) ?? "";
        var premium = LearnJson.Bool(data, "premium") ?? false;
        var locked = LearnJson.Bool(data, "locked");
        // A blank body or preview counts as absent, so an empty body string makes the lesson look
        // masked rather than empty.
        var body = LearnJson.String(data, "body") is { } b && !LearnText.IsBlank(b) ? b : null;
        var preview = LearnJson.String(data, "preview") is { } p && !LearnText.IsBlank(p) ? p : null;
        JsonArray rawTakeaways = LearnJson.Array(data, "takeaways") ?? [];
        var takeaways = rawTakeaways.Select(LearnJson.StringValue).Select(t => LearnText.Trimmed(t))
            .Where(t => !string.IsNullOrEmpty(t)).Select(t => t!).ToValueList();
        JsonArray rawQuiz = LearnJson.Array(data, "quiz") ?? [];
        // Each quiz entry goes through Question, and a malformed one is removed without rejecting
        // the lesson.
        var quiz = rawQuiz.Select(LearnJson.OptionalObject).OfType<JsonObject>().Select(Question).OfType<LearnQuestion>().ToValueList();
        var tryThis = TryThis(LearnJson.OptionalObject(data, "try_this"));
        var rev = LearnText.Trimmed(LearnJson.String(data, "rev")) ?? "";
        var lang = LearnText.OrIfEmpty(LearnText.Trimmed(LearnJson.String(data, "lang")), "en");
        var title = LearnText.Trimmed(LearnJson.String(data, "title")) ?? "";
        var subtitle = LearnText.Trimmed(LearnJson.String(data, "subtitle")) ?? "";
        var course = LearnText.Trimmed(LearnJson.String(data, "course")) ?? "";
        var summary = LearnText.Trimmed(LearnJson.String(data, "summary")) ?? "";
        var cta = LearnText.Trimmed(LearnJson.String(data, "cta")) ?? "";
        var minutes = Math.Max(LearnJson.Int(data, "minutes") ?? 0, 0);
        var stepCount = LearnJson.Int(data, "step_count");

        // Every field is read before the early returns below, so a null result means the slug was
        // missing or a non-premium lesson had no body.
        if (slug.Length == 0) return null;
        // A lesson that passes the next check with preview_only true is a premium lesson without a
        // body. Only then is the preview stored, and the body stays null.
        var preview_only = (locked == true && body == null) || (premium && body == null);
        if (!premium && body == null) return null;
        // The steps are split from the body, or from the preview when the body is absent. A
        // positive step_count from the server overrides that split's count.
        var split = LearnSteps.Split(body ?? preview ?? "");
        return new LearnLesson(
            slug, rev, lang, premium, preview_only,
            title, subtitle, minutes, course, summary,
            body, preview_only ? preview : null,
            takeaways, quiz, tryThis, cta,
            stepCount is { } sc && sc > 0 ? sc : split.Count);
    }

    /// <summary>One quiz object → <see cref="LearnQuestion"/>; null when malformed.</summary>
    public static LearnQuestion? Question(JsonObject? raw)
    {
        if (raw == null) return null;
        var question = LearnText.Trimmed(LearnJson.String(raw, "question")) ?? "";
        JsonArray rawChoices = LearnJson.Array(raw, "choices") ?? [];
        var choices = rawChoices.Select(c => LearnText.Trimmed(LearnJson.StringValue(c)) ?? "").ToValueList();
        var answer = LearnJson.Int(raw, "answer");
        var why = LearnText.Trimmed(LearnJson.String(raw, "why")) ?? "";
        // A question needs non-empty text, at least two choices with none empty after
        // LearnText.Trimmed, and an answer index inside the choices. For example, answer 3 with
        // three choices gives null.
        return question.Length != 0 && choices.Count >= 2 && !choices.Any(c => c.Length == 0)
            && answer is { } a && a >= 0 && a < choices.Count
            ? new LearnQuestion(question, choices, a, why) : null;
    }
    /// <summary>
    /// This parses a standalone JSON string and passes it to the object overload inside
    /// LearnJson.Try.
    /// </summary>
    public static LearnQuestion? Question(string json) => LearnJson.Try(() => Question(LearnJson.Object(LearnJson.Parse(System.Text.Encoding.UTF8.GetBytes(json)))!)!);

    public static LearnTryThis? TryThis(JsonObject? raw)
    {
        if (raw == null) return null;
        var text = LearnText.Trimmed(LearnJson.String(raw, "text")) ?? "";
        var cta = LearnText.Trimmed(LearnJson.String(raw, "cta_key"));
        // The card needs text to survive, but an unknown cta_key only clears the CTA: cta_key
        // "foo" yields a card with a null CTA.
        return text.Length == 0 ? null : new LearnTryThis(text, cta != null && CtaKeys.Contains(cta) ? cta : null);
    }
    public static LearnTryThis? TryThis(string json) => LearnJson.Try(() => TryThis(LearnJson.Object(LearnJson.Parse(System.Text.Encoding.UTF8.GetBytes(json)))!)!);

    /// <summary>
    /// A null array yields an empty list. Entries that LearnPlaylist.Read rejects, or that are not
    /// renderable, are dropped, and the rest are ordered by SortOrder.
    /// </summary>
    internal static ValueList<LearnPlaylist> Playlists(JsonArray? raw) => (raw ?? (JsonArray)[])
        .Select(n => LearnPlaylist.Read(LearnJson.OptionalObject(n))).OfType<LearnPlaylist>().Where(p => p.IsRenderable)
        .OrderBy(p => p.SortOrder).ToValueList();

    /// <summary>Call-to-action keys a try-this card may carry.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> CtaKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
    {
        "blocking", "reels", "websites", "apps", "youtube",
        "aishield", "sleep", "panic", "antiuninstall", "community", "challenges", "streak", "premium"
    };


    /// <summary>
    /// Returns null for a null row or a blank slug. The step count is clamped to zero or more, and
    /// LastStep is clamped into [0, count], so last 7 with count 5 stores 5. Started falls back to
    /// now, updated falls back to started, and an unparsable CompletedAt stays null.
    /// </summary>
    public static LearnProgressRow? Progress(LearnProgressWire? raw, long now)
    {
        var slug = (raw != null ? LearnText.Trimmed(raw.Slug) : null) ?? "";
        if (raw == null || slug.Length == 0) return null;
        var count = Math.Max(raw.StepCount ?? 0, 0);
        var started = LearnTime.ParseMillis(raw.StartedAt) ?? now;
        return new LearnProgressRow(slug,
            Math.Min(Math.Max(raw.LastStep ?? 0, 0), count), count,
            started, LearnTime.ParseMillis(raw.CompletedAt),
            Math.Max(raw.QuizCorrect ?? 0, 0), Math.Max(raw.QuizTotal ?? 0, 0),
            LearnTime.ParseMillis(raw.UpdatedAt) ?? started, false);
    }
}

public static class LearnTime
{
    /// <summary>
    /// Accepts only YYYY-MM-DD, then T, t or a space, then HH:MM:SS, an optional fraction, and a Z
    /// or ±hh:mm zone that ends the text. It returns UTC epoch milliseconds, or null on any
    /// deviation.
    /// </summary>
    public static long? ParseMillis(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // Fields are read at fixed byte positions. Bytes 48 to 57 are the ASCII digits, so any
        // non-ASCII character fails the digit check.
        var chars = System.Text.Encoding.UTF8.GetBytes(text);
        static int? Number(byte[] chars, int from, int count)
        {
            // Returns null when the field runs past the end of the text, so short inputs fail
            // instead of throwing.
            if (from + count > chars.Length) return null;
            var n = 0;
            for (var i = from; i < from + count; i++)
            {
                if (chars[i] is < 48 or > 57) return null;
                n = n * 10 + (chars[i] - 48);
            }
            return n;
        }
        bool At(int i, char c) => i < chars.Length && chars[i] == c;
        if (Number(chars, 0, 4) is not { } year || !At(4, '-')
            || Number(chars, 5, 2) is not { } month || !At(7, '-')
            || Number(chars, 8, 2) is not { } day || !(At(10, 'T') || At(10, 't') || At(10, ' '))
            || Number(chars, 11, 2) is not { } hour || !At(13, ':')
            || Number(chars, 14, 2) is not { } minute || !At(16, ':')
            || Number(chars, 17, 2) is not { } seconds)
            return null;
        // Out-of-range calendar and clock fields are rejected.
        if (month is < 1 or > 12 || day is < 1 or > 31 || hour > 23 || minute > 59 || seconds > 60) return null;
        // Index 19 is the first byte after the seconds field.
        int i = 19, millis = 0;
        if (At(i, '.'))
        {
            i++;
            var from = i;
            while (i < chars.Length && chars[i] is >= 48 and <= 57) i++;
            // A dot must be followed by at least one digit. Only the first three digits count,
            // padded on the right, so ".5" gives 500 ms and ".123456" gives 123 ms.
            if (i == from) return null;
            millis = int.Parse(System.Text.Encoding.ASCII.GetString(chars, from, Math.Min(i, from + 3) - from).PadRight(3, '0'),
                CultureInfo.InvariantCulture);
        }
        int offset;
        if (At(i, 'Z') || At(i, 'z'))
        {
            if (i + 1 != chars.Length) return null;
            offset = 0;
        }
        else if (At(i, '+') || At(i, '-'))
        {
            if (i + 6 != chars.Length || Number(chars, i + 1, 2) is not { } hh || !At(i + 3, ':')
                || Number(chars, i + 4, 2) is not { } mm)
                return null;
            // The offset is in minutes and is subtracted to reach UTC. For example,
            // "1970-01-02T01:00:00.5+01:00" gives 86,400 s plus 3,600 s minus 3,600 s, which is
            // 86,400,500 ms.
            offset = (At(i, '-') ? -1 : 1) * (hh * 60 + mm);
        }
        else return null;
        // Seconds equal to 60 are simply added, so the value rolls into the next minute.
        return ((DaysFromCivil(year, month, day) * 86_400L
            + hour * 3600L + minute * 60L + seconds - offset * 60L) * 1000L) + millis;
    }

    /// <summary>
    /// Formats whole seconds in UTC with a Z suffix and drops the milliseconds.
    /// </summary>
    public static string Format(long millis)
    {
        var sec = millis / 1000;
        if (millis % 1000 < 0) sec--; // floor division
        // Floor division keeps negative times in the right day. For example, -1 ms gives sec -1,
        // days -1 and rem 86,399, which formats as 1969-12-31T23:59:59Z.
        var days = sec >= 0 ? sec / 86_400 : (sec - 86_399) / 86_400;
        var rem = sec - days * 86_400;
        var (y, m, d) = CivilFromDays(days);
        return string.Create(CultureInfo.InvariantCulture,
            $"{y:0000}-{m:00}-{d:00}T{rem / 3600:00}:{(rem % 3600) / 60:00}:{rem % 60:00}Z");
    }

    // Civil-date conversions, proleptic Gregorian UTC.
    public static long DaysFromCivil(long year, int month, int day)
    {
        // The year is counted from March, so the leap day falls at the end of the counted year.
        // January and February belong to the previous year.
        var y = month <= 2 ? year - 1 : year;
        // An era is a 400-year Gregorian cycle of 146,097 days. The (y - 399) adjustment floors
        // the division for negative years.
        var era = (y >= 0 ? y : y - 399) / 400;
        var yoe = y - era * 400;
        var doy = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
        var doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
        // The constant 719,468 is the number of days from 0000-03-01 to 1970-01-01. For example,
        // 1970-01-01 gives y 1969, era 4, yoe 369, doy 306 and doe 135,080, and 584,388 + 135,080
        // - 719,468 = 0.
        return era * 146_097 + doe - 719_468;
    }

    /// <summary>
    /// This is the inverse of DaysFromCivil: days since 1970-01-01 become a proleptic Gregorian
    /// date, so 0 gives (1970, 1, 1).
    /// </summary>
    public static (long Year, int Month, int Day) CivilFromDays(long days)
    {
        var z = days + 719_468;
        var era = (z >= 0 ? z : z - 146_096) / 146_097;
        var doe = z - era * 146_097;
        // The correction terms remove the leap days within the era, so a plain division by 365
        // gives the year of the era.
        var yoe = (doe - doe / 1460 + doe / 36_524 - doe / 146_096) / 365;
        var y = doe - (365 * yoe + yoe / 4 - yoe / 100);
        var mp = (5 * y + 2) / 153;
        var d = (int)(y - (153 * mp + 2) / 5 + 1);
        var m = (int)(mp + (mp < 10 ? 3 : -9));
        // Months 1 and 2 belong to the next calendar year, which undoes the March-based shift.
        return (yoe + era * 400 + (m <= 2 ? 1 : 0), m, d);
    }
}

public static class LearnV2Rules
{
    public const string TierWarrior = "warrior";
    public const string TierFree = "free";
    public const int PrefetchMax = 3;

    public static string Tier(bool warrior) => warrior ? TierWarrior : TierFree;

    /// <summary>A cached entitled catalog is reusable only while entitlement still
    /// matches; otherwise send no ETag so the backend emits a fresh shape.</summary>
    public static string? CatalogIfNoneMatch(LearnCatalog? cached, bool warrior, bool force)
    {
        // Returns the fingerprint wrapped in quotes as an entity tag. It returns null when forced,
        // when there is no cache, when the fingerprint is empty, or when the cached entitlement
        // differs from the current one.
        return force || cached == null || cached.Fingerprint.Length == 0 || cached.Entitled != warrior
            ? null : "\"" + cached.Fingerprint + "\"";
    }

    /// <summary>The offline floor: a non-premium body always; a premium body only to a
    /// warrior (even a cache the server would re-mask).</summary>
    public static bool Servable(LearnLesson lesson, bool warrior) => !lesson.Premium || lesson.Locked ? true : warrior;

    /// <summary>Stale when the catalog names a different rev, or when the body is owed.</summary>
    public static bool Stale(LearnLesson lesson, string? catalogRev, bool warrior) =>
        catalogRev is { Length: > 0 } rev && rev != lesson.Rev || Owed(lesson, warrior);

    /// <summary>A locked body while entitled is write-behind skew after unlock -> refetch.</summary>
    public static bool Owed(LearnLesson lesson, bool warrior) => lesson.Premium && lesson.Locked && warrior;

    /// <summary>
    /// These delays are listed in order, from immediate to five seconds.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> OwedWaits = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];
    /// <summary>
    /// These are the retry delays, in order: 2, 10 and 30 seconds.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RetryWaits = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];
    public static readonly TimeSpan FirstCatalogWait = TimeSpan.FromMilliseconds(2500);
}

/// <summary>
/// OpenedAt is the eviction age key, so the lowest value is evicted first.
/// </summary>
public sealed record LearnCachedFile(string Name, long Bytes, long OpenedAt);

/// <summary>40 files / 4 MiB, evict oldest; exempt the kept set.</summary>
public static class LearnLessonLru
{
    public const int MaxFiles = 40;
    /// <summary>
    /// This is 4 × 1024 × 1024 bytes.
    /// </summary>
    public const long MaxBytes = 4_194_304;

    public static IReadOnlyList<string> Evict(IReadOnlyList<LearnCachedFile> files,
        IReadOnlySet<string>? keep = null, int maxFiles = MaxFiles, long maxBytes = MaxBytes)
    {
        // The count and total include kept files, so kept files use up budget but are never chosen
        // for eviction.
        var count = files.Count;
        var total = files.Sum(f => f.Bytes);
        var evicted = new List<string>();
        // Eviction runs from the smallest OpenedAt, with ties broken by ordinal name, and stops
        // once both limits hold. For example, 42 files totalling 3 MiB lose their two oldest. If
        // the kept files alone exceed a limit, every unkept file is returned.
        foreach (var file in files.Where(f => keep?.Contains(f.Name) != true)
            .OrderBy(f => f.OpenedAt).ThenBy(f => f.Name, StringComparer.Ordinal))
        {
            if (count <= maxFiles && total <= maxBytes) break;
            evicted.Add(file.Name);
            count--;
            total -= file.Bytes;
        }
        return evicted;
    }
}
