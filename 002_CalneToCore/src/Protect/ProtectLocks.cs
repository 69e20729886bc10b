/*
 * Supplies every piece of Protect page wording as static text, each property or helper returning a
 * string from Lang.T or Lang.F at the moment it is read, so nothing is stored between reads. A few
 * helpers pick singular or plural wording from a count, or format a lock end date in a chosen
 * culture and time zone. LayerChip pairs a chip's row id and title with its RowMark and maps the
 * mark's kind to a ChipTone, which the top panel uses for its four layer chips.
 */
using System;
using System.Globalization;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Protect
{
    // The Protect page's wording: row titles and lines, row chips and the hero's sentences.
    public static class ProtectWords
    {
        /// <summary>
        /// Every property here is a getter, so each read calls Lang.T again rather than holding a
        /// string from an earlier read.
        /// </summary>
        public static string Protect { get { return Lang.T("Protect"); } }
        public static string MainProtection { get { return Lang.T("Main protection"); } }
        public static string WarriorProtection { get { return Lang.T("Warrior protection"); } }
        public static string MoreBlocking { get { return Lang.T("More blocking"); } }

        public static string Workarounds { get { return Lang.T("Block the workarounds"); } }

        public static string AdultBlocker { get { return Lang.T("Adult content blocker"); } }
        public static string AdultBlockerLine { get { return Lang.T("Every app, browser and account on this PC · Free"); } }

        /// <summary>
        /// Unlike its neighbours, this title is returned as a literal and never passed to Lang.T,
        /// so it is the same string on every read.
        /// </summary>
        public static string SafeSearch { get { return "SafeSearch"; } }
        public static string SafeSearchOffLine { get { return Lang.T("Safe results in Google, Bing, DuckDuckGo and YouTube"); } }
        public static string SafeSearchOnLine { get { return Lang.T("SafeSearch on Google, Bing, DuckDuckGo, YouTube"); } }
        public static string SafeSearchStrictLine { get { return Lang.T("SafeSearch on Google, Bing, DuckDuckGo · YouTube strict"); } }

        public static string EveryBrowser { get { return Lang.T("Every browser and app"); } }
        public static string EveryBrowserLine { get { return Lang.T("Each one asks CalneTo first, private windows too"); } }
        public static string EveryBrowserOffLine { get { return Lang.T("CalneTo is putting this in place"); } }

        public static string UninstallLock { get { return Lang.T("Uninstall lock"); } }
        public static string LockLine { get { return Lang.T("Keeps CalneTo on until a date you pick"); } }
        public static string LockProofLine { get { return Lang.T("Opens only with your key or card"); } }
        public static string LockEndedLine { get { return Lang.T("The timer ended"); } }

        public static string SleepMode { get { return Lang.T("Sleep mode"); } }
        public static string SleepUnknownLine { get { return Lang.T("Apps rest at night"); } }
        public static string Sites { get { return Lang.T("Sites & keywords"); } }
        public static string SitesLine { get { return Lang.T("Block your own sites and words"); } }
        public static string BlockNewApps { get { return Lang.T("Block new apps"); } }
        public static string BlockNewAppsLine { get { return Lang.T("New apps stay closed until you allow them"); } }
        public static string NetworkLock { get { return Lang.T("Network lock"); } }
        public static string NetworkLockLine { get { return Lang.T("Names are looked up only through CalneTo"); } }
        public static string NetworkLockOffLine { get { return Lang.T("Comes on once every browser and app is"); } }
        public static string BackupGuard { get { return Lang.T("Backup guard"); } }
        public static string BackupGuardLine { get { return Lang.T("Answers if CalneTo Service ever stops"); } }
        public static string BackupGuardOffLine { get { return Lang.T("Isn’t running"); } }

        public static string PanicMode { get { return Lang.T("Panic mode"); } }
        public static string PanicModeLine { get { return Lang.T("Calm down in a few minutes"); } }

        // The row chips and the hero's titles and lines.
        public static string Checking { get { return Lang.T("Checking…"); } }
        public static string On { get { return Lang.T("On"); } }
        public static string Off { get { return Lang.T("Off"); } }
        public static string SetUp { get { return Lang.T("Set up"); } }
        public static string NeedsFix { get { return Lang.T("Needs a fix"); } }
        public static string NotConnected { get { return Lang.T("Not connected"); } }
        public static string Locked { get { return Lang.T("Locked"); } }
        public static string Ended { get { return Lang.T("Ended"); } }
        public static string Warrior { get { return Lang.T("Warrior"); } }
        public static string NoneYet { get { return Lang.T("None yet"); } }
        public static string CheckingLine { get { return Lang.T("Asking your protection how it stands"); } }
        public static string OffLine { get { return Lang.T("Nothing is blocked right now"); } }
        public static string OnGuard { get { return Lang.T("On guard"); } }
        public static string Paused { get { return Lang.T("Paused"); } }

        public static string AllWorking { get { return Lang.T("Everything you switched on is working"); } }
        public static string TurnOn { get { return Lang.T("Turn on"); } }
        public static string BlockerChip { get { return Lang.T("Blocker"); } }
        public static string EveryBrowserChip { get { return Lang.T("Every browser"); } }
        public static string LayersLabel { get { return Lang.T("What keeps this PC safe"); } }

        /// <summary>
        /// Chooses wording by the day count: 0 gives the since-today sentence and 1 the singular
        /// sentence. Any other value, including a negative one, goes to Lang.F with the number, so
        /// 4 yields the {0} days form filled with 4. FactsOf clamps its count to at least 0 before
        /// calling.
        /// </summary>
        public static string ProtectedFor(int days)
        {
            switch (days)
            {
                case 0: return Lang.T("Protected since today");
                case 1: return Lang.T("Protected for 1 day");
                default: return Lang.F("Protected for {0} days", days);
            }
        }

        public static string LockedByKey { get { return Lang.T("Locked until your key or card opens it"); } }
        public static string LockedUntil(string date) { return Lang.F("Locked until {0}", date); }
        public static string FixIt { get { return Lang.T("Fix it"); } }

        public static string NotAnsweringTitle { get { return Lang.T("CalneTo Service isn’t answering"); } }
        public static string NotAnsweringLine { get { return Lang.T("Nothing here is shown as on until it answers. If it’s restarting or updating, this clears by itself."); } }
        public static string CantReadTitle { get { return Lang.T("Can’t read protection"); } }
        public static string CantReadLine { get { return Lang.T("This copy of CalneTo isn’t the installed one, so it can’t ask how this PC is protected."); } }

        /// <summary>
        /// Only exactly 1 gets the singular text; 0 and every other count, negative ones too, go
        /// through the {0} sites form.
        /// </summary>
        public static string SiteCount(int n) { return n == 1 ? Lang.T("1 site") : Lang.F("{0} sites", n); }

        // "Until May 17 · Extend any time"
        public static string LockUntilLine(DateTimeOffset until,
            CultureInfo culture = null, TimeZoneInfo zone = null)
        {
            // A null culture falls back to the thread's current culture, which decides the month
            // name's language.
            var c = culture ?? CultureInfo.CurrentCulture;
            // Without a zone, the instant is shown in the machine's local time zone. With one,
            // ConvertTime keeps the same instant and changes only the offset, so a late-evening
            // UTC end can land on the next calendar day in a zone ahead of UTC.
            var local = zone == null ? until.ToLocalTime() : TimeZoneInfo.ConvertTime(until, zone);
            // The "MMM d" pattern gives an abbreviated month name and the day with no leading zero
            // and no year.
            return Lang.F("Until {0} · Extend any time", local.ToString("MMM d", c));
        }
    }

    // One layer chip under the hero; its tone follows the row's mark.
    public sealed record LayerChip(ProtectRowId Id, string Title, RowMark Mark)
    {
        /// <summary>
        /// Derived on each read from Mark.Kind rather than stored, so a chip built with a different
        /// mark gets its tone from that mark. On reads as good, while SetUp and Broken both ask for
        /// attention.
        /// </summary>
        public ChipTone Tone
        {
            get
            {
                switch (Mark.Kind)
                {
                    case MarkKind.On: return ChipTone.Good;
                    case MarkKind.SetUp:
                    case MarkKind.Broken: return ChipTone.Attention;
                    // Every other kind, such as Off, Checking or NotConnected, falls here and gets
                    // the quiet tone.
                    default: return ChipTone.Quiet;
                }
            }
        }
    }
}
