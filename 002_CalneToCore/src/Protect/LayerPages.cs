/*
 * Maps each protection page id to its title, its setup layer, its status mark and line, an
 * optional repair, a waiting callout and the list of what the layer covers, and holds the fixed
 * wording for the browser, lock and guard pages. Every member that depends on status reads a
 * ProtectInputs and treats any reach other than Ready as unknown: it returns null, offers no
 * repair, or gives cover rows that all read off. Marks and lines come from ProtectRows through the
 * layer that Layer picks, so these pages and the summary rows agree. Waiting asks Fix first, so a
 * page never shows a repair and the waiting note together.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Setup;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

public static class LayerPages
{
  public static string CoversTitle => Lang.T("What it does");

  /// <summary>
  /// Any id not listed falls to the backup guard's title, and BackupGuard is one of those. StaysOn
  /// gets its own title even though it has no layer of its own.
  /// </summary>
  public static string Title(LayerPageId id) => id switch
  {
    LayerPageId.EveryBrowser => ProtectWords.EveryBrowser,
    LayerPageId.NetworkLock  => ProtectWords.NetworkLock,
    LayerPageId.StaysOn      => StaysOn.Title,
    _                        => ProtectWords.BackupGuard,
  };

  /// <summary>
  /// StaysOn and BackupGuard both land on the guard layer here. Mark, Line and Fix therefore read
  /// the guard's state for either page.
  /// </summary>
  public static SetupLayer Layer(LayerPageId id) => id switch
  {
    LayerPageId.EveryBrowser => SetupLayer.Routing,
    LayerPageId.NetworkLock  => SetupLayer.NetworkLock,
    _                        => SetupLayer.Guard,
  };

  /// <summary>
  /// Both go through Layer, so a new page id added without its own case would report the guard's
  /// state.
  /// </summary>
  public static RowMark Mark(LayerPageId id, ProtectInputs i) => ProtectRows.Layer(i, Layer(id));

  public static string Line(LayerPageId id, ProtectInputs i) => ProtectRows.LayerLine(Layer(id), i);

  // The browsers page. One state: a browser reaches CalneTo, or it's still being reconfigured.

  public static string BrowsersIntro => Lang.T("Every browser and app on this PC asks CalneTo before it opens a site, private windows too. Nothing needs adding to a browser for that.");

  public static string ProtectionTitle => Lang.T("Browser settings");

  /// <summary>
  /// BrowserReach.CardLine shows this line when every policy value reads back in place. It shows
  /// the SetUp line when any value doesn't, and the checking line before anything has been read.
  /// </summary>
  public static string ProtectionOnLine => Lang.T("The browsers’ own DNS is off, and Brave’s Tor windows are off. Changing it needs an administrator’s password.");

  public static string ProtectionSetUpLine => Lang.T("Turns off the browsers’ own DNS and Brave’s Tor windows, in every browser. CalneTo puts it in place within a minute.");

  public static string ProtectionCheckingLine => Lang.T("Reading what your browsers have in force…");

  public static string BrowserOnLine => Lang.T("Asks CalneTo first · its own DNS off");

  public static string NoBrowsers => Lang.T("No other browsers on this PC");

  public static string TorNote => Lang.T("Tor has no internet while the blocker is on.");

  public static string ManagedNote => Lang.T("Chrome, Edge and Brave say they’re managed by your organization: that’s this setting.");

  public static string LockWaitsLine => Lang.T("It comes on only once CalneTo has proven every browser and app reaches it, so your internet keeps working.");

  // The network lock page

  public static string LockOnlyNames => Lang.T("It only steers names. No page is read, and nothing is slowed.");

  public static string LockFootnote => Lang.T("Kept in the Windows firewall by CalneTo Service, and checked every minute. A VPN’s own names keep working.");

  public static string GuardFootnote => Lang.T("Checks every 10 seconds. Your internet keeps working either way.");

  /// <summary>
  /// Repairs a layer that's off. Turning a layer on is the master switch's job, so it never appears
  /// here: listing it would lead someone to expect those buttons to do it, and they don't.
  /// </summary>
  public static PowerFix? Fix(LayerPageId id, ProtectInputs i)
  {
    // While the service isn't answering, no page offers a repair.
    if (i.Reach != ProtectReach.Ready) { return null; }

    switch (id)
    {
      case LayerPageId.EveryBrowser:
        return PowerPages.RoutingFix(i);

      // The lock depends on routing, so a routing repair takes priority. The lock's own repair
      // appears only when routing needs none and the lock's mark is Broken.
      case LayerPageId.NetworkLock:
        var repair = PowerPages.RoutingFix(i);
        if (repair != null) { return repair; }
        return Mark(id, i).Kind == MarkKind.Broken
          ? new(Lang.T("The network lock isn’t on"),
              Lang.T("CalneTo puts it back within a minute. Until then, names still go through CalneTo."))
          : null;

      // Any mark other than Broken, SetUp included, gets no fix.
      default:     // the backup guard: only CalneTo Service starts it
        return Mark(id, i).Kind == MarkKind.Broken
          ? new(Lang.T("The backup guard isn’t running"),
              Lang.T("CalneTo Service starts it again within a minute. Protection keeps working meanwhile."))
          : null;
    }
  }

  /// <summary>
  /// The callout saying the network lock waits until every browser and app is proven to reach CalneTo.
  /// Only while the lock is setting itself up and needs no repair. <c>null</c> for the other pages.
  /// </summary>
  public static SleepCallout? Waiting(LayerPageId id, ProtectInputs i)
  {
    // Example: on the lock page, with the service ready, routing needing no repair and the lock
    // marked SetUp, the clock callout appears. If the lock is marked Broken instead, Fix returns a
    // repair and this returns null.
    if (id != LayerPageId.NetworkLock
        || i.Reach != ProtectReach.Ready
        || Fix(id, i) != null
        || Mark(id, i).Kind != MarkKind.SetUp)
    {
      return null;
    }

    return new(LockWaitsLine, CalloutHue.Sun, SleepGlyph.Clock);
  }

  public static IReadOnlyList<CoverRow> Covers(LayerPageId id, ProtectInputs i)
  {
    // On needs Ready, so while the service isn't answering every row reads false instead of
    // showing a stale state.
    var ready = i.Reach == ProtectReach.Ready;
    bool On(SetupLayer layer) => ready && ProtectRows.Layer(i, layer).Kind == MarkKind.On;

    // On the lock page, the first row needs both the lock and routing on. The Tor row also needs
    // the adult blocker set in the policy, and a null policy counts as off. The default arm covers
    // EveryBrowser and StaysOn.
    return id switch
    {
      LayerPageId.NetworkLock =>
      [
        new(Lang.T("Every name on this PC is looked up through CalneTo"),
            On(SetupLayer.NetworkLock) && On(SetupLayer.Routing)),

        new(Lang.T("Apps with their own lookups ask CalneTo too"),
            On(SetupLayer.NetworkLock)),

        new(Lang.T("Tor has no internet while the blocker is on"),
            On(SetupLayer.NetworkLock) && (ready && i.Policy?.Blocker.Adult == true)),
      ],

      LayerPageId.BackupGuard =>
      [
        new(Lang.T("Starts CalneTo Service again if it stops"), On(SetupLayer.Guard)),
        new(Lang.T("Answers names itself while CalneTo Service can’t, with the same lists"), On(SetupLayer.Guard)),
        new(Lang.T("Is started again by CalneTo Service too"), On(SetupLayer.Guard)),
      ],

      _ =>
      [
        new(Lang.T("Every app and account on this PC"), On(SetupLayer.Routing)),
        new(Lang.T("Private windows in every browser"), On(SetupLayer.Routing)),
      ],
    };
  }

  /// <summary>Whether to mention Tor: only when the adult blocker is on and the network lock is in force.</summary>
  public static bool SaysTor(ProtectInputs i)
    => i.Reach == ProtectReach.Ready
       && i.Policy?.Blocker.Adult == true
       && ProtectRows.Layer(i, SetupLayer.NetworkLock).Kind == MarkKind.On;
}
