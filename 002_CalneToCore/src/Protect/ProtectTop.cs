/*
 * Builds the top panel in a fixed order: gather rows, read the four chip marks, and stop early
 * when the service can't be reached or read. Otherwise it grades through ProtectSummary.Of and
 * adds the facts line. Every branch returns the same four chips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect
{
    // Everything the Protect page paints in its top panel, decided from one ProtectInputs
    // reading: the hero sentence and its facts, its action button and the layer chips.
    // Wording from ProtectWords; action titles from ProtectSummary. While the reading is
    // still being checked, `Facts` is null and `Line` carries the facts instead.
    public sealed record ProtectTop(string Title, string Line, string Facts,
        TopTone Tone, SummaryAction? Action, IReadOnlyList<LayerChip> Chips)
    {
        public string ActionTitle => ProtectSummary.TitleOf(Action);

        public static ProtectTop Of(ProtectInputs i, IReadOnlyList<ProtectSection> sections,
            IReadOnlyList<ProtectRow> alwaysOn, DateTimeOffset? since,
            CultureInfo culture = null, TimeZoneInfo zone = null)
        {
            // Section rows come before the always-on rows, so when an id appears in both, MarkOf
            // uses the section row's mark.
            var rows = sections.SelectMany(s => s.Rows).Concat(alwaysOn).ToList();
            // A row absent from both lists reads as RowMark.Checking instead of failing.
            RowMark MarkOf(ProtectRowId id) =>
                rows.FirstOrDefault(r => r.Id == id)?.Mark ?? RowMark.Checking;
            var chips = new[]
            {
                new LayerChip(ProtectRowId.AdultBlocker,
                    ProtectWords.BlockerChip, MarkOf(ProtectRowId.AdultBlocker)),
                new LayerChip(ProtectRowId.EveryBrowser,
                    ProtectWords.EveryBrowserChip, MarkOf(ProtectRowId.EveryBrowser)),
                new LayerChip(ProtectRowId.NetworkLock,
                    ProtectWords.NetworkLock, MarkOf(ProtectRowId.NetworkLock)),
                new LayerChip(ProtectRowId.BackupGuard,
                    ProtectWords.BackupGuard, MarkOf(ProtectRowId.BackupGuard)),
            };

            switch (i.Reach)
            {
                // These two states return before any summary, with no action and no facts, while
                // the chips keep the rows' marks.
                case ProtectReach.Unreachable:
                    return new ProtectTop(ProtectWords.NotAnsweringTitle,
                        ProtectWords.NotAnsweringLine, null, TopTone.NotAnswering, null, chips);
                case ProtectReach.CantRead:
                    return new ProtectTop(ProtectWords.CantReadTitle,
                        ProtectWords.CantReadLine, null, TopTone.CantRead, null, chips);
            }

            var summary = ProtectSummary.Of(rows);
            // Facts are computed only once the reading is Ready; any other reach left after the
            // early returns gets none.
            var facts = i.Reach == ProtectReach.Ready
                ? FactsOf(i, MarkOf(ProtectRowId.AdultBlocker), since, culture, zone)
                : null;

            var tone = summary.Tone switch
            {
                SummaryTone.Good => TopTone.Good,
                SummaryTone.Attention => TopTone.Attention,
                SummaryTone.Off => TopTone.Off,
                _ => TopTone.Checking,
            };
            // While checking, the facts move into Line, falling back to the summary's checking
            // line when there are none, and Facts stays null. The page therefore never shows a
            // separate fact line beside the checking title.
            return new ProtectTop(summary.Title, tone == TopTone.Checking
                ? (facts ?? summary.Line) : summary.Line,
                tone == TopTone.Checking ? null : facts, tone, summary.Action, chips);
        }

        // "Protected for 4 days · Locked until May 14", whichever facts the reading has.
        public static string FactsOf(ProtectInputs i, RowMark blocker, DateTimeOffset? since,
            CultureInfo culture = null, TimeZoneInfo zone = null)
        {
            DateTimeOffset Local(DateTimeOffset t) =>
                zone != null ? TimeZoneInfo.ConvertTime(t, zone) : t.ToLocalTime();
            var parts = new List<string>(2);
            // Counts calendar days in the chosen zone, not elapsed hours. A start at 23:00 read at
            // 01:00 the next day gives 1, and a start later than Now is clamped to 0.
            if (blocker.Kind == MarkKind.On && since is { } s)
                parts.Add(ProtectWords.ProtectedFor(
                    Math.Max(0, (Local(i.Now).Date - Local(s).Date).Days)));
            // A no-date lock adds the key-or-card sentence, and a dated lock adds its date only
            // while it is still after Now. A date that has passed adds nothing.
            if (i.Policy?.Locks.UninstallUntil is { } until)
            {
                if (Locks.IsNoDate(until)) parts.Add(ProtectWords.LockedByKey);
                else if (until > i.Now)
                    parts.Add(ProtectWords.LockedUntil(
                        Local(until).ToString("MMM d", culture ?? CultureInfo.CurrentCulture)));
            }
            return parts.Count > 0 ? string.Join(" · ", parts) : null;
        }
    }
}
