/*
 * Builds a sheet where someone types or pastes an invite code, sees what it finds, and then joins,
 * opens, retries or creates a challenge. A nearly invisible TextBox sits behind drawn boxes. Each
 * text change goes to JoinCodeModel through Paste or Typed. The model raises Changed, and Draw
 * then rebuilds the boxes, the area under them and the footer from the model's State and Phase. Go
 * is the one action behind both the main key and the page's submit, and it routes by lookup
 * result. The close, create and open callbacks all set a shared _closed flag, so open runs at most
 * once and never after leaving.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Challenges;
using CalneTo.Core.Languages;
using Windows.UI;
using static CalneTo.Core.Challenges.ChallengeFormat;

namespace CalneTo.App.Challenges
{
    /// A type-to-join form that accepts either the short code or the longer
    /// code it replaced. It looks one up before anyone joins, then lets them
    /// start on that challenge or go back. Every tap maps in JoinCodeModel;
    /// the sheet only draws what it says.
    ///
    /// The input is one real, near-invisible field behind the boxes; tapping
    /// the boxes focuses it.
    internal sealed class JoinCodeSheet
    {
        /// <summary>
        /// The sheet's root; the constructor fills it through Page with the body, the footer and
        /// the focus target.
        /// </summary>
        public ChallengeSheet View { get; } = new ChallengeSheet(
            Lang.T("Join a challenge"), cardWidth: 520);

        private readonly JoinCodeModel _model;
        /// <summary>
        /// Read once when the sheet is built; every date on the sheet is formatted in this zone.
        /// </summary>
        private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
        /// <summary>
        /// Wrapped versions of the caller's callbacks that mark the sheet closed before leaving.
        /// </summary>
        private readonly System.Action _close, _create;
        /// <summary>
        /// Wrapped open that does nothing once _closed is set.
        /// </summary>
        private readonly System.Action<string> _open;
        /// <summary>
        /// The only source of typed text; the boxes are drawn from the model's Code, not from this
        /// field.
        /// </summary>
        private readonly TextBox _field;
        /// <summary>
        /// Holds _boxesHost and _field in the same cell, so the field lies over the drawn boxes.
        /// </summary>
        private readonly Grid _boxes =
            new Grid { Height = 58 };
        private readonly Border _boxesHost = new Border();
        private readonly FrameworkElement _body;
        /// <summary>
        /// Content under the boxes, cleared and rebuilt for each state by Draw.
        /// </summary>
        private readonly StackPanel _below =
            new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        /// <summary>
        /// Cancel plus the main key, rebuilt on every Draw.
        /// </summary>
        private readonly StackPanel _foot =
            new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        /// <summary>
        /// _syncing is true only while Sync writes the field; _closed is set once any exit callback
        /// has run.
        /// </summary>
        private bool _syncing, _closed;

        public JoinCodeSheet(ChallengesStore store,
                             System.Func<ChallengeStreaks> streaks,
                             System.Action close,
                             System.Action create,
                             System.Action<string> open)
        {
            _model = new JoinCodeModel(store, streaks);
            // _closed is set before the caller's close runs, so a join that finishes later cannot
            // also call open.
            _close = () => { _closed = true; close(); };
            _create = () => { _closed = true; create(); };
            _open = id =>
            {
                // A second call, or a call after cancel or create, is dropped here.
                if (_closed) return;
                _closed = true;
                open(id);
            };

            // Upper casing means letters reach the model as capitals whether or not Shift was
            // held.
            _field = Kit.Field(new TextBox
            {
                Opacity = 0.01,
                Height = 58,
                CharacterCasing = CharacterCasing.Upper,
                AcceptsReturn = false,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MaxWidth = 360,
            });
            // Nothing on screen is the invite code, so it has to be named.
            AutomationProperties.SetName(_field,
                Lang.T("Invite code, 6 letters and numbers"));

            // Sync's own write also raises TextChanged; the _syncing check stops that echo from
            // going back into the model.
            _field.TextChanged += (_, _) =>
            {
                if (_syncing) return;
                string latest = _field.Text;
                // A paste is read whole; typing goes through the key by key rule.
                if (ChallengeCodes.IsPaste(latest)) _model.Paste(latest);
                else _model.Typed(latest);
                // Whatever the model keeps as Code replaces the raw text, so the field and the
                // boxes never disagree.
                Sync();
            };
            // The highlighted box depends on focus, so gaining or losing focus redraws the boxes.
            _field.GotFocus += (_, _) => DrawBoxes();
            _field.LostFocus += (_, _) => DrawBoxes();
            _model.Changed += Draw;
            // Unsubscribing on Unloaded stops the model from drawing into a sheet that is gone.
            View.Unloaded += (_, _) => _model.Changed -= Draw;

            _body = Body();
            // Submitting the page runs the same Go as the main key and always reports the submit
            // as handled.
            View.Page(Lang.T("Join a challenge"), _body, _close, () => { Go(); return true; }, foot: [_foot],
                margin: 24, initialFocus: _field);
            // The first draw shows the typing state before the model has changed.
            Draw();
        }

        /// <summary>
        /// Builds the fixed upper part once; later only _boxesHost's child and _below change.
        /// </summary>
        private FrameworkElement Body()
        {
            var stack = new StackPanel { Spacing = 0, Margin = new Thickness(0, 6, 0, 0) };

            var preview = new Border
            {
                Width = 84,
                Height = 52,
                CornerRadius = new CornerRadius(12),
                Background = ChallengesKit.B("SXBrandTintBrush"),
                BorderBrush = ChallengesKit.B("SXBrandBrush"),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "K7Q",
                    FontSize = 22,
                    FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"],
                    Foreground = ChallengesKit.B("SXBrandInkBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Screen readers skip the sample tile because it is decorative.
            AutomationProperties.SetAccessibilityView(preview, AccessibilityView.Raw);
            stack.Children.Add(preview);

            var title = Kit.Fredoka(Lang.T("Type the code"), 26, "SXTextBrush");
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(title);

            var note = SheetPieces.Text(
                Lang.T("6 letters and numbers, from the person who made it."),
                false, true);
            note.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(note);

            // The host goes in first and the field second, so the field is on top and receives
            // input.
            _boxes.Children.Add(_boxesHost);
            _boxes.Children.Add(_field);
            _boxes.Margin = new Thickness(0, 18, 0, 0);
            // A tap anywhere on the boxes moves focus into the hidden field.
            _boxes.Tapped += (_, _) => _field.Focus(FocusState.Pointer);
            stack.Children.Add(_boxes);

            // The polite live setting announces changes under the boxes, such as a result, without
            // interrupting speech.
            AutomationProperties.SetLiveSetting(_below, AutomationLiveSetting.Polite);
            stack.Children.Add(_below);
            return stack;
        }

        /// Hands a code that arrived from outside the field to the model.
        public void Paste(string text) => _model.Paste(text);

        /// <summary>
        /// Writes only when the field differs from the model. The caret goes to the end so the next
        /// key appends; for example, Code "K7Q" leaves the caret at 3.
        /// </summary>
        private void Sync()
        {
            if (_field.Text == _model.Code) return;
            _syncing = true;
            _field.Text = _model.Code;
            _field.SelectionStart = _model.Code.Length;
            _syncing = false;
        }

        /// <summary>
        /// True for results that can't be joined, which draws the boxes in their problem style.
        /// Offline and AlreadyIn do not count.
        /// </summary>
        private bool IsProblem => _model.State is JoinCodeState.Result
        {
            Lookup: Lookup.NotFound or Lookup.Ended or Lookup.Full or Lookup.LeftBefore
        };

        private void DrawBoxes()
        {
            // The index of the next empty box, given only while typing with the field focused and
            // fewer than 6 characters. For example, "K7Q" gives 3. A full code or an unfocused
            // field gives null, so no box is highlighted.
            int? focused = _model.State is JoinCodeState.Typing && _field.FocusState != FocusState.Unfocused &&
                           _model.Code.Length < ChallengeCodesView.Length ? _model.Code.Length : null;
            _boxesHost.Child = SheetPieces.CodeBoxes(_model.Code, IsProblem, focused, 44);
        }

        private void Draw()
        {
            Sync();
            // Input is locked while the model is busy, so the code can't change during a join.
            _field.IsReadOnly = _model.Busy;
            DrawBoxes();

            // Records whether a footer key had focus before the footer is rebuilt, so focus can
            // move to the new main key instead of being lost.
            bool had = _foot.Children.OfType<Control>().Any(c => c.FocusState != FocusState.Unfocused);
            _below.Children.Clear();
            switch (_model.State)
            {
                case JoinCodeState.Typing:
                    // A clipboard read that gives nothing back leaves the code
                    // as it is.
                    _below.Children.Add(new SheetKey(Lang.T("Paste"), SheetKey.Look.Quiet,
                        async () =>
                        {
                            string text = await SheetPieces.PasteAsync();
                            if (text != null) _model.Paste(text);
                            // Focus returns to the field after pasting, so typing can go on from
                            // the keyboard.
                            _field.Focus(FocusState.Programmatic);
                        }, glyph: SheetPieces.PasteGlyph) { HorizontalAlignment = HorizontalAlignment.Center });

                    // Points people with a share link or an old long ID at the
                    // same field.
                    var waysIn = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 14, 0, 0),
                    };
                    waysIn.Children.Add(ShopKit.Glyph(SheetPieces.LinkGlyph, 15, ChallengesKit.B("SXText3Brush")));
                    waysIn.Children.Add(SheetPieces.Text(
                        Lang.T("Got a link instead? Paste it here. Old long IDs work too."),
                        true, false));
                    _below.Children.Add(waysIn);
                    break;

                case JoinCodeState.Checking:
                    _below.Children.Add(SheetPieces.Text(Lang.T("Looking for it…"), true, true));
                    break;

                // The lookup is taken from the result state and handed to Result for drawing.
                case JoinCodeState.Result { Lookup: var result }:
                    _below.Children.Add(Result(result));
                    break;
            }

            _foot.Children.Clear();
            // Cancel is always present, whatever the state.
            _foot.Children.Add(new SheetKey(Lang.T("Cancel"), SheetKey.Look.Quiet, _close));
            var main = MainKey();
            _foot.Children.Add(main);
            if (had) main.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Turns each lookup into the content under the boxes. Lookups with no case of their own,
        /// NotFound included, fall to the not-found message.
        /// </summary>
        private FrameworkElement Result(Lookup lookup)
        {
            switch (lookup)
            {
                case Lookup.Found found:
                    ChallengePageModel model = ChallengePageLogic.Model(found.Facts, _zone);
                    var result = new StackPanel { Spacing = 12 };

                    var ready = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            ShopKit.Glyph(ChallengesKit.CheckGlyph, 14,
                                          ChallengesKit.B("SXLeafInkBrush")),
                            ChallengesKit.Words(Lang.T("Found it"), 15,
                                                FontWeights.Black, "SXLeafInkBrush"),
                        },
                    };
                    result.Children.Add(ready);
                    result.Children.Add(Preview(model));
                    // After a failed join the retry message replaces the start note, while the
                    // challenge preview stays.
                    if (_model.Phase == JoinPhase.Failed)
                    {
                        var failed = ChallengesKit.Words(
                            Lang.T("That didn’t go through. Try again."),
                            14, FontWeights.ExtraBold, "SXCoralInkBrush", true);
                        failed.HorizontalAlignment = HorizontalAlignment.Center;
                        result.Children.Add(failed);
                    }
                    else
                    {
                        result.Children.Add(SheetPieces.Text(Note(model), true, true));
                    }
                    return result;

                case Lookup.Ended ended:
                    // MonthDay receives End - 1, so the text names the day before End.
                    return SheetPieces.Problem(Lang.F("{0} ended on {1}", ended.Title, MonthDay(ended.End - 1, _zone)),
                        Lang.T("Want to start one with the same people? Create a new challenge and share the code."));

                case Lookup.Full full:
                    // Without a creator name, the text drops the suggestion to ask them.
                    return SheetPieces.Problem(Lang.F("{0} is full", full.Title), full.Creator != null
                        ? Lang.F("It’s capped at {0} people. Ask {1} to raise it, or start your own.",
                                 full.Cap, full.Creator)
                        : Lang.F("It’s capped at {0} people. Start your own instead.", full.Cap));

                case Lookup.LeftBefore before:
                    return SheetPieces.Problem(Lang.T("You left this one"), before.Creator != null
                        ? Lang.F("It’s closed now. Ask {0} for a new one, or start your own.", before.Creator)
                        : Lang.T("It’s closed now. Start your own instead."));

                // Drawn as a positive line rather than a problem; the main key then offers to open
                // the challenge.
                case Lookup.AlreadyIn:
                    return new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            ShopKit.Glyph(ChallengesKit.CheckGlyph, 14,
                                          ChallengesKit.B("SXLeafInkBrush")),
                            ChallengesKit.Words(Lang.T("You’re already in this one."),
                                                15, FontWeights.Black, "SXLeafInkBrush"),
                        },
                    };

                // The main key becomes Try again, which Go turns into a Retry.
                case Lookup.Offline:
                    return SheetPieces.Problem(Lang.T("You’re offline"),
                        Lang.T("CalneTo can’t look the code up without a connection. Try again when you’re back."));

                // The main key stays disabled for NotFound, so only editing the code moves things
                // on.
                default:
                    return SheetPieces.Problem(Lang.T("No challenge with that code"),
                        Lang.T("Check the letters with the person who sent it. O and 0 never both appear in a code."));
            }
        }

        /// <summary>
        /// An upcoming challenge gets its Day 1 date. Otherwise the start date is shown, plus
        /// either the current streak or a note that the streak counts from joining.
        /// </summary>
        private string Note(ChallengePageModel model)
        {
            if (model.Stage is Stage.Upcoming) return Lang.F("Day 1 is {0}. You start standing.",
                WeekdayDate(model.Challenge.Start, _zone));
            string started = MonthDay(model.Challenge.Start, _zone);
            // For example, StreakDay 5 gives the "every day counts" sentence with Days(5); a null
            // or 0 streak gives the from-join sentence.
            return model.StreakDay is { } day and > 0
                ? Lang.F("It started {0}. You’re {1} clean, so every day counts for you.", started, Days(day))
                : Lang.F("It started {0}. Your clean streak counts from the day you join.", started);
        }

        /// The challenge the code found: its tile and title, when it runs,
        /// who made it and how many are already in.
        private FrameworkElement Preview(ChallengePageModel model)
        {
            var challenge = model.Challenge;
            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = ChallengesKit.Tile(challenge.Official, challenge.Hue, 52);
            badge.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(badge);

            var text = new StackPanel { Spacing = 4 };
            var title = Kit.Fredoka(KeepTogether(challenge.Title), 22, "SXTextBrush");
            title.TextWrapping = TextWrapping.Wrap;
            text.Children.Add(title);

            // An upcoming challenge uses Soon's word for InDays, lowercased, when there is one,
            // and the weekday date otherwise. An active one shows its current day out of
            // model.Days. Any other stage shows the total length.
            string line = model.Stage switch
            {
                Stage.Upcoming u => Soon(u.InDays)?.ToLowerInvariant()
                    is string word ? Lang.F("Starts {0}", word)
                    : Lang.F("Starts {0}", WeekdayDate(challenge.Start, _zone)),
                Stage.Active a => Lang.F("Day {0} of {1}", a.Day, model.Days),
                _ => Days(model.Days)
            };
            // The creator is added after a middle dot, only when one is known.
            if (challenge.Creator is { } maker) line += " · " + Lang.F("{0} made it", maker);
            text.Children.Add(ChallengesKit.Words(line, 14, FontWeights.ExtraBold, "SXText2Brush", true));

            // The people row appears only when a count is known. At most the first four faces are
            // drawn, and a count of 1 uses the singular text.
            if (model.People is { } count)
            {
                var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                if (model.Members is { Count: > 0 } members)
                    who.Children.Add(ChallengesKit.Faces([.. members.Take(4)
                                                                 .Select(x => x.Face)], 26,
                                                         4));
                var caption = ChallengesKit.Words(
                    count == 1 ? Lang.T("1 in") : Lang.F("{0} in", Number(count)),
                    13, FontWeights.ExtraBold, "SXText3Brush");
                caption.VerticalAlignment = VerticalAlignment.Center;
                who.Children.Add(caption);
                text.Children.Add(who);
            }

            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            var card = ChallengesKit.Surface(row, new Thickness(16),
                                             20);
            // Title and summary line become one name, so a screen reader reads the card as a
            // single item.
            AutomationProperties.SetName(card, challenge.Title + ", " + line);
            return card;
        }

        /// <summary>
        /// A found challenge gets the join key, which shows the join phase. Every other state gets
        /// a primary key whose label follows the lookup.
        /// </summary>
        private FrameworkElement MainKey()
        {
            if (_model.State is JoinCodeState.Result { Lookup: Lookup.Found found })
                return ChallengesKit.JoinKey(
                    Lang.F("Join {0}", KeepTogether(found.Facts.Challenge.Title)), _model.Phase, Go, true);

            string label = _model.State is JoinCodeState.Result result
                ? result.Lookup switch
                {
                    Lookup.Ended or Lookup.Full or Lookup.LeftBefore => Lang.T("Create a challenge"),
                    Lookup.AlreadyIn => Lang.T("Open it"),
                    Lookup.Offline => Lang.T("Try again"),
                    _ => Lang.T("Join"),
                }
                : Lang.T("Join");
            // Enabled only for results other than NotFound. For example, Typing and Checking give
            // a disabled "Join".
            bool enabled = _model.State is JoinCodeState.Result { Lookup: not Lookup.NotFound };
            return new SheetKey(label, SheetKey.Look.Primary, Go) { Enabled = enabled };
        }

        /// <summary>
        /// Shared by the main key and the page's submit. Submit can reach here even while the main
        /// key is disabled.
        /// </summary>
        private void Go()
        {
            // Anything short of a result goes back to the lookup.
            if (_model.State is not JoinCodeState.Result result)
            {
                _model.Retry();
                return;
            }
            switch (result)
            {
                case { Lookup: Lookup.Found found }:
                    // The guarded open is passed along, so a successful join opens the challenge
                    // unless the sheet has already closed. The call is not awaited here.
                    _model.JoinAsync(found.Facts.Challenge.Id, _open);
                    break;
                case { Lookup: Lookup.AlreadyIn id }:
                    // Already a member, so the challenge opens without joining.
                    _open(id.Id);
                    break;
                // Challenges that can't be joined lead to creating a new one.
                case { Lookup: Lookup.Ended or Lookup.Full or Lookup.LeftBefore }:
                    _create();
                    break;
                default:
                    // Offline and NotFound both go back to the lookup.
                    _model.Retry();
                    break;
            }
        }
    }
}
