/*
 * Grades the page from the adult blocker row first, then looks for the first row in order whose
 * mark needs doing. It returns one title, line, tone and optional action. ActionTitle turns that
 * action into button wording through TitleOf, which ProtectTop also calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Protect
{
    // The one summary sentence under the hero, from the rows the page is showing.
    public sealed record ProtectSummary(string Title, string Line, SummaryTone Tone,
        SummaryAction? Action = null)
    {
        public string ActionTitle => TitleOf(Action);

        /// <summary>
        /// A null action, or any action not listed, gives a null title.
        /// </summary>
        public static string TitleOf(SummaryAction? action) => action switch
        {
            SummaryAction.TurnOn => ProtectWords.TurnOn,
            SummaryAction.Fix => ProtectWords.FixIt,
            SummaryAction.SetUp => ProtectWords.SetUp,
            _ => null,
        };

        public static ProtectSummary Of(IReadOnlyList<ProtectSection> sections) =>
            Of(sections.SelectMany(s => s.Rows));

        public static ProtectSummary Of(IEnumerable<ProtectRow> all)
        {
            // Materialised once so the two FirstOrDefault scans below don't enumerate the caller's
            // sequence twice.
            var rows = all.ToList();
            // Nothing read yet (or not connected): checking, never a guessed grade.
            var blocker = rows.FirstOrDefault(r => r.Id == ProtectRowId.AdultBlocker)?.Mark;
            if (blocker == null || blocker.Kind is MarkKind.Checking or MarkKind.NotConnected)
                return new ProtectSummary(ProtectWords.Checking,
                    ProtectWords.CheckingLine, SummaryTone.Checking);

            if (blocker.Kind == MarkKind.Off)
                return new ProtectSummary(ProtectWords.Off, ProtectWords.OffLine,
                    SummaryTone.Off, SummaryAction.TurnOn);

            // Any blocker kind other than On that reaches this point, such as SetUp or Fix, titles
            // the page Paused.
            var title = blocker.Kind == MarkKind.On ? ProtectWords.OnGuard : ProtectWords.Paused;
            // The blocker row itself can be the gap if its mark needs doing, and list order
            // decides which gap wins.
            var gap = rows.FirstOrDefault(r => r.Mark.NeedsDoing);
            if (gap == null)
                return new ProtectSummary(title, ProtectWords.AllWorking,
                    blocker.Kind == MarkKind.On ? SummaryTone.Good : SummaryTone.Attention);

            // The first missing or broken layer in page order, with its own action.
            return new ProtectSummary(title, gap.Title + " · " + gap.Mark.Words,
                SummaryTone.Attention,
                gap.Mark.Kind == MarkKind.SetUp ? SummaryAction.SetUp : SummaryAction.Fix);
        }
    }
}
