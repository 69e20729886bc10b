/*
 * Opens the uninstall lock with the lock card: the camera reads the card, the read is judged
 * against the lock's opener, and a matching card is sent as the proof. The sheet then shows the
 * open page, the answer's callout under the scanner, or the no-card page that offers support's
 * code or a mail to support. Every change sets a field and redraws the whole sheet through Body.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Protect;
using CalneTo.App.Protect.Card;
using CalneTo.App.Shell;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet
{
    /// <summary>The open-with-card sheet's state; Body draws it.</summary>
    private sealed class OpenCardLockFlow
    {
        public SleepSheet sheet;
        public Action close;
        /// <summary>Reads the lock's opener from the live policy each time; null when there is none.</summary>
        public Func<LockOpener?> opener;
        /// <summary>Sends the proof and says what it did.</summary>
        public Func<string, Task<ProofAnswer>> open;
        public OpenCardPage page;
        /// <summary>Decides whether the no-card page offers useCode or writeToSupport.</summary>
        public bool codes;
        public Action useCode;
        public Action writeToSupport;
        /// <summary>null until an answer came back.</summary>
        public ProofAnswer? answer;
        /// <summary>The buttons beside the scanner, disabled together while a proof is out.</summary>
        public List<Button> others;
        bool busy;
        bool gone;

        /// <summary>
        /// An Opened answer shows the done page with a single Done button. Otherwise the page
        /// follows page: the scanner with any callout, or the no-card help.
        /// </summary>
        public void Body()
        {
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
            if (page == OpenCardPage.NoCard)
            {
                ShowNoCard();
                return;
            }
            var body = new StackPanel { Spacing = 16 };
            if (busy)
            {
                var opening = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 120,
                };
                opening.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                var label = Kit.Text(KeyLockWords.OpenTitle, "SXLabel", "SXText2Brush");
                label.VerticalAlignment = VerticalAlignment.Center;
                opening.Children.Add(label);
                body.Children.Add(opening);
            }
            else
            {
                // The read is judged against the opener as it stands now; a match is sent once.
                body.Children.Add(new CardScannerBox(
                    text => opener() is { } lockOpener ? CardLockModel.OpenVerdict(text, lockOpener) : ScanVerdict.Wrong(KeyLockWords.NotAnswering),
                    read => Submit(CardLockModel.Proof(read)), 300));
            }
            if (CardWords.Callout(answer) is { } said) body.Children.Add(SleepKit.Callout(said));
            var noCard = LockKit.Link(CardWords.NoCard, () =>
            {
                page = OpenCardPage.NoCard;
                Body();
            });
            noCard.VerticalAlignment = VerticalAlignment.Center;
            var keep = SleepKit.Secondary(KeyLockWords.KeepItLocked, close);
            others.Clear();
            others.Add(noCard);
            others.Add(keep);
            foreach (var button in others) button.IsEnabled = !busy;
            sheet.Fill(KeyLockWords.OpenTitle, CardWords.OpenCardLine, null, null, false,
                [body], others, busy ? () => { } : close);
        }

        /// <summary>Sends the proof; the answer is drawn unless the sheet has gone meanwhile.</summary>
        async void Submit(string proof)
        {
            if (busy) return;
            busy = true;
            answer = null;
            Body();
            var said = await open(proof);
            busy = false;
            if (gone) return;
            answer = said;
            Body();
        }

        /// <summary>No card: support's code or a mail to support, and the way back to the camera.</summary>
        void ShowNoCard()
        {
            var card = SupportCard(codes, useCode, writeToSupport);
            var back = SleepKit.Secondary(CardWords.BackToCamera, () =>
            {
                page = OpenCardPage.Open;
                Body();
            });
            sheet.Fill(CardWords.NoCard, KeyLockWords.CantReset, null, null, false,
                [card], [back, SleepKit.Secondary(KeyLockWords.Close, close)], close);
        }

        /// <summary>A sheet taken off screen takes no late answer.</summary>
        public void OnUnloaded(object sender, RoutedEventArgs e) => gone = true;
    }
}
