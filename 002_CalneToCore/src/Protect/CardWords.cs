/*
 * Supplies every line of text the card QR lock shows, prints or saves. Each member is a getter or
 * method that calls Lang.T, or Lang.F for texts that name a card, so nothing is cached and a new
 * language shows up on the next read. Texts that name a card take its tag and put it in a {0}
 * placeholder. Callout turns a ProofAnswer into the SleepCallout to show. It uses the card's own
 * words for a wrong card and for a lock that took the card but stayed shut, and borrows
 * KeyLockWords for the outcomes the card shares with the key lock.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
///     The words about the card QR lock. <see cref="Lang" /> reads the file at call
///     time, so a property is a word that follows the language when it changes.
/// </summary>
public static class CardWords
{
    /// <summary>"Card" — the word the lock is named after.</summary>
    public static string Card => Lang.T("Card");

    /// <summary>"Your card" — the heading in the settings card and the lock card's file name.</summary>
    public static string YourCardHead => Lang.T("Your card");

    /// <summary>"A QR card you print or hand to someone you trust…".</summary>
    public static string CardLine =>
        Lang.T(
            "A QR card you print or hand to someone you trust. To open the lock, you fetch it and hold it up to this PC’s camera.");

    /// <summary>"Nobody can memorise a QR…".</summary>
    public static string Harder =>
        Lang.T("Nobody can memorise a QR. To open the lock you have to fetch the card, or a picture of it.");

    /// <summary>"Only with your card" — the settings button.</summary>
    public static string OnlyCard => Lang.T("Only with your card");

    /// <summary>"Make my card…" — the head button that appears while the lock uses a QR.</summary>
    public static string MakeCard => Lang.T("Make my card…");

    /// <summary>"A card you can hold…".</summary>
    public static string FreeCardTitle => Lang.T("A card you can hold");

    /// <summary>
    ///     "Print it, or hand it to someone you trust…".
    /// </summary>
    public static string FreeCardLine =>
        Lang.T("Print it, or hand it to someone you trust. To open the lock, you go and get it.");

    /// <summary>
    ///     "No camera found…".
    /// </summary>
    public static string NoCameraSetup =>
        Lang.T("No camera found on this PC. A picture of the card still opens the lock.");

    /// <summary>"Make your card" — the setup screen's heading.</summary>
    public static string MakeYourCard => Lang.T("Make your card");

    /// <summary>
    ///     "The only thing that opens the lock. Print it, or save it and give it to
    ///     someone you trust."
    /// </summary>
    public static string MakeYourCardLine =>
        Lang.T("The only thing that opens the lock. Print it, or save it and give it to someone you trust.");

    /// <summary>"Making your card…" — the quiet second while the card is made.</summary>
    public static string Making => Lang.T("Making your card…");

    /// <summary>"Ember’s card" — what to call the card when you tell someone about it.</summary>
    public static string EmberCard => Lang.T("Ember’s card");

    /// <summary>"Plain card" — the card without the name.</summary>
    public static string PlainCard => Lang.T("Plain card");

    /// <summary>"Plain doesn’t name CalneTo." — under the card choice, saying why.</summary>
    public static string PlainNamesNothing => Lang.T("Plain doesn’t name CalneTo.");

    /// <summary>"Print…" — the settings button that prints the card that is on screen.</summary>
    public static string Print => Lang.T("Print…");

    /// <summary>"Printed" — the quiet line over the card once the page is out.</summary>
    public static string Printed => Lang.T("Printed");

    /// <summary>"Save…" — the settings button that writes the card that is on screen to a file.</summary>
    public static string Save => Lang.T("Save…");

    /// <summary>"Saved" — the quiet line over the card once the file is written.</summary>
    public static string Saved => Lang.T("Saved");

    /// <summary>
    ///     "Lock card {0}" — saved as, so the card is named for the lock it opens and not
    ///     for the computer it sits on.
    /// </summary>
    public static string FileName(string tag)
    {
        // The tag fills the {0} slot of the looked-up text. No folder or extension is added here,
        // so whatever writes the file supplies those.
        return
            Lang.F(
                "Lock card {0}",
                tag);
    }

    /// <summary>
    ///     "Keep it off this PC" — the line under the card's picture. Only the card
    ///     itself is proof; the picture on this PC would open the lock by itself.
    /// </summary>
    public static string KeepOff => Lang.T("Keep it off this PC");

    /// <summary>
    ///     "A picture of the card on this PC opens the lock too. Move it off, and keep
    ///     the card on paper or with someone you trust."
    /// </summary>
    public static string KeepOffLine =>
        Lang.T(
            "A picture of the card on this PC opens the lock too. Move it off, and keep the card on paper or with someone you trust.");

    /// <summary>"I’ve put it away" — ends the saved-copy warning.</summary>
    public static string PutAway => Lang.T("I’ve put it away");

    /// <summary>"Hold it up to the camera" — the header while the camera is reading.</summary>
    public static string ScanBack => Lang.T("Hold it up to the camera");

    /// <summary>
    ///     "Fetch the card from where you put it…" — what to do with the card. Getting
    ///     it out is the point: a QR cannot be memorised, only fetched.
    /// </summary>
    public static string ScanBackLine =>
        Lang.T("Fetch the card from where you put it. This proves it opens the lock.");

    /// <summary>"Use a key instead" — leave the scanner without taking anything off the lock.</summary>
    public static string UseKeyInstead => Lang.T("Use a key instead");

    /// <summary>
    ///     "Printing isn’t available here…" — the card is still on screen and still saveable.
    /// </summary>
    public static string PrintUnavailable =>
        Lang.T("Printing isn’t available here. Save the card instead.");

    /// <summary>"It didn’t print…".</summary>
    public static string PrintFailed =>
        Lang.T("It didn’t print. Try again, or save the card instead.");

    /// <summary>"Couldn’t save it there…".</summary>
    public static string SaveFailed
        => Lang.T("Couldn’t save it there. Choose another folder.");

    /// <summary>"Couldn’t make the picture…".</summary>
    public static string PictureFailed => Lang.T("Couldn’t make the picture. Try again.");

    /// <summary>
    /// The question asked before locking, naming the card by its tag; with the English text, a tag
    /// "AB12" gives "Lock with card AB12?".
    /// </summary>
    public static string LockWith(string tag)
    {
        return Lang.F(
            "Lock with card {0}?",
            tag);
    }

    /// <summary>
    ///     The word under the confirm button — "Only card NBGC opens it" — naming the
    ///     card, because that is the whole of the lock.
    /// </summary>
    public static string RowOnlyCard(string tag)
    {
        // Same {0} pattern as the other tag texts, so the tag the button names is the one passed
        // in. Nothing here checks it against a lock.
        return Lang.F(
            "Only card {0} opens it",
            tag);
    }

    /// <summary>"Uninstall lock" — the name of the card QR lock.</summary>
    public static string Overline => Lang.T("Uninstall lock");

    /// <summary>"Lock card" — the QR lock's name.</summary>
    public static string PlainOverline => Lang.T("Lock card");

    /// <summary>"Keep it safe. Don’t keep it on the computer."</summary>
    public static string PlainNote => Lang.T("Keep it safe. Don’t keep it on the computer.");

    /// <summary>"Made 8 Jul 2026" — in the settings card.</summary>
    public static string Made(DateTimeOffset at)
    {
        // The instant is first moved to this PC's local time, so the day shown is the local
        // calendar day. An instant late on 7 July in UTC can read "8 Jul 2026" in a zone ahead of
        // UTC. The pattern and InvariantCulture are fixed, so the date keeps the same shape and
        // English month abbreviations whatever language Lang is set to. Only the sentence around
        // it is translated.
        return Lang.F(
            "Made {0}",
            at.ToLocalTime()
                .ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>"Your lock card, NBGC" — the card is always named for its tag.</summary>
    public static string Described(string tag)
    {
        // With the English text, tag "AB12" reads "Your lock card, AB12".
        return Lang.F(
            "Your lock card, {0}",
            tag);
    }

    /// <summary>
    ///     "Cut out a card. Keep one, give one…" — printed with the card, so the paper
    ///     tells the next pair of hands what it is. Each card opens one lock, on one PC.
    /// </summary>
    public static string PrintNote => Lang.T("Cut out a card. Keep one, give one to someone you trust.");

    /// <summary>
    /// A fixed line with no tag, unlike PrintNote's neighbours that name the card, so the same
    /// words go on every printed card.
    /// </summary>
    public static string PrintFoot => Lang.T("Each card opens one lock, on one computer.");

    /// <summary>"Looking for your card…".</summary>
    public static string Looking => Lang.T("Looking for your card…");

    /// <summary>
    /// A fixed text with no tag, so it reads the same whichever card matched.
    /// </summary>
    public static string Match => Lang.T("That’s your card.");

    /// <summary>"Hold the card flat…".</summary>
    public static string Hint => Lang.T("Hold the card flat, inside the frame, close to the camera.");

    /// <summary>
    /// For a dark lens. CardScanner only moves its view to Dark after frames have stayed below
    /// CardLuma.DarkLine (42) for CardScanner.DarkAfter, one second, so a hand passing over the
    /// lens does not count.
    /// </summary>
    public static string Dark => Lang.T("Too dark to read. Find more light.");

    /// <summary>"Reading the picture…".</summary>
    public static string PictureReading => Lang.T("Reading the picture…");

    /// <summary>
    /// For a chosen picture with no QR in it. In CardScanner that state is held for PictureHold,
    /// five seconds, longer than a wrong card's 2.5.
    /// </summary>
    public static string PictureNone => Lang.T("No lock card in that picture.");

    /// <summary>"Choose a picture…" — the second way in: a picture on this PC.</summary>
    public static string ChoosePicture => Lang.T("Choose a picture…");

    /// <summary>"You can use a picture of the card instead" — under the buttons.</summary>
    public static string OrPicture => Lang.T("You can use a picture of the card instead.");

    /// <summary>"Camera" — the one-line status's prefix.</summary>
    public static string Camera => Lang.T("Camera");

    /// <summary>"Choose a camera" — when the PC has more than one.</summary>
    public static string ChooseCamera => Lang.T("Choose a camera");

    /// <summary>
    /// Title of the refused-camera case. Its line sends the person either to the platform's camera
    /// privacy setting or to a picture, matching the Settings button rather than Try again.
    /// </summary>
    public static string CameraOffTitle => Lang.T("CalneTo can’t use the camera");

    /// <summary>
    /// Both ways out are named, because a refused camera cannot be fixed from inside the scanner.
    /// </summary>
    public static string CameraOffLine =>
        Lang.T("Allow it in Settings › Privacy & security › Camera, or use a picture of the card.");

    /// <summary>"Open Settings" — a button.</summary>
    public static string OpenSettings => Lang.T("Open Settings");

    /// <summary>
    /// For a PC with no camera; the only way left is a picture, so the line names nothing else.
    /// </summary>
    public static string NoCameraTitle => Lang.T("No camera here");

    /// <summary>
    /// Kept to one short instruction, since the title has already said why.
    /// </summary>
    public static string NoCameraLine => Lang.T("Use a picture of the card.");

    /// <summary>
    /// CardScanner reaches Busy when the start answer is anything other than Started, Denied or
    /// NoCamera. It also reaches Busy when starting takes 15 seconds, or when a running camera
    /// sends no frame at all within 8 seconds. So "another app" is a likely cause, not a certain
    /// one, and the line says "may".
    /// </summary>
    public static string BusyTitle => Lang.T("The camera didn’t start");

    /// <summary>
    /// Offers Try again and a picture, since Busy is one of the states that Resume does not restart
    /// by itself.
    /// </summary>
    public static string BusyLine =>
        Lang.T(
            "Another app may be using it. Close that app and try again, or use a picture of the card.");

    /// <summary>
    /// CardScanner reaches Lost when frames stop for 8 seconds after at least one arrived, or when
    /// Failed is called while starting or running. An unplugged camera is therefore a guess, as
    /// "may" says.
    /// </summary>
    public static string LostTitle => Lang.T("The camera stopped");

    /// <summary>
    /// Like BusyLine, it ends on the picture as the other way in.
    /// </summary>
    public static string LostLine =>
        Lang.T("It may have been unplugged. Plug it back in and try again, or use a picture of the card.");

    /// <summary>"Try again" — restarts the camera. A picture stays the other way in.</summary>
    public static string TryAgain => Lang.T("Try again");

    /// <summary>
    /// A single fixed sentence with no tag or placeholder.
    /// </summary>
    public static string Consent => Lang.T("CalneTo uses the camera only while this is open, to read your card. Nothing is saved or sent.");

    /// <summary>"Card scanner" — the name the OS shows while the camera is lit.</summary>
    public static string ScannerName => Lang.T("Card scanner");

    /// <summary>"That’s not a lock card." — a QR with nothing in it.</summary>
    public static string NotCard => Lang.T("That’s not a lock card.");

    /// <summary>"This card is from a newer version…".</summary>
    public static string Newer =>
        Lang.T("This card is from a newer version of CalneTo. Update it, then try again.");

    /// <summary>"That’s a different card" — during setup, a card other than the one just made.</summary>
    public static string OtherInSetup =>
        Lang.T("That’s a different card. Hold up the one you just made.");

    /// <summary>
    ///     "This card is from an older lock…" — naming the card that is here, because
    ///     that is the one that will open it.
    /// </summary>
    public static string Older(string tag)
    {
        // Takes the tag of the card this lock expects, not the one that was shown; with tag "AB12"
        // the English reads "…Look for card AB12.".
        return Lang.F(
            "This card is from an older lock. Look for card {0}.",
            tag);
    }

    /// <summary>
    /// The text Callout uses for ProofAnswer.Wrong.
    /// </summary>
    public static string WrongCard => Lang.T("That card doesn’t open this lock.");

    /// <summary>
    /// A fixed instruction with no tag.
    /// </summary>
    public static string OpenCardLine => Lang.T("Hold your card up to the camera.");

    /// <summary>"Show your card…".</summary>
    public static string ShowCard => Lang.T("Show your card…");

    /// <summary>"No card?" — the way to a key.</summary>
    public static string NoCard => Lang.T("No card?");

    /// <summary>"Back to the camera" — from a key, back to the card.</summary>
    public static string BackToCamera => Lang.T("Back to the camera");

    /// <summary>
    ///     What the result earned. The card has its own words for a wrong card and for a
    ///     lock that took the card but did not open; the rest are shared with the key.
    /// </summary>
    public static SleepCallout? Callout(ProofAnswer? answer)
    {
        // Wrong and NotOpened use the card's own words; TooMany, NotNeeded and Unreachable use
        // KeyLockWords. NotNeeded alone is Sun-hued, because the lock is already open, and TooMany
        // alone has the Clock glyph. The NotOpened text is looked up inline rather than through a
        // property. Any other answer, including null, matches the discard arm and gives no
        // callout.
        var callout = answer switch
        {
            ProofAnswer.Wrong => new SleepCallout(WrongCard, CalloutHue.Coral, SleepGlyph.Alert),
            ProofAnswer.TooMany => new SleepCallout(KeyLockWords.TooMany, CalloutHue.Coral, SleepGlyph.Clock),
            ProofAnswer.NotNeeded => new SleepCallout(KeyLockWords.AlreadyOpen, CalloutHue.Sun, SleepGlyph.Alert),
            ProofAnswer.NotOpened => new SleepCallout(
                Lang.T("It took your card but didn’t open the lock. Try again, or write to support."),
                CalloutHue.Coral, SleepGlyph.Alert),
            ProofAnswer.Unreachable =>
                new SleepCallout(KeyLockWords.NotAnswering, CalloutHue.Coral, SleepGlyph.Alert),
            _ => null
        };
        // A null result means the caller shows no callout at all.
        return callout;
    }
}
