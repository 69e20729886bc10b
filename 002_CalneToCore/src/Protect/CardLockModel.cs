/*
 * Makes the setup-card decisions for the lock screen without any UI around it. It decides whether
 * to offer the card, which is exactly when the key is offered, and which lock ways the picker
 * lists. It also decides when setup may go on, judges a camera scan during setup or when opening
 * the lock, and words a print or save that did not finish. The setup scan is compared with the
 * printed payload. The opening scan is judged by LockSecret against the LockOpener.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The setup-card part of the key screen, read with nothing around it.
/// </summary>
public static class CardLockModel
{
    /// <summary>
    /// Whether to offer the card: exactly where
    /// <see cref="KeyLockModel.Offered"/> offers the key.
    /// </summary>
    public static bool Offered(bool inboxLive, bool serverSigns) =>
        KeyLockModel.Offered(inboxLive, serverSigns);

    /// <summary>
    /// The ways the picker offers: the date always, the key and the card
    /// where they are offered.
    /// </summary>
    public static IReadOnlyList<LockWay> Ways(bool keyOffered, bool cardOffered)
    {
        // Date always comes first, so the picker order is Date, then Key, then Card.
        var ways = new List<LockWay> { LockWay.Date };
        if (keyOffered) ways.Add(LockWay.Key);
        if (cardOffered) ways.Add(LockWay.Card);
        return ways;
    }

    /// <summary>Going on needs the card printed or saved.</summary>
    public static bool CanGoOn(bool printed, bool saved) => printed || saved;

    /// <summary>
    /// The dialog's verdict for what the camera reads while setting up: the
    /// very line it printed, or the one thing that is wrong.
    /// </summary>
    public static ScanVerdict SetupVerdict(string text, string payload) =>
        string.Equals(text.Trim(), payload, StringComparison.Ordinal)
            ? ScanVerdict.Matches
            : LockSecret.Read(text).Kind switch
            {
                LockSecret.CardReadKind.Card => ScanVerdict.Wrong(CardWords.OtherInSetup),
                LockSecret.CardReadKind.Newer => ScanVerdict.Wrong(CardWords.Newer),
                _ => ScanVerdict.Wrong(CardWords.NotCard),
            };

    /// <summary>
    /// The same check when handing the lock back, judged against the opener.
    /// </summary>
    public static ScanVerdict OpenVerdict(string text, LockOpener opener)
    {
        // Unlike setup, there is no exact text match here. LockSecret.LookAt judges the scan
        // against the opener.
        var look = LockSecret.LookAt(text, opener);
        // A card that is not the current one is named by a tag: the opener's tag, else the scanned
        // card's tag, else an empty one.
        return look.Kind switch
        {
            LockSecret.LookKind.Candidate => ScanVerdict.Matches,
            LockSecret.LookKind.OtherCard => ScanVerdict.Wrong(CardWords.Older(opener.Tag ?? look.Tag ?? "")),
            LockSecret.LookKind.Newer => ScanVerdict.Wrong(CardWords.Newer),
            _ => ScanVerdict.Wrong(CardWords.NotCard),
        };
    }

    /// <summary>The proof CalneTo matches with a card: the text read, trimmed.</summary>
    public static string Proof(string read) => read.Trim();

    /// <summary>Whether a finished job is named done — nothing else is.</summary>
    public static bool Ticks(CardOutputResult result) =>
        result == CardOutputResult.Done;

    /// <summary>
    /// The screen's line for a job that did not finish: a card that cannot be
    /// printed may yet be saved. Null when there is nothing to tell.
    /// </summary>
    public static string? OutputProblem(CardOutputResult result, bool printing) => result switch
    {
        CardOutputResult.Unavailable => printing
            ? CardWords.PrintUnavailable
            : CardWords.SaveFailed,
        CardOutputResult.Failed => printing
            ? CardWords.PrintFailed
            : CardWords.SaveFailed,
        CardOutputResult.NoPicture => CardWords.PictureFailed,
        _ => null,
    };
}
