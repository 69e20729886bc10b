/*
 * Two nested state holders drive a sheet that is rebuilt completely on each change. Each Render
 * reads the current fields and calls sheet.Fill with new content, so every handler changes state
 * first and then calls Render. KeyMaking waits for a generated key, then steps through Save,
 * TypeBack and a last look, where a hold gesture passes the opener to seal and closes only when
 * seal returns null. KeyOpening turns the typed text into a proof and hands it to Submit, then
 * shows success, an error callout, or a lost-key page. One TextBox, field, is reused across every
 * render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Protect;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.Core.Journey;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using Kit = CalneTo.App.Shell.Kit;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet : Microsoft.UI.Xaml.Controls.Grid
{
    private sealed partial class KeyMaking
    {
        public SleepSheet sheet;
        public Action close;
        /// <summary>Puts the made opener into the policy; null back means it locked.</summary>
        public Func<LockOpener, Task<string>> seal;
        /// <summary>When set, makes the field's text from the new key (for a sheet reopened on TypeBack).</summary>
        public Func<string, string> fill;
        public KeyStep step;
        public bool copied, shared;
        /// <summary>The one field reused across every render.</summary>
        public TextBox field;
        /// <summary>The key as shown and the opener made with it; both null until OnMake has run.</summary>
        public string? shown;
        public LockOpener? opener;
        /// <summary>True while seal runs.</summary>
        public bool busy;
        /// <summary>What the last seal said went wrong, or null.</summary>
        public string? problem;

        /// <summary>
        /// Detaches the reused field from the panel the previous render put it in, because a XAML
        /// element can have only one parent. Until OnMake has set both shown and opener, only a
        /// spinner and Cancel appear. After that the page follows step, and any value other than
        /// Save or TypeBack shows the last look.
        /// </summary>
        internal void Render()
        {
            (field.Parent as Panel)?.Children.Remove(field);
            if (shown == null || opener == null)
            {
                var making = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 120,
                };
                making.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                var label = Kit.Text(KeyLockWords.Making, "SXLabel", "SXText2Brush");
                label.VerticalAlignment = VerticalAlignment.Center;
                making.Children.Add(label);
                sheet.Fill(KeyLockWords.SaveKey, null, KeyLockWords.StepOf(1, 2), null, false,
                    [making], [SleepKit.Secondary(KeyLockWords.Cancel, close)], close);
                return;
            }
            switch (step)
            {
                case KeyStep.Save:
                    ShowSave(shown);
                    return;
                case KeyStep.TypeBack:
                    ShowTypeBack(shown);
                    return;
                default:
                    ShowLastLook(opener);
                    return;
            }
        }

        /// <summary>
        /// Copy and Share each change a flag and re-render, so the copy button's label and the
        /// Saved it button's enabled state follow the flags. Share sets shared only when ShareKey
        /// returns true, but it re-renders either way.
        /// </summary>
        internal void ShowSave(string key)
        {
            var copy = new Button
            {
                Style = (Style)Application.Current.Resources["SXSecondaryButton"],
                Content = IconWords(copied ? "\uE73E" : "\uE8C8", copied ? KeyLockWords.Copied : KeyLockWords.Copy),
            };
            // The button's content is an icon plus words, so the accessible name is set on its own
            // and tracks the same copied flag.
            AutomationProperties.SetName(copy, copied ? KeyLockWords.Copied : KeyLockWords.Copy);
            copy.Click += (_, _) =>
            {
                CopyKey(key);
                copied = true;
                Render();
            };
            var share = new Button
            {
                Style = (Style)Application.Current.Resources["SXSecondaryButton"],
                Content = IconWords("\uE72D", KeyLockWords.Share),
            };
            AutomationProperties.SetName(share, KeyLockWords.Share);
            share.Click += (_, _) =>
            {
                if (ShareKey(sheet, key)) shared = true;
                Render();
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            actions.Children.Add(copy);
            actions.Children.Add(share);
            var savedIt = SleepKit.Primary(KeyLockWords.SavedIt, SavedIt);
            // Saved it stays disabled until KeyLockModel.CanGoOn accepts the pair of flags, for
            // example after a successful copy.
            savedIt.IsEnabled = KeyLockModel.CanGoOn(copied, shared);
            sheet.Fill(KeyLockWords.SaveKey, KeyLockWords.SaveKeyLine, KeyLockWords.StepOf(1, 2), null, false,
                [
                    LockKit.KeyFace(key, false, 34),
                    actions,
                    SleepKit.Callout(new SleepCallout(KeyLockWords.LoseIt + ". " + KeyLockWords.LoseItLine, CalloutHue.Sun, SleepGlyph.Alert)),
                ],
                [SleepKit.Secondary(KeyLockWords.Cancel, close), savedIt], close);
        }

        /// <summary>
        /// Checks CanGoOn again instead of relying on the button being disabled, so the step
        /// advances only under the same rule.
        /// </summary>
        internal void SavedIt()
        {
            if (!KeyLockModel.CanGoOn(copied, shared)) return;
            step = KeyStep.TypeBack;
            Render();
        }

        /// <summary>
        /// The field's Tag carries two callbacks: Check for edits and GoOn for submitting. Both
        /// close over this key and over the said panel for this render, and that panel collects the
        /// verdict lines.
        /// </summary>
        internal void ShowTypeBack(string key)
        {
            var said = new StackPanel { Spacing = 8 };
            var next = SleepKit.Primary(KeyLockWords.Next, GoOn);
            field.Tag = new KeyFieldHooks(Check, GoOn);
            // Runs once before Fill so text already in the field is judged at once and Next starts
            // in the right state. That text can come from the fill delegate in OnMake or be left
            // over from a visit to Save.
            Check();
            sheet.Fill(KeyLockWords.TypeBackTitle, KeyLockWords.TypeBackLine, KeyLockWords.StepOf(2, 2), null, false,
                [field, said],
                [
                    SleepKit.Secondary(KeyLockWords.Back, () =>
                    {
                        step = KeyStep.Save;
                        Render();
                    }),
                    SleepKit.Secondary(KeyLockWords.Cancel, close),
                    next,
                ], close);
            // Focus is taken and the caret moved to the end so typing continues after any existing
            // text.
            field.Focus(FocusState.Programmatic);
            field.SelectionStart = field.Text.Length;

            void GoOn()
            {
                // Checks the text again because the submit hook in the field's Tag can fire while
                // Next is disabled.
                if (KeyLockModel.Check(field.Text, key) != TypeBack.Match) return;
                step = KeyStep.LastLook;
                Render();
            }

            void Check()
            {
                var t = KeyLockModel.Check(field.Text, key);
                // Maps the result to a three-state mark: Match gives true, Mismatch gives false, and
                // any other result gives null, the neutral state.
                LockKit.Mark(field, t == TypeBack.Match ? true : t == TypeBack.Mismatch ? false : (bool?)null);
                said.Children.Clear();
                if (t == TypeBack.Match) said.Children.Add(Verdict("\uEC61", KeyLockWords.KeyMatches, "SXLeafInkBrush"));
                else if (t == TypeBack.Mismatch) said.Children.Add(Verdict("\uE783", KeyLockWords.KeyMismatch, "SXCoralInkBrush"));
                // The lenient-input hint is always shown. It turns coral only when HasLookalikes
                // finds such characters in the current text.
                said.Children.Add(Kit.Text(KeyLockWords.KeyLenient, "SXCaption",
                    KeyLockModel.HasLookalikes(field.Text) ? "SXCoralInkBrush" : "SXText3Brush"));
                next.IsEnabled = t == TypeBack.Match;
            }
        }

        /// <summary>
        /// While busy, the hold bar is replaced by a spinner, Back and Not now are disabled, and
        /// the sheet's last Fill argument becomes a no-op instead of close, so nothing here closes
        /// the sheet while seal is running.
        /// </summary>
        internal void ShowLastLook(LockOpener made)
        {
            var head = new Grid { ColumnSpacing = 16 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.Children.Add(new EmberView(72, EmberMood.Firm, EmberStage.Flicker, EmberPose.Idle, EmberWear.None, false, 1, false)
            {
                VerticalAlignment = VerticalAlignment.Center,
            });
            var title = Kit.Stack(2,
            [
                Kit.Text(KeyLockWords.LastLook.ToUpperInvariant(), "SXOverline", "SXBrandInkBrush"),
                Kit.Text(KeyLockWords.LockWithYourKey, "SXTitle", "SXTextBrush"),
            ]);
            title.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(title, 1);
            head.Children.Add(title);
            var rows = Kit.Stack(12,
            [
                Row("\uE74D", "SXCoralTintBrush", "SXCoralInkBrush", KeyLockWords.RowRemove, KeyLockWords.RowRemoveLine),
                Row("\uEA18", "SXBrandTintBrush", "SXBrandInkBrush", KeyLockWords.RowBlocker, KeyLockWords.RowBlockerLine),
                Row("\uE8D7", "SXSkyTintBrush", "SXSkyInkBrush", KeyLockWords.RowOnlyKey, KeyLockWords.RowLost),
            ]);
            var parts = new List<UIElement> { head, rows };
            if (busy)
            {
                var locking = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, MinHeight = CodeBoxHeight,
                };
                locking.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                var label = Kit.Text(LockWords.Locking, "SXLabel", "SXText2Brush");
                label.VerticalAlignment = VerticalAlignment.Center;
                locking.Children.Add(label);
                parts.Add(locking);
            }
            else
            {
                // The busy guard stops a second hold from starting while a seal is running.
                // Clearing problem and rendering first shows the spinner. A null result from seal
                // means success: the copied key is cleared and the sheet closes. Any other value
                // is kept as problem, and the next render shows it in an error callout with the
                // hold bar back.
                var hold = new HoldBar(LockWords.HoldToLock, LockWords.KeepHolding, LockWords.HoldToLock, async () =>
                {
                    if (busy) return;
                    busy = true;
                    problem = null;
                    Render();
                    var failed = await seal(made);
                    // busy is reset before either branch, so after a failure the hold bar, Back
                    // and Not now become usable again.
                    busy = false;
                    if (failed == null)
                    {
                        await ClearCopiedKeyAsync(shown);
                        close();
                        return;
                    }
                    problem = failed;
                    Render();
                }, null, false);
                var line = Kit.Text(LockWords.HoldLine, "SXCaption", "SXText3Brush");
                line.HorizontalAlignment = HorizontalAlignment.Center;
                parts.Add(Kit.Stack(6, [hold, line]));
            }
            if (problem != null)
                parts.Add(SleepKit.Callout(new SleepCallout(problem, CalloutHue.Coral, SleepGlyph.Alert)));
            var back = SleepKit.Secondary(KeyLockWords.Back, BackToTypeBack);
            var notNow = SleepKit.Secondary(LockWords.NotNow, close);
            // Back and Not now are enabled or disabled together, both from the same busy flag.
            back.IsEnabled = notNow.IsEnabled = !busy;
            sheet.Fill(KeyLockWords.LockWithYourKey, null, null, null, false, parts, [back, notNow],
                busy ? () => { } : close);
            HideHead(sheet);
        }

        internal void BackToTypeBack()
        {
            step = KeyStep.TypeBack;
            Render();
        }

        /// <summary>
        /// This is an async void event handler. It returns at once if shown is already set. Key
        /// generation runs on a worker thread through Task.Run with the current time and 100000.
        /// The await resumes on the UI thread, and only then are the fields set and the page
        /// rendered.
        /// </summary>
        internal async void OnMake(object sender, RoutedEventArgs e)
        {
            if (shown != null) return;
            var now = DateTimeOffset.Now;
            var (key, made) = await Task.Run(() => LockSecret.MakeKey(now, 100000));
            shown = key;
            opener = made;
            // When a fill delegate is present, it produces text from the new key for the field.
            if (fill != null) field.Text = fill(shown);
            Render();
        }
    }

    /// <summary>The no-key and no-card help: support's code when codes, else a mail to support.</summary>
    private static Border SupportCard(bool codes, Action useCode, Action writeToSupport)
    {
        var tile = SleepKit.IconTile("\uE897", SleepKit.Hue.Sky);
        tile.VerticalAlignment = VerticalAlignment.Top;
        var words = Kit.Stack(2,
        [
            Kit.Text(KeyLockWords.SupportTitle, "SXLabel", "SXTextBrush"),
            Kit.Text(KeyLockWords.SupportLine, "SXBody", "SXText3Brush"),
        ]);
        // Only one help action is offered, picked by codes.
        var help = codes
            ? SleepKit.Secondary(KeyLockWords.UseCode, useCode)
            : SleepKit.Secondary(LockWords.WriteToSupport, writeToSupport);
        help.VerticalAlignment = VerticalAlignment.Top;
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(tile);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Grid.SetColumn(help, 2);
        row.Children.Add(help);
        var card = new Border
        {
            Background = SleepKit.B("SXSunkBrush"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16), Child = row,
        };
        return card;
    }

    private sealed partial class KeyOpening
    {
        /// <summary>
        /// Set by TryOpen before Submit. While it is true, further attempts are ignored and the
        /// field, links and buttons are disabled.
        /// </summary>
        public bool busy;
        public TextBox field;
        public Func<string, Task<ProofAnswer>> open;
        /// <summary>
        /// null means no verdict yet. Opened switches the sheet to the success page, and Wrong
        /// marks the field and lets KeyLockWords.Callout add a message.
        /// </summary>
        public ProofAnswer? answer;
        public SleepSheet sheet;
        public Action close;
        public OpenKeyPage page;
        /// <summary>
        /// Kept so OnTyped can update the Open button without a full Render. It is replaced on
        /// every render of the open page.
        /// </summary>
        public Button? go;
        /// <summary>
        /// Decides whether the lost-key card offers useCode or writeToSupport.
        /// </summary>
        public bool codes;
        public Action useCode;
        public Action writeToSupport;

        /// <summary>
        /// KeyLockModel.Proof returns null for text it cannot use, and then nothing happens.
        /// Otherwise busy is set and the page re-rendered before Submit runs, so the spinner and
        /// disabled controls show during the attempt.
        /// </summary>
        internal void TryOpen()
        {
            if (busy) return;
            var proof = KeyLockModel.Proof(field.Text);
            if (proof == null) return;
            busy = true;
            Render();
            Submit(proof);
        }

        /// <summary>
        /// Hands the proof to open and shows what came back. busy is cleared first, so the next
        /// Render enables the field and buttons again.
        /// </summary>
        internal async void Submit(string proof)
        {
            var said = await open(proof);
            busy = false;
            answer = said;
            Render();
        }

        internal void Render()
        {
            (field.Parent as Panel)?.Children.Remove(field);
            // An Opened answer comes before page and busy, so success always shows the done page
            // with a single Done button.
            if (answer == ProofAnswer.Opened)
            {
                var done = new Border
                {
                    Width = CodeBoxHeight, Height = CodeBoxHeight, CornerRadius = new CornerRadius(28),
                    Background = SleepKit.B("SXLeafTintBrush"), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = SleepKit.Glyph("\uE785", 24, SleepKit.B("SXLeafInkBrush"), true),
                };
                sheet.Fill(KeyLockWords.OpenTitle, KeyLockWords.Opened, null, done, false,
                    [], [SleepKit.Primary(KeyLockWords.Done, close)], close);
                return;
            }
            if (page == OpenKeyPage.LostKey)
            {
                ShowLostKey();
                return;
            }
            field.IsEnabled = !busy;
            // Only a Wrong answer marks the field as bad. Every other state leaves it neutral.
            LockKit.Mark(field, answer == ProofAnswer.Wrong ? false : (bool?)null);
            field.Tag = new KeyFieldHooks(OnTyped, TryOpen);
            var body = new StackPanel { Spacing = 16 };
            body.Children.Add(field);
            var said = KeyLockWords.Callout(answer);
            if (said != null)
            {
                var callout = SleepKit.Callout(said);
                // The tag lets OnTyped find this callout at index 1 of body, right after the
                // field, and remove only it.
                callout.Tag = "answer";
                body.Children.Add(callout);
            }
            body.Children.Add(SleepKit.Callout(new SleepCallout(KeyLockWords.OnlyTheLock + ". " + KeyLockWords.OnlyTheLockLine, CalloutHue.Brand, SleepGlyph.Alert)));
            var lost = LockKit.Link(KeyLockWords.LostKey, () =>
            {
                page = OpenKeyPage.LostKey;
                Render();
            });
            lost.VerticalAlignment = VerticalAlignment.Center;
            lost.IsEnabled = !busy;
            var keep = SleepKit.Secondary(KeyLockWords.KeepItLocked, close);
            keep.IsEnabled = !busy;
            go = SleepKit.Primary(KeyLockWords.OpenTitle, TryOpen);
            if (busy)
            {
                var opening = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                opening.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = SleepKit.B("SXOnBrandBrush") });
                opening.Children.Add(new TextBlock { Text = KeyLockWords.OpenTitle, VerticalAlignment = VerticalAlignment.Center });
                go.Content = opening;
                AutomationProperties.SetName(go, KeyLockWords.OpenTitle);
            }
            // The Open button needs both: no attempt running and text that Proof accepts.
            go.IsEnabled = !busy && KeyLockModel.Proof(field.Text) != null;
            sheet.Fill(KeyLockWords.OpenTitle, KeyLockWords.OpenKeyLine, null, null, false,
                [body], [lost, keep, go], busy ? () => { } : close);
            // Focus is left alone while busy because the field is disabled then.
            if (!busy)
            {
                field.Focus(FocusState.Programmatic);
                field.SelectionStart = field.Text.Length;
            }
        }

        /// <summary>
        /// Runs on every edit. After a Wrong answer, the first edit clears the verdict, resets the
        /// mark, and removes the tagged callout in place. The tag check keeps the info callout from
        /// being removed when no answer callout exists. The Open button's state is then updated to
        /// match the new text.
        /// </summary>
        internal void OnTyped()
        {
            if (answer == ProofAnswer.Wrong)
            {
                answer = null;
                LockKit.Mark(field, null);
                if (field.Parent is Panel panel && panel.Children.Count > 1
                    && panel.Children[1] is FrameworkElement said && said.Tag as string == "answer")
                    panel.Children.RemoveAt(1);
            }
            if (go != null) go.IsEnabled = !busy && KeyLockModel.Proof(field.Text) != null;
        }

        internal void ShowLostKey()
        {
            var card = SupportCard(codes, useCode, writeToSupport);
            // Back resets page to Open, and the render that follows rebuilds the key entry with
            // the typed text and any earlier answer still in place.
            var back = SleepKit.Secondary(KeyLockWords.BackToKey, () =>
            {
                page = OpenKeyPage.Open;
                Render();
            });
            sheet.Fill(KeyLockWords.LostKey, KeyLockWords.CantReset, null, null, false,
                [card], [back, SleepKit.Secondary(KeyLockWords.Close, close)], close);
        }
    }
}
