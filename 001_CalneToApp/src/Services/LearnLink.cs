/*
 * Builds the Learn model for the app. Downloads go through the account, lessons and progress live
 * under the data folder, and the lesson language follows the current UI culture.
 */
using System.Globalization;
using CalneTo.Core.Learn;

namespace CalneTo.App.Services;

/// <summary>The Learn engine wired for the app: its remote, its files in the data folder, and the language the UI is in.</summary>
public static class LearnLink
{
    public static LearnModel Live(Account account)
    {
        var store = new LearnStore(new LiveLearnRemote(account), new LearnV2Files(new LearnFolderDisk(System.IO.Path.Combine(Folder, "learn", "v2"))), LearnProgressStore.AtFile(System.IO.Path.Combine(Folder, "learn-progress.json")),
            null,
            () => LearnLanguage.From(CultureInfo.CurrentUICulture.Name), null, null);
        return new LearnModel(store, () => account.Warrior);
    }

    public static string Folder => AppInfo.DataFolder;

    /// <summary>Whether reading progress is sent upward; always on here.</summary>
    public static bool SendsProgress => true;
}
