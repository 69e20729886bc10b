/*
 * Builds the one shared update checker from a server source, a browser door and a file-backed
 * memory, and exposes it through Current. In non-release builds Make returns null and leaves
 * Current unset. The server source posts the version, the build and the signed-in user's id, and
 * turns a missing or non-OK reply into null. The browser door counts as open only when the
 * protection policy does not hold the old build. It launches the download link and reports a
 * failure as false. Memory is one text file, and its read and write errors are swallowed.
 */
using CalneTo.App.Services;
using CalneTo.Core.Updates;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Updates;

/// <summary>
/// The desktop's one real set of update rels.
/// </summary>
internal static class UpdateLink
{
    /// <summary>
    /// The one check the app shares.
    /// </summary>
    public static AppUpdates? Current { get; private set; }

    /// <summary>
    /// Connects the checks, unless there is no one to ask.
    /// </summary>
    public static AppUpdates? Make(Account account, ProtectionWatcher watcher)
    {
        UpdateFixture? fixture = null;

        // Outside release builds no checker exists, so the About card adds nothing.
        if (!AppInfo.Release) return null;

        IUpdateDoor door = fixture is null ? new BrowserDoor(watcher) : new FixtureDoor();
        // Read and Write back the memory with a file in the data folder, so what the checker
        // stores outlasts the process.
        UpdateMemory memory = fixture is null ? new(Read, Write) : UpdateMemory.InMemory();

        // Each call replaces Current, so the last Make is the checker everyone shares.
        Current = new(new ServerSource(account), door, memory, AppInfo.Build, Environment.OSVersion.Version.ToString(), fixture: fixture);
        return Current;
    }

    /// <summary>
    /// The one-line memory file in the data folder.
    /// </summary>
    private static string File => Path.Combine(AppInfo.DataFolder, "updates.json");

    /// <summary>
    /// Reads the memory, or `null`.
    /// </summary>
    private static string? Read()
    {
        // A missing file, or one that cannot be read, counts as no memory rather than an error.
        try { return System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Keeps the memory.
    /// </summary>
    private static void Write(string text)
    {
        try
        {
            // Writing a side file and then moving it over the real one with overwrite means a
            // failed write leaves the previous memory in place.
            string next = File + ".tmp";

            System.IO.File.WriteAllText(next, text);
            System.IO.File.Move(next, File, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The answer comes from our server.
    /// </summary>
    private sealed class ServerSource : IUpdateSource
    {
        /// <summary>
        /// The account.
        /// </summary>
        private readonly Account account;

        /// <summary>
        /// Creates the check.
        /// </summary>
        public ServerSource(Account account) => this.account = account;

        /// <summary>
        /// Asks the server whether the version is the latest.
        /// </summary>
        public async Task<(AppVersionAnswer Answer, int? CachedBuild)?> AnswerAsync(string version, int build)
        {
            /// <summary>
            /// The signed-in account's id.
            /// </summary>
            string? signed = account.SignedIn ? account.User?.Id : null;

            // The user id goes in the body only when the account is signed in; otherwise it is
            // null.
            CalneToApi.Answer? answer = await PlainApi.PostAsync("app-version/check", VersionCheck.Body(version, build, signed));

            // A reply that is missing or not OK yields null; otherwise VersionCheck.Read parses
            // its JSON into the answer and build.
            return answer is null || !answer.Ok ? null : VersionCheck.Read(answer.Json);
        }
    }

    /// <summary>
    /// The browser opens the file for us.
    /// </summary>
    private sealed class BrowserDoor : IUpdateDoor
    {
        /// <summary>
        /// The protection.
        /// </summary>
        private readonly ProtectionWatcher watcher;

        /// <summary>
        /// Creates the door.
        /// </summary>
        public BrowserDoor(ProtectionWatcher watcher) => this.watcher = watcher;

        /// <summary>
        /// `true` when leaving the old build is allowed.
        /// </summary>
        public bool IsOpen() => !UpdateDoorRule.MayHold(watcher.Policy);

        /// <summary>
        /// Opens the file.
        /// </summary>
        public async Task<bool> GoAsync()
        {
            // The launcher's own result passes through; if launching throws, the error is noted
            // and the door reports false.
            try { return await Launcher.LaunchUriAsync(WindowsDownload.For("win-update")); }
            catch (Exception e) { AppErrors.Note(e); return false; }
        }
    }

    /// <summary>
    /// The fixture installs in place, on its fork.
    /// </summary>
    private sealed class FixtureDoor : IUpdateDoor
    {
        /// <summary>
        /// Always open.
        /// </summary>
        public bool IsOpen() => true;

        /// <summary>
        /// Nothing to open.
        /// </summary>
        public Task<bool> GoAsync() => Task.FromResult(true);
    }
}
