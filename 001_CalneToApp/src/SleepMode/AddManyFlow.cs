/*
 * The add-many sheet's state: the box where sites and words are pasted, the preview under it and
 * the Add button. Judge re-reads the box on every change, lists what would be added and sets the
 * button's words and whether it can be pressed; Go hands the read entry to the caller.
 */
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Protect;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet
{
    /// <summary>What AddMany's box, preview and button share.</summary>
    private sealed class AddManyFlow
    {
        /// <summary>Called with the read entry when Add is pressed.</summary>
        public Action<SiteEntry> add;
        /// <summary>Turns the box's text into an entry; null while the protection is not answering.</summary>
        public Func<string, SiteEntry> read;
        /// <summary>Passed on to the lines that say what adds, so words are counted as words.</summary>
        public bool words;
        public TextBox box;
        public StackPanel preview;
        /// <summary>The latest result of read, and what Go passes to add.</summary>
        public SiteEntry? entry;
        public Button go;

        /// <summary>Does nothing when there is no entry, and leaves closing the sheet to add.</summary>
        public void Go()
        {
            if (entry is not null) add(entry);
        }

        public void OnTextChanged(object sender, TextChangedEventArgs e) => Judge();

        /// <summary>
        /// Reads the box again and redraws the preview: nothing yet while nothing is typed or read,
        /// else the sites and the masked words with their counts and a line on what doesn't add.
        /// The button reads Add with the count, See Warrior when only the plan holds the entry
        /// back, or the plain label disabled.
        /// </summary>
        public void Judge()
        {
            entry = read(box.Text);
            preview.Children.Clear();
            bool typed = box.Text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length > 0;
            if (entry is null || !typed)
            {
                preview.Children.Add(Kit.Text(SitesWords.NothingYet, "SXCaption", "SXText3Brush"));
                go.Content = SitesWords.AddButton;
                go.IsEnabled = false;
                return;
            }
            if (entry.Sites.Count > 0)
                preview.Children.Add(Part($"{SitesWords.SitesTab} · {entry.Sites.Count}", entry.Sites));
            if (entry.Words.Count > 0)
                preview.Children.Add(Part($"{SitesWords.WordsTab} · {entry.Words.Count}", [.. entry.Words.Select(WordList.Masked)]));
            string line = entry.Adds ? entry.Already + entry.Skipped + entry.Past > 0 ? SitesWords.AddLine(entry, words) : ""
                : SitesWords.NothingFits(entry, words);
            if (line.Length > 0)
                preview.Children.Add(Kit.Text(line, "SXCaption", entry.Adds ? "SXText2Brush" : "SXSunInkBrush"));
            bool warrior = !entry.Adds && entry.PastReason == SiteRefusal.NeedsWarrior;
            go.Content = entry.Adds ? SitesWords.Add(entry) : warrior ? SitesWords.SeeWarrior : SitesWords.AddButton;
            go.IsEnabled = entry.Adds || warrior;
        }
    }
}
