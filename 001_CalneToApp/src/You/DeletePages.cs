/*
 * The pages of deleting an account, shown in one sheet after the first "Delete your account?"
 * step: why are you leaving (a reason, with a reply and a way to stay or write for the reasons
 * that have one), the typed word ("delete") that opens the last page, and the last page with an
 * optional note and the button that deletes. That button runs LeavingModel.LeaveAsync with Leave
 * (the link's account deletion); a failure shows its message and leaves the page in place, and a
 * success ends through gone. Stay ends through stay; Keep my account after a reply ends through
 * stayed; Write to us records the write and opens mail through write.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;

namespace CalneTo.App.You;

/// <summary>The reason, typed-word and last pages of deleting the account.</summary>
internal sealed class DeletePages : UserControl
{
    private enum Step { Reason, Word, Last }

    private readonly LeavingModel _asking;
    private readonly EmberStage _stage;
    private readonly Action _stay;
    private readonly Func<Task> _stayed;
    private readonly Action _write;
    private readonly Action _gone;
    private Step _step = Step.Reason;

    /// <summary>The account deletion itself: null when done, else the message to show.</summary>
    public Func<Task<string?>> Leave { get; init; } = () => Task.FromResult<string?>(null);

    public DeletePages(LeavingModel asking, EmberStage stage, Action stay, Func<Task> stayed, Action write, Action gone)
    {
        (_asking, _stage, _stay, _stayed, _write, _gone) = (asking, stage, stay, stayed, write, gone);
        IsTabStop = false;
        Draw();
    }

    /// <summary>Builds the page the flow stands on.</summary>
    private void Draw()
    {
        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
        stack.Children.Add(new EmberView(96, _step == Step.Last ? EmberMood.Sad : EmberMood.Worried, _stage)
        { HorizontalAlignment = HorizontalAlignment.Center });
        switch (_step)
        {
            case Step.Reason: Reason(stack); break;
            case Step.Word: Word(stack); break;
            default: Last(stack); break;
        }
        Content = stack;
    }

    // Why are you leaving: one row per reason; the picked one shows its reply.
    private void Reason(StackPanel stack)
    {
        stack.Children.Add(Kit.Text(YouWords.Ask, "SXTitle"));
        var rows = new StackPanel { Spacing = 6 };
        foreach (var reason in Enum.GetValues<LeavingReason>())
        {
            var pick = new RadioButton
            {
                Content = YouWords.Label(reason), GroupName = "leaving", IsChecked = _asking.Reason == reason,
            };
            pick.Checked += (_, _) => { _asking.Reason = reason; Draw(); };
            rows.Children.Add(pick);
        }
        stack.Children.Add(rows);
        if (YouWords.Reply(_asking.Reason) is { } reply)
        {
            stack.Children.Add(SettingsKit.Note(reply.Helps));
            stack.Children.Add(Kit.Primary(YouWords.Stay, (_, _) => { _asking.Stay(LeavingVia.Stop); _ = _stayed(); }));
            stack.Children.Add(Kit.Secondary(YouWords.Write, (_, _) => { _asking.Wrote(); _write(); }));
        }
        var next = SettingsKit.SecondaryDanger(YouWords.Proceed, () => { _step = Step.Word; Draw(); }, small: false);
        next.IsEnabled = _asking.Reason is not null;
        stack.Children.Add(next);
        stack.Children.Add(SettingsKit.Quiet(YouWords.DeleteKeep, _stay));
    }

    // The typed word: Continue opens once the word is typed.
    private void Word(StackPanel stack)
    {
        stack.Children.Add(Kit.Text(YouWords.Plea, "SXTitle"));
        stack.Children.Add(Kit.Text($"{YouWords.TypeThis}: {YouWords.Word}", "SXBody", "SXText2Brush"));
        var box = new TextBox { PlaceholderText = YouWords.Placeholder, Text = _asking.Typed };
        AutomationProperties.SetName(box, YouWords.Field);
        var said = Kit.Text("", "SXCaption", "SXText2Brush");
        var next = SettingsKit.SecondaryDanger(YouWords.Proceed, () => { _step = Step.Last; Draw(); }, small: false);
        void Check()
        {
            var check = _asking.Check;
            said.Text = check.Done ? YouWords.Typed : check.Wrong ? YouWords.Mismatch : "";
            next.IsEnabled = check.Done;
        }
        box.TextChanged += (_, _) => { _asking.Typed = box.Text; Check(); };
        Check();
        stack.Children.Add(box);
        stack.Children.Add(said);
        stack.Children.Add(next);
        stack.Children.Add(SettingsKit.Quiet(YouWords.Back, () => { _step = Step.Reason; Draw(); }));
    }

    // The last page: an optional note, then the deletion.
    private void Last(StackPanel stack)
    {
        stack.Children.Add(Kit.Text(YouWords.Improve, "SXTitle"));
        var note = new TextBox
        {
            PlaceholderText = YouWords.NotePlaceholder, Text = _asking.Note,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96,
        };
        AutomationProperties.SetName(note, YouWords.NoteField);
        note.TextChanged += (_, _) => _asking.Note = note.Text;
        stack.Children.Add(note);
        if (_asking.Failed is { } failed) stack.Children.Add(Kit.Text(failed, "SXCaption", "SXCoralInkBrush"));
        var go = SettingsKit.SecondaryDanger(YouWords.Go, async () =>
        {
            if (_asking.Busy) return;
            Draw();
            if (await _asking.LeaveAsync(Leave)) _gone();
            else Draw();
        }, small: false);
        go.IsEnabled = !_asking.Busy;
        stack.Children.Add(go);
        stack.Children.Add(SettingsKit.Quiet(YouWords.DeleteKeep, _stay));
    }
}
