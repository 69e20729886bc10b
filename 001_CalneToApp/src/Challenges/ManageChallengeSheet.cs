/*
 * Builds every page of the challenge maker's manage sheet in the one ChallengeSheet, View: a menu,
 * then rename, change-the-end and end-it pages, each drawn by calling View.Page again. Every page
 * method first asks Current() for a fresh model, and the whole sheet closes if the model is gone.
 * The sub-pages return to the menu through Back. Saves run through ChallengePageStore's async
 * calls: on success the sheet closes, and on failure the page is refreshed and the shared Failed
 * toast shows. The store's Busy flag gates every key, stepper and back action, so nothing new
 * starts while a request is pending.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Challenges;
using CoreLang = CalneTo.Core.Languages.Lang;

namespace CalneTo.App.Challenges;

/// <summary>
/// The manage page, for the one who made the challenge. It says, out loud, that
/// only they can see it. Rename is a form: the name only, because that is all
/// renaming is allowed to change. The end moves a day at a time. Ending it is
/// the whole page, in words.
/// </summary>
internal sealed class ManageChallengeSheet
{
    /// <summary>
    /// Each page method replaces this sheet's content through View.Page instead of opening a new
    /// sheet.
    /// </summary>
    public ChallengeSheet View { get; } = new(CoreLang.T("Manage the challenge"), 480);

    private readonly ChallengePageStore _store;
    /// <summary>
    /// This is a function rather than a stored model, so each page and each Current() call reads
    /// the model as it is at that moment.
    /// </summary>
    private readonly Func<ChallengePageModel?> _model;
    private readonly Action _close;
    private readonly Action<string> _toast;
    /// <summary>
    /// ChangeEnd uses this zone to turn instants into calendar days and to decide whether the year
    /// is shown.
    /// </summary>
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;

    public ManageChallengeSheet(ChallengePageStore store, Func<ChallengePageModel?> model,
        Action close, Action<string> toast)
    {
        _store = store;
        _model = model;
        _close = close;
        _toast = toast;
        // The menu is drawn during construction, so View has content as soon as the object exists.
        Manage();
    }

    private static string Failed => CoreLang.T("That didn’t go through. Try again.");

    // =====================================================================
    //   The manage page.
    // =====================================================================

    private void Manage()
    {
        ChallengePageModel? m = Current();
        // Current() has already closed the sheet when it returns null, so there is nothing left to
        // draw.
        if (m is null) return;

        StackPanel stack = new() { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        TextBlock note = SheetPieces.Text(CoreLang.T("You made it · only you see these"), true);
        note.Margin = new Thickness(4, 0, 0, 8);
        stack.Children.Add(note);

        // The invite text is built once, when the menu is drawn, and the copy tap uses that
        // string. A null code is still passed through.
        string invite = ChallengeFormat.Invite(m.Challenge.Title, m.Challenge.Id, m.Code);
        stack.Children.Add(ChallengesKit.ListRow(
            CoreLang.T("Invite people"),
            m.Code is { } code
                ? CoreLang.F("Code {0} · copy the invite", ChallengeFormat.Pretty(code))
                : CoreLang.T("Copy the invite"),
            ChallengesKit.GlyphTile(ChallengesKit.ShareGlyph, "SXBrandTintBrush", "SXBrandInkBrush"),
            action: () => _toast(SheetPieces.Copy(invite) ? CoreLang.T("Invite copied") : Failed)));
        stack.Children.Add(ChallengesKit.ListRow(
            CoreLang.T("Rename"), CoreLang.T("Everyone in it sees the new name"),
            ChallengesKit.GlyphTile(SheetPieces.PencilGlyph, "SXSunkBrush", "SXText2Brush"), action: Rename));
        stack.Children.Add(ChallengesKit.ListRow(
            CoreLang.T("Change the end"), CoreLang.T("The end, any time"),
            ChallengesKit.GlyphTile(ChallengesKit.CalendarGlyph, "SXSunkBrush", "SXText2Brush"), action: ChangeEnd));

        // A button is opinionated about its own text colour, so ours is made
        // out of a row's parts instead. The danger is the row's, not restyling
        // a thing until it stops looking like a button.
        FrameworkElement end = ChallengesKit.ListRow(
            CoreLang.T("End the challenge"), CoreLang.T("For everyone. Runs so far still count."),
            ChallengesKit.GlyphTile(ChallengesKit.FlagGlyph, "SXCoralTintBrush", "SXCoralInkBrush"),
            action: EndIt);
        // This match reaches into the row's layout: a Button holding a Grid whose first StackPanel
        // starts with the title TextBlock. If the row is built any other way, the match fails
        // quietly and the title keeps its usual colour.
        if (end is Button b && b.Content is Grid grid
            && grid.Children.OfType<StackPanel>().FirstOrDefault() is { } column
            && column.Children.FirstOrDefault() is TextBlock title)
            title.Foreground = ChallengesKit.B("SXCoralInkBrush");
        stack.Children.Add(end);

        // Both handlers given are _close, so leaving the menu dismisses the sheet rather than
        // stepping back to anything.
        View.Page(ChallengeFormat.KeepTogether(m.Challenge.Title), stack,
            _close, null, null, null, null, _close);
    }

    // =====================================================================
    //   Rename. The name, and nothing else.
    // =====================================================================

    private void Rename()
    {
        if (Current() is not { } m) return;
        // The original title is kept so CanRename can compare against it on every keystroke and
        // again in Save.
        string current = m.Challenge.Title;

        TextBox field = SheetPieces.Field(CoreLang.T("Give it a name"));
        // The prefill goes through the same ClampName the TextChanged handler applies, so the
        // field starts in a form that handler would leave as it is. The handler is not attached
        // yet, so no Refresh runs here.
        field.Text = ChallengeForms.ClampName(current);
        AutomationProperties.SetName(field, CoreLang.T("Name"));

        TextBlock count = ChallengesKit.Words("", size: 12, weight: FontWeights.ExtraBold, "SXText3Brush");
        Grid head = new();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(CalneTo.App.Shell.Kit.Text(CoreLang.T("Name").ToUpperInvariant(), "SXOverline", "SXText3Brush"));
        Grid.SetColumn(count, 1);
        head.Children.Add(count);

        StackPanel body = new() { Spacing = 6, Margin = new Thickness(0, 16, 0, 0) };
        body.Children.Add(head);
        body.Children.Add(field);

        SheetKey cancel = new(CoreLang.T("Cancel"), SheetKey.Look.Quiet, Back);
        // Save starts as null because Refresh and Save refer to it before it is built. Refresh
        // dereferences it with !, so Refresh must not run before save is assigned below.
        SheetKey? save = null;
        // Writing field.Text inside TextChanged raises TextChanged again, and this flag makes that
        // nested call return at once.
        bool clamping = false;

        void Refresh()
        {
            // The limit is written in as a fixed 40 beside whatever NameLength reports for the raw
            // text.
            count.Text = $"{ChallengeForms.NameLength(field.Text)} / {ChallengeForms.NameMax}";
            save!.Enabled = ChallengeForms.CanRename(field.Text, current);
            save.Busy = _store.Busy;
            cancel.Enabled = !_store.Busy;
            field.IsReadOnly = _store.Busy;
        }

        async void Save()
        {
            // Save checks the trimmed name, while Refresh checks the raw text of the field.
            string name = field.Text.Trim();
            if (_store.Busy || !ChallengeForms.CanRename(name, current)) return;
            // The request is started before Refresh, so whatever Busy state RenameAsync sets on
            // entry shows on the keys and the field while the save is awaited.
            Task<bool> saving = _store.RenameAsync(name);
            Refresh();
            // On failure Refresh runs again, so the keys and the field pick up the store's Busy
            // state once more before the toast shows.
            if (await saving) _close();
            else { Refresh(); _toast(Failed); }
        }

        save = new SheetKey(CoreLang.T("Save"), SheetKey.Look.Primary,
            onTap: Save,
            busyNote: CoreLang.T("Saving"));

        field.TextChanged += (_, _) =>
        {
            if (clamping) return;
            string fit = ChallengeForms.ClampName(field.Text);
            if (fit != field.Text)
            {
                clamping = true;
                field.Text = fit;
                // Replacing Text moves the caret, so it is put back at the end of the clamped
                // name.
                field.SelectionStart = fit.Length;
                clamping = false;
            }
            Refresh();
        };
        // The whole old name is selected on load, so typing replaces it.
        field.Loaded += (_, _) => field.SelectAll();
        // This first call fills the counter and the key states, because setting the prefill raised
        // no handler.
        Refresh();

        // The primary action starts Save without awaiting it and reports handled. Save's own
        // guards decide whether anything is sent.
        View.Page(CoreLang.T("Rename the challenge"), body,
            onClose: Back, onBack: Back, onPrimary: () => { Save(); return true; },
            keys: [cancel, save], initialFocus: field);
    }

    // =====================================================================
    //   Change the end, a day at a time.
    // =====================================================================

    private void ChangeEnd()
    {
        if (Current() is not { } m) return;
        // This stays null until a stepper is pressed. EndOf receives it on every call as the
        // chosen end.
        long? picked = null;

        TextBlock date = CalneTo.App.Shell.Kit.Fredoka("", 22, "SXTextBrush");
        date.HorizontalAlignment = HorizontalAlignment.Center;
        date.VerticalAlignment = VerticalAlignment.Center;
        date.TextAlignment = TextAlignment.Center;
        date.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetLiveSetting(date, AutomationLiveSetting.Polite);

        TextBlock line = SheetPieces.Text("", true, true);
        SheetKey cancel = new(CoreLang.T("Cancel"), SheetKey.Look.Quiet, Back);
        SheetKey? save = null;
        Button? shorter = null, longer = null;

        // The state is recomputed from the current clock on every call, so each refresh and tap
        // works from now.
        EndChange Shown() => ChallengeForms.EndOf(m.Challenge, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), picked, _zone);

        void Refresh()
        {
            EndChange e = Shown();
            // The label shows the day of e.Shown - 1, one unit before the stored end. When e.Shown
            // falls exactly at a day's start in _zone, the label therefore names the previous day,
            // the last day counted. The year is added only when that day's year differs from the
            // start's year.
            date.Text = ChallengeFormat.WeekdayDate(e.Shown - 1, _zone,
                !ChallengeFormat.SameYear(m.Challenge.Start, e.Shown - 1, _zone));
            line.Text = e.Days == 1 ? CoreLang.T("The last day · 1 day in all")
                : CoreLang.F("The last day · {0} days in all", e.Days);
            AutomationProperties.SetName(date, CoreLang.F("The last day, {0}", date.Text));
            // The steppers are dimmed, not disabled, so taps still arrive; their handlers check
            // CanShorter and CanLonger themselves.
            shorter!.Opacity = e.CanShorter ? 1 : 0.4;
            longer!.Opacity = e.CanLonger ? 1 : 0.4;
            save!.Enabled = e.Changed;
            save.Busy = _store.Busy;
            cancel.Enabled = !_store.Busy;
        }

        async void Save()
        {
            EndChange e = Shown();
            if (_store.Busy || !e.Changed) return;
            // The value sent is e.Shown itself, not the one-less value used for the label.
            Task<bool> saving = _store.ChangeEndAsync(e.Shown);
            Refresh();
            if (await saving) _close();
            else { Refresh(); _toast(Failed); }
        }

        // Each step recomputes the state from the current pick and moves picked to its neighbour.
        // While a save is pending, the pick stays as it is.
        shorter = SheetPieces.Stepper(SheetPieces.MinusGlyph, CoreLang.T("A day shorter"), () =>
        {
            EndChange e = Shown();
            if (!e.CanShorter || _store.Busy) return;
            picked = e.Shorter;
            Refresh();
        });
        longer = SheetPieces.Stepper(ChallengesKit.AddGlyph, CoreLang.T("A day longer"), () =>
        {
            EndChange e = Shown();
            if (!e.CanLonger || _store.Busy) return;
            picked = e.Longer;
            Refresh();
        });
        save = new SheetKey(CoreLang.T("Save"), SheetKey.Look.Primary,
            onTap: Save,
            busyNote: CoreLang.T("Saving"));

        Grid pick = new() { ColumnSpacing = 14 };
        pick.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pick.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pick.Children.Add(shorter);
        Grid.SetColumn(date, 1);
        pick.Children.Add(date);
        Grid.SetColumn(longer, 2);
        pick.Children.Add(longer);

        StackPanel body = new() { Spacing = 8, Margin = new Thickness(0, 18, 0, 0) };
        body.Children.Add(SheetPieces.Well(pick, new Thickness(12)));
        body.Children.Add(line);
        // Refresh uses ! on shorter, longer and save, so it runs only after all three are
        // assigned.
        Refresh();

        View.Page(CoreLang.T("Change the end"), body,
            onClose: Back, onBack: Back, onPrimary: () => { Save(); return true; },
            keys: [cancel, save], initialFocus: longer);
    }

    // =====================================================================
    //   Ending it. One button, in words, and never a default.
    // =====================================================================

    private void EndIt()
    {
        if (Current() is not { } m) return;
        // The count may be null, and then the text speaks of everyone without a number.
        int? people = m.Challenge.People;
        string why = people is { } n
            ? CoreLang.F("It ends for all {0} people. Every run so far still counts, and nobody can join after.", ChallengeFormat.Number(n))
            : CoreLang.T("It ends for everyone. Every run so far still counts, and nobody can join after.");

        // Both keys are declared before either is built, so each tap handler can reach the other
        // key.
        SheetKey? end = null, keep = null;
        // Keep it going is the default, and it moves there as it is built.
        end = new SheetKey(CoreLang.T("End it"), SheetKey.Look.Danger,
            onTap: async () =>
            {
                if (_store.Busy) return;
                // This page sets the key states by hand after starting the request, rather than
                // through a Refresh.
                Task<bool> ending = _store.EndAsync();
                end!.Busy = true;
                // Keep is disabled while ending is pending, so nobody can step back to the menu
                // during the request.
                keep!.Enabled = false;
                if (await ending) _close();
                else { end.Busy = false; keep.Enabled = true; _toast(Failed); }
            },
            busyNote: CoreLang.T("Ending the challenge"));
        // Keep returns to the menu, unless a request is pending.
        keep = new SheetKey(CoreLang.T("Keep it going"), SheetKey.Look.Primary, onTap: () => { if (!_store.Busy) Back(); });

        TextBlock body = SheetPieces.Text(why);
        body.Margin = new Thickness(0, 10, 0, 0);
        // Close and the primary action both lead back to the menu, never to ending. Focus starts
        // on Keep, so only a deliberate tap on End it ends the challenge.
        View.Page(CoreLang.F("End {0} for everyone?", ChallengeFormat.KeepTogether(m.Challenge.Title)), body,
            onClose: () => { if (!_store.Busy) Back(); },
            onPrimary: () => { if (!_store.Busy) Back(); return true; },
            [end], [keep], initialFocus: keep);
    }

    // =====================================================================

    private void Back()
    {
        // While a request is pending, Back is ignored, so the page waiting on that request is not
        // replaced by the menu.
        if (_store.Busy) return;
        Manage();
    }

    /// <summary>Null, when the page has gone away under the sheet.</summary>
    private ChallengePageModel? Current()
    {
        ChallengePageModel? m = _model();
        // The sheet closes if the model is gone, is not the user's own, or can no longer invite.
        // Returning null tells each page method to stop drawing.
        if (m is null || !m.Mine || !m.CanInvite) { _close(); return null; }
        return m;
    }
}
