/*
 * Builds the Moments stores. Live wraps a KipTransport that forwards each request's method, path
 * and body through account.CallAsync, adds a provider of the current user id, and gives it file
 * access. Deck needs only the files. Each call creates a fresh MomentsFiles over the same moments
 * folder.
 */
namespace CalneTo.App.Services;

using System;
using System.IO;

using CalneTo.Core.Kip;
using CalneTo.Core.Moments;

/// Moments on the account layer: the live store sends through the signed-in account, and both stores keep their files in the profile's moments folder.
public static class MomentsLink {
    public static MomentsStore Live(Account account) => new MomentsStore(
        new KipTransport(async request => {
            // The request's method string becomes an HttpMethod, so any verb Core asks for is sent
            // as given.
            CalneToApi.Answer? answer = await account.CallAsync((api, token) => api.SendTextAsync(new System.Net.Http.HttpMethod(request.Method), request.Path, request.Body, token));
            // A null answer from the account layer reaches the transport as null rather than as a
            // status.
            return answer is null ? null : new KipAnswer((int)answer.Status, answer.Json);
        }),
        () => account.SignedIn ? account.User?.Id is { Length: > 0 } userId ? userId : null : null,
        Files());

    public static EmberDeckStore Deck() => new EmberDeckStore(Files());

    /// The write is a temp-then-rename for the one reason files have: a crash mid-write must never leave a half of Moments to read back.
    private static MomentsFiles Files() {
        string folder = Path.Combine(AppInfo.DataFolder, "moments");
        return new MomentsFiles(
            name => { try { return File.ReadAllText(Path.Combine(folder, name)); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } },
            (name, text) => { try { Directory.CreateDirectory(folder); string path = Path.Combine(folder, name); string temp = path + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, path, overwrite: true); } catch (IOException) { } catch (UnauthorizedAccessException) { } },
            name => { try { File.Delete(Path.Combine(folder, name)); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
    }
}
