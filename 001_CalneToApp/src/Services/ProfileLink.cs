/*
 * Wraps the account's API calls for the signed-in profile. Reads go through GetAsync, which turns
 * any failed or unreachable answer into null. Writes go through WriteAsync, which gives back null
 * on success or a translated message to show. Badges combine two reads, the achievement catalogue
 * and the earned list, and hand both to BadgesLogic to build the page. Setting a photo takes three
 * steps in order: a presign request on the account, an upload of the bytes to the returned address
 * through a separate HttpClient, then a PUT of the stored file address back to the account.
 */
using System.Net;
using System.Text.Json.Nodes;
using CalneTo.Core.Languages;
using CalneTo.Core.Me;

namespace CalneTo.App.Services;

/// <summary>
/// Reads and writes the signed-in profile, its badges and its photo through the account.
/// Every call fails quietly: a read that couldn't be made comes back null, and a write comes
/// back with the words to show instead.
/// </summary>
public sealed class ProfileLink(Account account)
{
    public const string HeldWords = "";

    private static bool Held => false;

    public static bool Demo => false;

    /// <summary>The signed-in account. Null when there's no network or no session to ask on.</summary>
    public async Task<AccountIdentity?> IdentityAsync()
    {
        if (Demo)
        {
            return new AccountIdentity("Arjun", "arjun.m@example.com", null, new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero), PhotoShown: null, PhotoSource: null, PhotoHeld: false);
        }
        JsonNode? json = await GetAsync("users/me");
        // AccountIdentity.Parse only ever sees the JSON of an ok answer; every failed read ends as
        // null here.
        return json is null ? null : AccountIdentity.Parse(json);
    }

    /// <summary>
    /// Every achievement, every badge held and the page built from them. Two reads: the
    /// catalogue for the titles, and the earned list. Null when the earned list couldn't be read.
    /// </summary>
    public async Task<BadgesPage?> BadgesAsync(int? day)
    {
        if (Demo)
        {
            return BadgesLogic.Page(DemoCatalogue, DemoEarned, day);
        }
        // The catalogue is read first and ParseCatalogue gets whatever GetAsync returned, null
        // included; only a failed earned list makes the whole page null.
        IReadOnlyList<CalneTo.Core.Me.Achievement> catalogue = BadgesLogic.ParseCatalogue(await GetAsync("achievements"));
        // The earned list is parsed against the catalogue, so the catalogue read has to finish
        // before this one.
        IReadOnlyList<EarnedBadge>? earned = BadgesLogic.ParseMine(await GetAsync("achievements/me"), catalogue);
        return earned is null ? null : BadgesLogic.Page(catalogue, earned, day);
    }


    // Null whenever it couldn't be reached: no network, no session, or an answer that wasn't ok.
    private async Task<JsonNode?> GetAsync(string path)
    {
        try
        {
            CalneToApi.Answer? answer = await account
                .CallAsync((api, token) => api.GetAsync(path, token));
            // A non-ok answer is dropped to null as well, so callers can't tell an error status
            // apart from no network.
            return answer is not null && answer.Ok ? answer.Json : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts or cancellations are swallowed; any other
            // exception still reaches the caller.
            return null;
        }
    }

    /// <summary>PUT <c>/users/me</c>. A null result is the success; anything else is the words to show.</summary>
    public Task<string?> SaveNameAsync(string name, string email)
    {
        var body = new JsonObject { ["name"] = name, ["email"] = email };
        // The email goes back with the name, so every save carries both fields.
        return WriteAsync(HttpMethod.Put, "users/me", body, Lang.T("Couldn’t save your name. Try again."));
    }

    public Task<string?> SetShownAsync(bool shown)
    {
        var body = new JsonObject { ["shown"] = shown };
        return WriteAsync(HttpMethod.Put, "users/me/photo/visibility", body, Lang.T("Couldn’t change that. Try again."));
    }

    /// <summary>
    /// Sends no body: WriteAsync turns the null body into null text.
    /// </summary>
    public Task<string?> RemovePhotoAsync() =>
        WriteAsync(HttpMethod.Delete, "users/me/photo", null, Lang.T("Couldn’t remove your photo. Try again."));

    /// <summary>
    /// Asks for an upload address, uploads the photo there and then sets it on the account.
    /// A failure leaves the old photo in place.
    ///
    /// The upload itself is a PUT to the address that was handed out, and that PUT doesn't
    /// carry a session.
    /// </summary>
    public async Task<string?> PutPhotoAsync(byte[] jpeg, bool shown)
    {
        // The general failure text shared by every step that can't finish the upload.
        string failed = Lang.T("Your photo didn’t go up. Your old photo stays.");
        if (Held)
        {
            return "";
        }
        try
        {
            CalneToApi.Answer? presign = await account
                .CallAsync(static (api, token) => api.SendTextAsync(HttpMethod.Post, "users/me/photo/presign", "{}", token));
            // A null answer from CallAsync is taken as there being no account to sign in with.
            if (presign is null)
            {
                return Lang.T("Photos need an account. Sign in to add one.");
            }
            // A 429 status gets its own wait message before the body is looked at.
            if (presign.Status == HttpStatusCode.TooManyRequests)
            {
                return Lang.T("One minute, please. Lots of tries in a row.");
            }
            // All four strings must be present under data, or the attempt ends before anything is
            // uploaded. GetValue<string> on a non-string node throws InvalidOperationException,
            // which the last catch turns into the general failure.
            if (presign.Json?["data"] is not JsonObject data ||
                data["upload_url"]?.GetValue<string>() is not {} uploadUrl ||
                data["file_url"]?.GetValue<string>() is not {} fileUrl ||
                data["content_type"]?.GetValue<string>() is not {} contentType)
            {
                return failed;
            }

            var put = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new ByteArrayContent(jpeg),
            };
            using (put)
            {
                // The content type comes from the presign answer, not from the bytes;
                // MediaTypeHeaderValue.Parse throws FormatException on a malformed one, which also
                // ends as the general failure.
                put.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                using HttpResponseMessage uploaded = await s_storage.SendAsync(put);
                // A failed upload returns before the account is touched, so the old photo is kept.
                if (!uploaded.IsSuccessStatusCode)
                {
                    return failed;
                }
            }

            // Only after the bytes are stored is the account pointed at file_url, with the
            // visibility sent alongside.
            CalneToApi.Answer? set = await account
                .CallAsync((api, token) => api.SendTextAsync(HttpMethod.Put, "users/me/photo",
                    new JsonObject { ["photo_url"] = fileUrl, ["shown"] = shown }.ToJsonString(), token));
            // bad_photo_url is checked first because that answer isn't Ok. A null answer at this
            // step falls to the general failure, not to the sign-in message.
            return set is not null && set.Error == "bad_photo_url" ? Lang.T("This one can’t go up. Pick a photo of you.") :
                   set is not null && set.Ok ? null : failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // This one catch covers all three requests, including the upload's 60-second timeout.
            return Lang.T("No internet. Your old photo stays.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return failed;
        }
    }


    /// <summary>
    /// Shared by the plain writes. A null answer from the account means there is no session and
    /// asks the user to sign in, any other non-ok answer returns the caller's failure text, and
    /// network errors or timeouts get a connection message.
    /// </summary>
    private async Task<string?> WriteAsync(HttpMethod method, string path, JsonNode? body, string failed)
    {
        if (Held)
        {
            return "";
        }
        try
        {
            CalneToApi.Answer? answer = await account
                .CallAsync((api, token) => api.SendTextAsync(method, path, body?.ToJsonString(), token));
            if (answer is null)
            {
                return Lang.T("Sign in to change this.");
            }
            return answer.Ok ? null : failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Lang.T("Check your connection and try again.");
        }
    }

    /// <summary>
    /// Thirteen streak achievements plus one challenge badge. The tier rises with the day count:
    /// 180 and up is legendary, 60 and up epic, 30 and up rare, else standard, so 45 is rare and 90
    /// epic. The array index is passed as the last argument, and the challenge badge gets 99.
    /// </summary>
    private static Achievement[] DemoCatalogue
    {
        get
        {
            var rows = new List<Achievement>();
            rows.AddRange(new[] { 1, 3, 7, 10, 14, 25, 30, 45, 50, 60, 90, 180, 365 }.Select((d, i) => new Achievement(
                $"streak_{d}_days", Lang.F("{0} days", d), d >= 180 ? "legendary" : d >= 60 ? "epic" : d >= 30 ? "rare" : "standard", d, i)));
            rows.Add(new Achievement("challenge_winner", Lang.T("Challenge champion"), "legendary", null, 99));
            return [.. rows];
        }
    }

    private static EarnedBadge[] DemoEarned
    {
        get
        {
            var rows = new List<EarnedBadge>();
            // The first seven streaks count as earned, dated nine days apart from a fixed start,
            // so the 7-day badge (index 2) lands 18 days after the 1-day one.
            rows.AddRange(new[] { 1, 3, 7, 10, 14, 25, 30 }.Select((d, i) => new EarnedBadge(
                $"e{d}", $"streak_{d}_days", Lang.F("{0} days", d), null, new DateTimeOffset(2026, 4, 1, 9, 0, 0, TimeSpan.Zero).AddDays(i * 9).ToString("o"), null)));
            rows.Add(new EarnedBadge("w1", "challenge_winner", "October reset", "legendary", "2026-11-01T09:00:00Z", "October reset"));
            return [.. rows];
        }
    }


    public static (IReadOnlyList<StreakSpan> Spans, int Current, int Best) DemoHistory(DateTimeOffset now)
    {
        var spans = new List<StreakSpan>();
        // Works back from now. The current span covers the last 23 days, then each gap adds a
        // 3-day break followed by a span that many days long, so the first earlier span runs from
        // 34 to 26 days ago. Current and Best are fixed numbers, with 46 matching the longest gap.
        DateTimeOffset endOfWay = now.AddDays(-23);
        spans.Add(new StreakSpan(endOfWay, now));
        foreach (int gap in new[] { 8, 31, 14, 46, 19 })
        {
            DateTimeOffset start = endOfWay.AddDays(-3);
            endOfWay = start.AddDays(-gap);
            spans.Add(new StreakSpan(endOfWay, start));
        }
        return (spans, 23, 46);
    }

    /// <summary>
    /// One client for every upload, with a 60-second timeout; a timeout surfaces as
    /// TaskCanceledException and is reported as no internet.
    /// </summary>
    private static readonly HttpClient s_storage = new() { Timeout = TimeSpan.FromSeconds(60) };
}
