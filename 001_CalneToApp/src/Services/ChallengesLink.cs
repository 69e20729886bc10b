/*
 * Builds the challenges and top-streaks stores on the signed-in account. Transport adapts KiP
 * requests to the account's calls, Who and Member read the sign-in state each time they are asked,
 * and Notes keeps challenge notes in the data folder.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using CalneTo.Core.Challenges;
using CalneTo.Core.Kip;

namespace CalneTo.App.Services;

/// <summary>Connects the signed-in account to the challenges stores.</summary>
public static class ChallengesLink
{
    /// <summary>Sends a KiP request through the account's signed-in calls.</summary>
    public static KipTransport Transport(Account account) => new(async request =>
    {
        // GET reads the raw body and parses it when it is JSON; anything else is sent as text.
        if (request.Method == "GET")
        {
            var raw = await account.GetRawAsync(request.Path);
            // No raw answer from the account becomes a null answer for the store.
            if (raw is null) return null;
            JsonNode? json = null;
            // An empty or non-JSON body still gives an answer with the status and no JSON; for
            // example, a 204 with an empty body gives status 204 and null.
            try { json = raw.Body.Length == 0 ? null : JsonNode.Parse(raw.Body); }
            catch (System.Text.Json.JsonException) { }
            return new KipAnswer((int)raw.Status, json);
        }
        // Every other method goes through CallAsync, which supplies the api and token, and the
        // body is sent as text.
        var answer = await account.CallAsync((api, token) =>
            api.SendTextAsync(new HttpMethod(request.Method), request.Path, request.Body, token));
        return answer is null ? null : new KipAnswer((int)answer.Status, answer.Json);
    });

    /// <summary>The signed-in user's id, or null; read at each ask.</summary>
    public static Func<string?> Who(Account account) => () =>
        account.SignedIn && account.User is { Id: { Length: > 0 } id } ? id : null;

    /// <summary>True when the account is signed in and not a guest.</summary>
    public static bool Member(Account account) => account.SignedIn && account.User is { IsGuest: false };

    /// <summary>The challenges store on the account's transport and this machine's notes.</summary>
    public static ChallengesStore Live(Account account) => new(Transport(account), Who(account), Notes());

    /// <summary>The top streaks board on the account's transport.</summary>
    public static TopStreaksStore Board(Account account) => new(Transport(account));

    /// <summary>Challenge notes kept in the data folder, written through a temporary file.</summary>
    private static ChallengeNotes Notes()
    {
        var file = Path.Combine(AppInfo.DataFolder, "challenge-notes.json");
        // A missing or unreadable file reads as null, since FileNotFoundException is an
        // IOException. A write goes to a .tmp file that then replaces the notes, so a failed write
        // leaves the old notes whole; failures are dropped silently.
        return new ChallengeNotes(
            () => { try { return File.ReadAllText(file); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } },
            text => { try { Directory.CreateDirectory(AppInfo.DataFolder); File.WriteAllText(file + ".tmp", text); File.Move(file + ".tmp", file, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
    }
}
