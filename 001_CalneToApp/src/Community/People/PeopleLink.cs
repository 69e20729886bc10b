/*
 * Adapts the signed-in account to what the people and game code take: a transport that sends a
 * game's request through the account, a viewer saying who is asking, and a read and write pair for
 * the time the follower list was last viewed, kept in one small file per account. None of it holds
 * state, and each lambda looks at the account again every time it runs.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using CalneTo.App.Services;
using CalneTo.Core.Community.People;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;

namespace CalneTo.App.Community.People;

/// <summary>
/// Wires the people-and-games pages to this account's signed-in connection.
/// Every request here runs as the signed-in user, with their token.
/// </summary>
internal static class PeopleLink
{
    /// <summary>This account's sending function, handed to the game.</summary>
    /// <remarks>
    /// The game states the request's method, relative path and body; the
    /// account supplies the token. A request that gets no answer comes back
    /// as nothing.
    /// </remarks>
    internal static KipTransport Live(Account account) => new(async req =>
    {
        // The game's method text becomes an HttpMethod as given, so any verb string goes out
        // unchanged along with the game's relative path and body.
        var answer = await account.CallAsync((api, token)
            => api.SendTextAsync(new HttpMethod(req.Method), req.Path, req.Body, token));
        // The status is cast to its number, so the game gets a code such as 404 rather than an
        // enum name, and the JSON text is passed on as received.
        return answer == null ? null : new KipAnswer((int)answer.Status, answer.Json);
    });

    /// <summary>The signed-in person asking, or nobody.</summary>
    internal static PeopleViewer Viewer(Account account) =>
        account.SignedIn && account.User is { } who && who.Id is { Length: > 0 } id
            ? new PeopleViewer(id, !who.IsGuest) : new PeopleViewer(null, false);

    /// <summary>
    /// When the Followers page was last read, per account, as a read and a
    /// write. Same pair the page takes.
    /// </summary>
    internal static (Func<long>, Action<long>) FollowersSeen(Func<string> account)
    {
        // Where this account's "seen followers" timestamp lives.
        string Seen() => System.IO.Path.Combine(AppInfo.DataFolder, "followers-seen-" + PeopleApi.Segment(account()));

        // Seen() is worked out again on every call, so the pair follows whichever account the
        // function returns at that moment. A missing, unreadable or non-numeric file reads as 0,
        // and I/O or access errors on write are dropped. The value is written in invariant-culture
        // digits.
        return (
            () => { try { return long.TryParse(System.IO.File.ReadAllText(Seen()).Trim(), out var v) ? v : 0; } catch (System.IO.IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; } },
            ms => { try { System.IO.File.WriteAllText(Seen(), ms.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } });
    }
}
