/*
 * Builds the SlipsStore for lapses from three parts: a transport that forwards each request
 * through the account's authenticated call, a function giving the user id only for a signed-in
 * non-guest account with a non-empty id, and files in a slips folder under the data folder. File
 * failures never escape: a failed read gives null, and failed writes and deletes are dropped.
 */
using System;
using System.IO;
using System.Net.Http;
using CalneTo.Core.Kip;
using CalneTo.Core.Slips;

namespace CalneTo.App.Services;

/// <summary>Wiring for <see cref="SlipsStore"/> - this account when somebody
/// has signed in, this device's files on disk.</summary>
public static class SlipsLink
{
    /// <summary>The store the first-run room opens - this account's slips
    /// while signed in, a defer-able failure otherwise.</summary>
    public static SlipsStore Live(Account account) => new(
        new KipTransport(async request =>
        {
            var answer = await account.CallAsync((api, access) =>
                api.SendTextAsync(new HttpMethod(request.Method), request.Path, request.Body, access));
            // A null answer from the account call stays null; otherwise the status becomes a plain
            // number alongside the parsed JSON.
            return answer is null ? null : new KipAnswer((int)answer.Status, answer.Json);
        }),
        () => account.SignedIn && account.User is { Id: { Length: > 0 } id, IsGuest: false } ? id : null,
        Files());

    private static SlipsFiles Files()
    {
        var folder = Path.Combine(AppInfo.DataFolder, "slips");
        return new SlipsFiles(name =>
        {
            try { return File.ReadAllText(Path.Combine(folder, name)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }, (name, text) =>
        {
            try
            {
                // The folder is created on each write, since reads tolerate its absence and only a
                // write needs it.
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, name);
                // Writing beside the target and moving it over replaces the file whole, so a
                // reader never sees half of the text.
                var temp = path + ".tmp";
                File.WriteAllText(temp, text);
                File.Move(temp, path, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }, name =>
        {
            try { File.Delete(Path.Combine(folder, name)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        });
    }
}
