/*
 * Connects the card store to the app. Requests go out through the signed-in account's API call,
 * and the user is known only while signed in with a non-empty id. Unsent updates are kept in a
 * JSON outbox file in the data folder.
 */
using CalneTo.Core.Kip;

namespace CalneTo.App.Services;

/// <summary>The app's side of the card store: its transport through the signed-in account, and its outbox on disk.</summary>
public static class KipLink
{
    public static KipStore Live(Account account) => new(
        new KipTransport(async request =>
        {
            var answer = await account.CallAsync((api, token) =>
                api.SendTextAsync(new System.Net.Http.HttpMethod(request.Method), request.Path, request.Body, token));
            // A null reply from the account becomes a null answer; otherwise the status code and
            // body are passed through.
            return answer is null ? null : new KipAnswer((int)answer.Status, answer.Json);
        }),
        account: () => account.SignedIn ? account.User?.Id is { Length: > 0 } id ? id : null : null,
        outbox: Outbox());

    private static KipOutbox Outbox()
    {
        var file = System.IO.Path.Combine(AppInfo.DataFolder, "kip-outbox.json");
        return new KipOutbox(
            read: () => { try { return System.IO.File.ReadAllText(file); } catch (System.IO.IOException) { return null; } catch (System.UnauthorizedAccessException) { return null; } },
            write: text =>
            {
                try
                {
                    System.IO.Directory.CreateDirectory(AppInfo.DataFolder);
                    // The text goes to a temporary file first and is then moved over the real one,
                    // so a half-written outbox never replaces the good one. Failures are swallowed
                    // and leave the old file in place.
                    var rough = file + ".tmp";
                    System.IO.File.WriteAllText(rough, text);
                    System.IO.File.Move(rough, file, overwrite: true);
                }
                catch (System.IO.IOException) { } catch (System.UnauthorizedAccessException) { }
            });
    }
}
