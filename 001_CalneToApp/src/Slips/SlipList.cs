/*
 * Gathers every user-facing slip string behind Lang.T, or Lang.F where a number is filled in, so
 * each property returns the text for the current language whenever it is read. CoverableLayer is a
 * Grid whose automation peer reports no children while its Covered flag is true, so screen readers
 * skip whatever lies under an overlay; the flag is checked each time the peer is asked for
 * children.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Slips;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Today;

namespace CalneTo.App.Slips;

/// <summary>Every slip wording in one place.</summary>
static class SlipWords
{
	public static string Title => Lang.T("Slip tracker");
	public static string Log => Lang.T("Log a slip");
	public static string LogLine => Lang.T("It’s okay. Writing it down helps you see what leads to a slip.");
	public static string EditTitle => Lang.T("Edit slip");
	public static string EditLine => Lang.T("Change the details of this slip.");
	public static string Save => Lang.T("Save");
	public static string SaveChanges => Lang.T("Save changes");
	public static string Cancel => Lang.T("Cancel");
	public static string When => Lang.T("When did it happen?");
	public static string Triggered => Lang.T("What triggered it? (optional)");
	public static string TriggerHint => Lang.T("e.g. Boredom, Stress, Late night…");
	public static string NotesLabel => Lang.T("Recovery notes (optional)");
	public static string NotesHint => Lang.T("What will you do differently?");

	public static string GuestTitle => Lang.T("Track your journey");
	public static string GuestLine => Lang.T("Sign in to log slips and keep them safe on all your devices.");
	public static string SignIn => Lang.T("Sign in / Sign up");

	public static string Calendar => Lang.T("Calendar");
	public static string Timeline => Lang.T("Timeline");
	public static string FailedTitle => Lang.T("Couldn’t sync");
	public static string FailedCached => Lang.T("Showing your saved entries. Check your connection and try again.");
	public static string FailedEmpty => Lang.T("We couldn’t load your entries. Check your connection and try again.");
	public static string Retry => Lang.T("Retry");
	public static string EmptyTitle => Lang.T("No entries yet");
	public static string EmptyLine => Lang.T("Log your first entry to start tracking patterns");
	public static string PreviousMonth => Lang.T("Previous month");
	public static string NextMonth => Lang.T("Next month");
	public static string Slip => Lang.T("Slip");
	public static string Today => Lang.T("Today");
	public static string Trigger => Lang.T("Trigger");
	public static string Notes => Lang.T("Notes");
	public static string Edit => Lang.T("Edit");
	public static string Delete => Lang.T("Delete");
	public static string DeleteTitle => Lang.T("Delete this slip?");
	public static string DeleteLine => Lang.T("This removes the slip for good.");

	public static string ResetTitle => Lang.T("Reset your streak too?");
	public static string ResetConfirm => Lang.T("Reset streak");
	public static string ResetKeep => Lang.T("Keep my streak");
	public static string ResetDone => Lang.T("Streak reset. Day 0 starts now.");
	public static string EmberHeart => Lang.T("Ember, his hands on his heart");

	/// <summary>
	/// Each count gets a whole sentence of its own rather than a spliced one. Day 5 gives the
	/// formatted "5-day" sentence, day 1 its own singular sentence, and 0 or a negative count a
	/// shorter line with no number.
	/// </summary>
	public static string ResetLine(int day) => day switch
	{
		>= 2 => Lang.F("This slip was during your {0}-day streak. A new one starts now, and this one is kept with your streaks.", day),
		1 => Lang.T("This slip was during your 1-day streak. A new one starts now, and this one is kept with your streaks."),
		_ => Lang.T("This slip was during your streak. A new one starts now."),
	};

	/// <summary>
	/// Zero days reads as "same day" and one day has its own singular form. Every other value,
	/// negative counts included, goes through the "{0} day streak" format, so 3 gives "3 day
	/// streak".
	/// </summary>
	public static string Gap(int days) => days switch
	{
		0 => Lang.T("same day"),
		1 => Lang.T("1 day streak"),
		_ => Lang.F("{0} day streak", days),
	};
}

/// <summary>A layer whose content screen readers skip while it is covered.</summary>
sealed class CoverableLayer : Grid
{
	/// <summary>
	/// A plain property. The peer reads it only when asked for children, so setting it does not
	/// itself notify screen readers.
	/// </summary>
	public bool Covered { get; set; }

	/// <summary>
	/// Returning the custom peer is what lets Covered affect the automation tree. The Grid's layout
	/// and drawing stay the same.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

	sealed class Peer : FrameworkElementAutomationPeer
	{
		public Peer(CoverableLayer owner) : base(owner) { }
		/// <summary>
		/// While covered, the layer reports an empty list, so its content drops out of the
		/// automation tree while staying on screen. The cast holds because only CoverableLayer
		/// creates this peer.
		/// </summary>
		protected override IList<AutomationPeer> GetChildrenCore()
			=> ((CoverableLayer)Owner).Covered ? [] : base.GetChildrenCore();
	}
}
