/*
 * Supplies every line the Remove CalneTo page and the installer's refusal show, mostly as properties
 * that pass English text through Lang.T or Lang.F, so each read follows the current written
 * language. Held, HeldButton and Installer all read the same RemovalGate: its Kind picks the case,
 * and its Until, when present, supplies the date. Locks.IsNoDate can mark that date as a lock
 * opened by key or card rather than a named day. A gate whose Kind needs a date but whose Until is
 * null fails every when guard. It then falls to the service-not-answering case in Held and
 * Installer, and to plain Remove on the button. Installer builds its sentences from literals
 * without Lang, so they stay English; only its Open case omits "Nothing was changed."
 */
using System;

using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// The words the Remove CalneTo page shows. English sits in code; another
/// written language's translated file replaces them.
/// </summary>
public static class RemovalWords
{
    /// <summary>
    /// Also the button's words whenever HeldButton meets a gate it can't date, CheckingTime and
    /// Open among them.
    /// </summary>
    public static string Remove => Lang.T("Remove CalneTo");
    public static string WhatItDoes => Lang.T("What removing does");
    public static string LockedTitle => Lang.T("CalneTo stays until your lock opens");
    /// <summary>
    /// Takes until already formatted: Held passes Full's date and time here, so this sentence names
    /// a clock time while the button names only the day.
    /// </summary>
    public static string LockedBody(string until) => Lang.F("Your Uninstall lock holds until {0}. After that, this page takes CalneTo off this PC.", until);
    public static string LockedByProofBody => Lang.T("Your Uninstall lock holds until your key or card opens it. After that, this page takes CalneTo off this PC.");
    public static string RemoveAfterOpening => Lang.T("Remove CalneTo · after the lock opens");

    /// The day, already shaped for a sentence by SleepWords.Short: today,
    /// tomorrow, this week, or a dated full day. Never a clock time, so the
    /// button matches the headline above it to the day.
    public static string RemoveAfter(string day) => Lang.F("Remove CalneTo · after {0}", day);
    public static string WaitsTitle(string until) => Lang.F("Removing waits until {0}", until);
    /// <summary>
    /// The 72 hours exist only in these words; the moment the wait ends comes from the gate's
    /// Until.
    /// </summary>
    public static string WaitsBody => Lang.T("A 72-hour wait runs first, as it does for turning a protection off. After it, this page takes CalneTo off this PC.");
    public static string SleepTitle(string day) => Lang.F("Sleep mode is strict until {0}", day);
    public static string SleepBody => Lang.T("You chose to keep Sleep mode on until then, so CalneTo stays until that day.");
    public static string UnreadableTitle => Lang.T("CalneTo Service isn’t answering");
    public static string UnreadableBody => Lang.T("The Uninstall lock lives in CalneTo Service, so it can’t be read until the service answers.");
    public static string FixIt => Lang.T("Fix it");
    public static string ReadyTitle => Lang.T("Remove CalneTo from this PC?");
    public static string ReadyBody => Lang.T("CalneTo takes each part away in turn. Windows will ask for an administrator’s permission.");
    public static string RemovingTitle => Lang.T("Removing CalneTo");
    public static string HandingBody => Lang.T("Windows’ uninstaller is taking CalneTo away. This window closes when it’s done.");
    public static string TryAgain => Lang.T("Try again");
    public static string Working => Lang.T("Working…");
    /// <summary>
    /// Cancelled, Failed, Busy and RestartNote are what Note returns for the matching RemovalNote;
    /// any other note gives null, so no line shows.
    /// </summary>
    public static string Cancelled => Lang.T("Removing didn’t start. Nothing was changed.");
    public static string Failed => Lang.T("Windows’ uninstaller stopped before CalneTo was removed. Nothing was changed. Try again.");
    public static string Busy => Lang.T("Another installation is running. Try again once it ends.");
    public static string OwnBody => Lang.T("CalneTo is taking each part away. It takes a few seconds.");
    public static string PartRemoved => Lang.T("Removed");
    public static string WaitingForOk => Lang.T("Waiting for your OK…");
    public static string RemovedTitle => Lang.T("CalneTo is off this PC");
    public static string RemovedBody => Lang.T("Your internet works as it did before CalneTo. Its last files go when you close this window.");
    public static string RestartNote => Lang.T("Restart this PC to finish. Windows still holds a part of CalneTo until then.");
    public static string Close => Lang.T("Close");
    public static string NotInstalledTitle => Lang.T("CalneTo’s installer didn’t put CalneTo here");
    public static string NotInstalledBody => Lang.T("This copy of CalneTo was set up without its installer, so this page can’t remove it.");
    public static string Protection => Lang.T("Protection");
    public static string Browsers => Lang.T("Browsers’ settings");
    public static string Services => Lang.T("CalneTo Service and CalneTo Watch");
    public static string App => Lang.T("CalneTo app");
    /// <summary>
    /// Rebuilt on every read from the current translations, always in the same order: protection,
    /// browsers' settings, the services, then the app.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Parts =>
        [Protection, Browsers, Services, App];
    public static string SignOutOrRemove => Lang.T("Sign out or remove");
    public static string ThisPc => Lang.T("This PC");
    public static string RemoveLine => Lang.T("Takes CalneTo off this PC, part by part");

    /// Such as "Thu, Jul 3, 2026, 8:15 AM": the readable date and the time
    /// together. The day comes first.
    public static string Full(DateTimeOffset date, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // With no culture or zone given, the current culture and the PC's local zone apply;
        // passing both makes the result independent of the machine's settings.
        var uses = culture ?? System.Globalization.CultureInfo.CurrentCulture;
        // The date part is read after converting to the zone, so an instant late in the UTC day
        // can show the next or previous day; the time part comes from SleepWords.Time with the
        // same culture and zone.
        return TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local)
            .ToString("ddd, MMM d, yyyy", uses) + ", " + SleepWords.Time(date, uses, zone);
    }

    /// The page for a removal the gate holds. Locked means one of two
    /// things, kept apart: a date it can name, or a lock opened with a key
    /// or a card, which runs to no named date at all.
    public static (string Title, string? Body, bool Checking) Held(RemovalGate gate, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // Returns a title, an optional body, and a flag for showing that the time is still being
        // checked.
        switch (gate.Kind)
        {
            // IsNoDate separates a key-or-card lock from a dated one; only the dated lock is
            // formatted with Full and named in the body.
            case RemovalGateKind.LockedUntil when gate.Until is { } dated:
                return Locks.IsNoDate(dated)
                    ? (LockedTitle, LockedByProofBody, false)
                    : (LockedTitle, LockedBody(Full(dated, culture, zone)), false);
            // The only case that sets the checking flag, and the only one with no body: the locked
            // title stands alone until the check ends.
            case RemovalGateKind.CheckingTime:
                return (LockedTitle, null, true);
            // Sleep names only the day through SleepWords.Short, whereas the wait below uses
            // ShortWithTime, so the waits title can carry an hour as well.
            case RemovalGateKind.SleepStrictUntil when gate.Until is { } to:
                return (SleepTitle(SleepWords.Short(to, now, culture, zone)), SleepBody, false);
            case RemovalGateKind.WaitsUntil when gate.Until is { } wait:
                return (WaitsTitle(SleepWords.ShortWithTime(wait, now, culture, zone)), WaitsBody, false);
            default:
                return (UnreadableTitle, UnreadableBody, false);
        }
    }

    /// The button's words: a lock opened by a key or a card, otherwise the
    /// named day it waits for. Never a fixed "Remove CalneTo" over a word that
    /// says what it waits for.
    public static string HeldButton(RemovalGate gate, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null) => gate.Kind switch
    {
        RemovalGateKind.LockedUntil when gate.Until is { } dated =>
            Locks.IsNoDate(dated)
                ? RemoveAfterOpening
                : RemoveAfter(SleepWords.Short(dated, now, culture, zone)),
        RemovalGateKind.SleepStrictUntil or RemovalGateKind.WaitsUntil when gate.Until is { } until =>
            RemoveAfter(SleepWords.Short(until, now, culture, zone)),
        _ => Remove,
    };

    /// The line a removal leaves, or null while there is none.
    public static string? Note(RemovalNote note) => note switch
    {
        RemovalNote.Cancelled => Cancelled,
        RemovalNote.Failed => Failed,
        RemovalNote.Busy => Busy,
        RemovalNote.Restart => RestartNote,
        _ => null,
    };

    /// The plain-English line a removal refused with: the words a person sees
    /// in the installer's own wizard. Every refusal says nothing was changed,
    /// so the line never leaves it to guess.
    public static string Installer(RemovalGate gate, DateTimeOffset now, System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null) => gate.Kind switch
    {
        RemovalGateKind.LockedUntil when gate.Until is { } dated =>
            Locks.IsNoDate(dated)
                ? "CalneTo stays until your key or card opens your Uninstall lock. Open CalneTo to see your lock. Nothing was changed."
                : "CalneTo stays until your lock opens on "
                    + Full(dated, culture, zone)
                    + ". Open CalneTo to see your lock. Nothing was changed.",
        RemovalGateKind.SleepStrictUntil when gate.Until is { } until =>
            "Sleep mode is strict until "
                + SleepWords.Short(until, now, culture, zone)
                + ", so CalneTo stays until that day. Nothing was changed.",
        RemovalGateKind.WaitsUntil when gate.Until is { } wait =>
            "Removing waits until " + SleepWords.ShortWithTime(wait, now, culture, zone)
                + ": a 72-hour wait runs first, as it does for turning a protection off. Nothing was changed.",
        RemovalGateKind.CheckingTime =>
            "CalneTo stays until your lock opens. It opens once CalneTo checks the time, which needs the internet. Nothing was changed.",
        RemovalGateKind.Open => "CalneTo can be removed now.",
        _ =>
            "CalneTo Service isn’t answering, so whether your lock holds can’t be read. Open CalneTo and fix it first. Nothing was changed.",
    };
}
