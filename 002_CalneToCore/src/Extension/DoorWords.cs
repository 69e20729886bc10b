/*
 * Gathers every sentence the strip and the guide show, plus the address each button opens, chosen
 * by the ask and the locked browser. Most texts put the browser's display name from LockedBrowsers
 * into their placeholders, and the store-specific ones pick a store through BrowserLinks.StoreFor.
 * The guide's title, line, step marks and footer all switch on the guide state's ask, where a null
 * ask means the guide is done. The strip reuses the guide's line for every ask past Add and
 * Connect. Its button and link choose among the same store listing, Door and extensions-page
 * addresses that the guide's footer uses.
 */
using CalneTo.Core.Languages;
using static CalneTo.Core.Languages.Lang;

namespace CalneTo.Core.Extension;

/// <summary>
/// Everything the strip and the guide say about a closed door, and which door the links open.
/// </summary>
public static class DoorWords
{
	// --- The strip and the guide -------------------------------------------------------------------------------

	public static string ProtectionTitle => T("Browser protection");
	public static string GuideName => T("CalneTo guide");
	public static string NeedHelp => T("I need help");
	public static string WayInLine => T("Three minutes once an hour. Adult sites stay blocked meanwhile.");
	public static string WayIn(LockedBrowser browser) => F("Use {0} for 3 minutes", LockedBrowsers.DisplayName(browser));
	/// <summary>
	/// The time arrives as an already formatted string and is placed as it stands; no clock or
	/// time-zone work happens here.
	/// </summary>
	public static string PassUsed(string time) => F("You can open it like this again at {0}.", time);
	public static string DoneStatus => T("This closes by itself.");

	/// <summary>
	/// The three step labels below run in the same order as the three marks Marks returns: add,
	/// connect, then protected.
	/// </summary>
	public static string AddStep(LockedBrowser browser) => F("Add CalneTo to {0}", LockedBrowsers.DisplayName(browser));
	public static string ConnectStep => T("Connect");
	public static string ProtectedStep(LockedBrowser browser) => F("{0} is protected", LockedBrowsers.DisplayName(browser));

	public static string ConnectSay => T("CalneTo connects by itself. If its Connect page opens, press Connect, then Allow.");
	/// <summary>
	/// Chrome, Brave and Edge each get their own store wording. Every other browser falls to the
	/// Firefox wording, so a new LockedBrowser member without its own arm here would read as
	/// Firefox.
	/// </summary>
	public static string AddSay(LockedBrowser browser) => browser switch
	{
		LockedBrowser.Chrome => T("On the store’s page, press Add to Chrome, then Add extension."),
		LockedBrowser.Brave => T("On the store’s page, press Add to Brave, then Add extension."),
		LockedBrowser.Edge => T("On the store’s page, press Get, then Add extension."),
		_ => T("On the store’s page, press Add to Firefox, then Add."),
	};
	public static string ProtectedSay => T("Your tabs come back by themselves.");

	/// <summary>
	/// These two label the Add footer's buttons. Through GuideLink, the first opens the store
	/// listing and the second opens BrowserLinks.Door.
	/// </summary>
	public static string OpenStoreAgain => T("Open the store again");
	public static string AlreadyAdded => T("Already added it?");

	public static string OpenConnectPage => T("Open the Connect page");
	public static string OpenCalneToPage => T("Open CalneTo’s page");

	/// <summary>
	/// OpenExtensions labels SwitchedOff and AllowPermission on both the strip and the guide
	/// footer. CoverConnect labels the strip's button for Connect and NotAnswering, and
	/// NotAnswering's primary footer button.
	/// </summary>
	public static string OpenExtensions(LockedBrowser browser) => F("Open {0}’s extensions", LockedBrowsers.DisplayName(browser));
	public static string CoverConnect(LockedBrowser browser) => F("Connect {0}", LockedBrowsers.DisplayName(browser));

	// --- The guide's title, line, buttons -----------------------------------------------------------------------

	/// <summary>The guide's line for a browser without CalneTo, naming that browser's own store.</summary>
	private static string OnlyPageAndStore(LockedBrowser browser, string name) => BrowserLinks.StoreFor(browser) switch
	{
		BrowserLinks.Store.ChromeWebStore => F("Only CalneTo’s page and the Chrome Web Store open in {0} until CalneTo is in it.", name),
		BrowserLinks.Store.EdgeAddOns => F("Only CalneTo’s page and Edge Add-ons open in {0} until CalneTo is in it.", name),
		_ => F("Only CalneTo’s page and Firefox Add-ons open in {0} until CalneTo is in it.", name),
	};

	/// <summary>
	/// This is the strip's line for Add. Like OnlyPageAndStore, it names the store StoreFor picks
	/// and uses the Firefox Add-ons wording for any store not listed.
	/// </summary>
	private static string NotInstalled(LockedBrowser browser, string name) => BrowserLinks.StoreFor(browser) switch
	{
		BrowserLinks.Store.ChromeWebStore => F("CalneTo isn’t installed in {0}. Add it from the Chrome Web Store and connect it: it takes a minute.", name),
		BrowserLinks.Store.EdgeAddOns => F("CalneTo isn’t installed in {0}. Add it from Edge Add-ons and connect it: it takes a minute.", name),
		_ => F("CalneTo isn’t installed in {0}. Add it from Firefox Add-ons and connect it: it takes a minute.", name),
	};

	/// <summary>
	/// Picks the guide's heading from the ask. A done guide (null ask) and any ask not listed both
	/// fall to the protected heading.
	/// </summary>
	public static string Title(DoorGuideState state, LockedBrowser browser)
	{
		var name = LockedBrowsers.DisplayName(browser);
		return state.Ask switch
		{
			DoorAsk.Add => F("{0} needs CalneTo", name),
			DoorAsk.Connect => F("CalneTo is in {0}", name),
			DoorAsk.NotAnswering => F("CalneTo isn’t answering in {0}", name),
			DoorAsk.SwitchedOff => F("CalneTo is switched off in {0}", name),
			DoorAsk.AllowPermission => F("{0} paused CalneTo", name),
			DoorAsk.SiteAccess => F("Let CalneTo onto {0}’s sites", name),
			_ => F("{0} is protected", name),
		};
	}

	/// <summary>
	/// Gives the guide's sentence under the title. CoverLine also calls this for every ask past Add
	/// and Connect, so changing a sentence here changes the strip too.
	/// </summary>
	public static string Line(DoorGuideState state, LockedBrowser browser)
	{
		var name = LockedBrowsers.DisplayName(browser);
		// AllowPermission passes the same name twice because its sentence names the browser in two
		// places, {0} and {1}.
		return state.Ask switch
		{
			DoorAsk.Add => OnlyPageAndStore(browser, name),
			DoorAsk.Connect => T("Connecting to this PC."),
			DoorAsk.NotAnswering => F("It’s in {0}, but this PC hasn’t heard from it. Connecting again takes one click.", name),
			DoorAsk.SwitchedOff => F("Switch it on in {0}’s extensions. Until then, only CalneTo’s page and the store open.", name),
			DoorAsk.AllowPermission => F("{0} switched CalneTo off until you accept its new permission, the one that lets it talk to CalneTo for Windows. Switch it on in {1}’s extensions and accept it.", name, name),
			DoorAsk.SiteAccess => F("{0} hasn’t let CalneTo onto any site, so it can’t check pages. Open CalneTo’s page and press Allow.", name),
			_ => T("Your tabs are coming back."), // the guide is up though nothing is wrong any more
		};
	}

	// --- The strip's line and button ----------------------------------------------------------------------------

	/// <summary>The strip's line for an ask; past the first two it says what the guide's line says.</summary>
	public static string CoverLine(DoorAsk ask, LockedBrowser browser)
	{
		// Add and Connect get strip-only sentences; any other ask is wrapped in a shut guide state
		// and gets Line's sentence word for word. For example, Connect reads as installed but not
		// connected, while SwitchedOff reads exactly as the guide's switch-it-on line.
		var name = LockedBrowsers.DisplayName(browser);
		return ask switch
		{
			DoorAsk.Add => NotInstalled(browser, name),
			DoorAsk.Connect => F("CalneTo is installed in {0} but isn’t connected to this PC. Connecting takes one click.", name),
			_ => Line(DoorGuideState.Shut(ask), browser),
		};
	}

	/// <summary>The strip's button wears the <b>same words</b> the guide's steps and buttons do for that ask.</summary>
	public static string CoverFix(DoorAsk ask, LockedBrowser browser) => ask switch
	{
		DoorAsk.Add => AddStep(browser),
		DoorAsk.Connect or DoorAsk.NotAnswering => CoverConnect(browser),
		DoorAsk.SwitchedOff or DoorAsk.AllowPermission => OpenExtensions(browser),
		_ => OpenCalneToPage,
	};

	/// <summary>Where the strip's button goes straight, without going through the guide.</summary>
	public static string CoverLink(DoorAsk ask, LockedBrowser browser) => ask switch
	{
		DoorAsk.Add => BrowserLinks.Listing(browser),
		DoorAsk.Connect or DoorAsk.NotAnswering or DoorAsk.SiteAccess => BrowserLinks.Door(browser),
		_ => BrowserLinks.ExtensionsPage(browser),
	};

	/// <summary>Where a footer button goes. The buttons stay in the platform, but what the three kinds DO is here.</summary>
	public static string GuideLink(DoorGuideAction action, LockedBrowser browser) => action switch
	{
		DoorGuideAction.OpenStore => BrowserLinks.Listing(browser),
		DoorGuideAction.OpenPage => BrowserLinks.Door(browser),
		_ => BrowserLinks.ExtensionsPage(browser),
	};

	// --- The footer ---------------------------------------------------------------------------------------------

	/// <summary>
	/// Which step a guide on an ask is ON, and which you have <b>done</b>, because doing one of them usually takes you OFF the
	/// guide, to a store or a settings page, and coming back needs to show that step as <b>done</b>, not still to do: a guide you
	/// trust is one that remembers, and shows it again, where you got to.
	///
	/// Returns null for an ask with no steps: one the guide is never asked for, rather than one it's asked for and left empty.
	/// </summary>
	public static IReadOnlyList<DoorStepMark>? Marks(DoorGuideState state) => state.Ask switch
	{
		DoorAsk.Add => new[] { DoorStepMark.Current, DoorStepMark.Later, DoorStepMark.Later },
		DoorAsk.Connect => new[] { DoorStepMark.Done, DoorStepMark.Current, DoorStepMark.Later },
		null => new[] { DoorStepMark.Done, DoorStepMark.Done, DoorStepMark.Done },
		_ => null,
	};

	/// <summary>The sentence a screen reader gets for a badge: the badge is drawn, so the sentence here is the only way to tell a blind person where they are up to.</summary>
	public static string StepSpoken(int number, int total, DoorStepMark mark) => mark switch
	{
		DoorStepMark.Current => F("Step {0} of {1}, Now", number, total),
		DoorStepMark.Done => F("Step {0} of {1}, Done", number, total),
		_ => F("Step {0} of {1}", number, total),
	};

	/// <summary>
	/// Once done there are no buttons. Add gets two, a secondary store button and a link-style one
	/// to the Door page, and Connect gets one secondary button. Every other ask gets a single
	/// primary button, and each action turns into an address through GuideLink.
	/// </summary>
	public static IReadOnlyList<DoorGuideButton> Footer(DoorGuideState state, LockedBrowser browser) => state.Ask switch
	{
		null => Array.Empty<DoorGuideButton>(),
		DoorAsk.Add => new[]
		{
			new DoorGuideButton(OpenStoreAgain, DoorGuideAction.OpenStore, DoorGuideButtonKind.Secondary),
			new DoorGuideButton(AlreadyAdded, DoorGuideAction.OpenPage, DoorGuideButtonKind.Link),
		},
		DoorAsk.Connect => new[] { new DoorGuideButton(OpenConnectPage, DoorGuideAction.OpenPage, DoorGuideButtonKind.Secondary) },
		DoorAsk.NotAnswering => new[] { new DoorGuideButton(CoverConnect(browser), DoorGuideAction.OpenPage, DoorGuideButtonKind.Primary) },
		DoorAsk.SwitchedOff or DoorAsk.AllowPermission
			=> new[] { new DoorGuideButton(OpenExtensions(browser), DoorGuideAction.OpenExtensions, DoorGuideButtonKind.Primary) },
		// SiteAccess too: CalneTo's page is where Allow is pressed.
		_ => new[] { new DoorGuideButton(OpenCalneToPage, DoorGuideAction.OpenPage, DoorGuideButtonKind.Primary) },
	};
}
