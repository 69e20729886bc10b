/*
 * Lists the policy values that switch off each browser's built-in encrypted DNS and one browser's
 * Tor windows. It also turns a Read of the values in force into a card state, its dot and line,
 * and one row per installed browser. Read.InPlace compares each value read with the expected one
 * by exact ordinal match, and both Card and Rows rest on it. A null Read means nothing has been
 * read yet: the card says checking and no rows appear. Rows also check the routing layer, so no
 * browser shows as on while routing is off.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Setup;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// The browsers' own way around CalneTo, measured rather than claimed.
/// <para>
/// Each browser's own DNS-over-HTTPS carries every name inside encrypted HTTPS, so the network lock
/// can't see it. CalneTo turns it off in every browser it finds, through the policy registry values
/// browsers are built to read.
/// </para>
/// <para>
/// This reads what each one has <i>in force</i>. A browser that was already running before its
/// policy was written keeps what it had until it's opened again: <see cref="NeedsReopen"/> tells
/// that from when the browser started and when the policy was written.
/// </para>
/// </summary>
public static class BrowserReach
{
  /// <summary>
  /// Whether a browser started before its policy was written, and so needs opening again.
  /// <c>false</c> when either time is unknown.
  /// </summary>
  public static bool NeedsReopen(DateTimeOffset? oldestStart, DateTimeOffset? policyWritten)
    => oldestStart is { } started && policyWritten is { } written && started < written;

  /// <summary>
  /// The policy values that turn off each browser's own DNS, and Brave's Tor windows.
  /// </summary>
  public static IReadOnlyList<Setting> Settings { get; } =
  [
    new("Chrome",   @"SOFTWARE\Policies\Google\Chrome",                 "DnsOverHttpsMode", "off"),
    new("Edge",     @"SOFTWARE\Policies\Microsoft\Edge",                "DnsOverHttpsMode", "off"),
    new("Brave",    @"SOFTWARE\Policies\BraveSoftware\Brave",           "DnsOverHttpsMode", "off"),
    new("Chromium", @"SOFTWARE\Policies\Chromium",                      "DnsOverHttpsMode", "off"),
    new("Firefox",  @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS",  "Enabled",          "0"),
    new("Firefox",  @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS",  "Locked",           "1"),
    // Brave's Tor private windows reach the internet under their own name, so blocking names can't
    // keep them out of sites: that's a browser mode, switched off where it lives.
    new("Brave",    @"SOFTWARE\Policies\BraveSoftware\Brave",           "TorDisabled",      "1"),
  ];

  /// <summary>
  /// Browsers people know by name. Chromium is left off: its window is named after whatever built it,
  /// so it would be wrong for most of the folk it runs for, and what matters is that it honours the
  /// same settings as Chrome, not that its window says so.
  /// </summary>
  public static IReadOnlyList<(string Name, string Exe)> Browsers { get; } =
  [
    ("Edge",    "msedge.exe"),
    ("Chrome",  "chrome.exe"),
    ("Brave",   "brave.exe"),
    ("Firefox", "firefox.exe"),
  ];

  /// <summary>
  /// The browsers that read their settings only when they start.
  /// </summary>
  public static IReadOnlyList<string> ReadAtStart { get; } = ["Firefox"];

  /// <summary>
  /// Record equality compares all four strings, so a Setting built with the same values finds its
  /// entry as a key in Read.Values.
  /// </summary>
  public sealed record Setting(string Browser, string Key, string Name, string Value);

  /// <param name="Installed">
  /// Brand names of the browsers found on this PC.
  /// </param>
  public sealed record Read(
    IReadOnlyList<string> Installed,
    IReadOnlyDictionary<Setting, string> Values,
    IReadOnlySet<string>? Reopen = null,
    IReadOnlyDictionary<string, string>? Programs = null)
  {
    /// <summary>
    /// A missing value counts as not in place, and so does one that differs only in case, such as
    /// "Off" read against "off".
    /// </summary>
    public bool InPlace(Setting s) => Values.TryGetValue(s, out var v) && string.Equals(v, s.Value, StringComparison.Ordinal);
  }

  public enum CardState { Checking, On, SetUp }

  /// <summary>
  /// Whether the browser settings card is unanswered, on, or being set up.
  /// </summary>
  public static CardState Card(Read? read)
  {
    if (read is null) { return CardState.Checking; }
    // Every entry in Settings counts here, whether or not that browser is installed, whereas Rows
    // looks only at installed browsers. One missing value out of seven is enough to leave the card
    // SetUp.
    return Settings.All(read.InPlace) ? CardState.On : CardState.SetUp;
  }

  /// <summary>
  /// The dot for <see cref="Card"/>: checking, on, or being set up.
  /// </summary>
  public static RowMark CardMark(Read? read) => Card(read) switch
  {
    CardState.On => RowMark.On,
    CardState.SetUp => RowMark.SetUp,
    _ => RowMark.Checking,
  };

  public static string CardLine(Read? read) => Card(read) switch
  {
    CardState.On => LayerPages.ProtectionOnLine,
    CardState.SetUp => LayerPages.ProtectionSetUpLine,
    _ => LayerPages.ProtectionCheckingLine,
  };

  /// <summary>
  /// One row per known browser found on this PC. While routing isn't on, each row shows routing's
  /// own mark; otherwise a browser is on once all its settings read back in place.
  /// </summary>
  public static IReadOnlyList<Row> Rows(Read? read, ProtectInputs i)
  {
    // Before anything has been read there are no rows, rather than rows built on guessed browsers.
    if (read is null) { return []; }

    // Read once, before the loop, because every row that routing overrides shares this same mark.
    var routing = ProtectRows.Layer(i, SetupLayer.Routing);
    var rows = new List<Row>();

    // Rows follow the order of Browsers, not of Installed. A browser that appears only in Settings
    // never gets a row.
    foreach (var (name, _) in Browsers)
    {
      // Contains uses exact, case-sensitive string equality, so Installed must hold the same brand
      // names as Browsers.
      if (!read.Installed.Contains(name)) { continue; }

      // A browser with two entries in Settings needs both in place to count as on.
      var inPlace = Settings.Where(s => s.Browser == name).All(read.InPlace);

      // Routing that isn't on takes precedence: the row carries routing's own mark, whatever the
      // settings say. Only when routing is On does inPlace choose between On and SetUp.
      rows.Add(routing.Kind != MarkKind.On
        ? new Row(name, ProtectWords.EveryBrowserOffLine, routing)
        : inPlace
          ? new Row(name, LayerPages.BrowserOnLine, RowMark.On)
          : new Row(name, ProtectWords.EveryBrowserOffLine, RowMark.SetUp));
    }

    return rows;
  }

  public sealed record Row(string Name, string Line, RowMark Mark);
}
