/*
 * Decides what this device tells the user when it connects after another device touched the shared
 * streak, and builds the reset and end operations it queues. KindOf and BrowserOf read a Device's
 * lowercased Platform, Os and Name. ChangeOf and Already compare the held streak id with the
 * running one and with a Previous record, then pick a Told value or return null to stay silent.
 * QueueReset, QueueEnd and EndTargetOf attach an id only when it passes IsServerId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Streak;

/// <summary>
/// Que faire de la flamme quand ce poste se connecte, apres qu'un autre poste l'a
/// touchee. <see cref="KindOf"/> CLASSE le poste, <see cref="BrowserOf"/> nomme son navigateur.
/// </summary>
public static class StreakAcross
{
    /// <summary>
    /// Caps the whole queue in QueueReset, counting end ops as well as resets.
    /// </summary>
    public const int ResetsMax = 20;

    public enum Kind { Phone, Browser, Mac, Windows, Other }

    /// <summary>
    /// Platform wins over Os: Platform "windows" with Os "android" gives Windows. Os is read only
    /// when Platform matched nothing known, and Name comes last, so Name "Firefox" with no platform
    /// gives Browser.
    /// </summary>
    public static Kind KindOf(Device d)
    {
        var p = d.Platform?.ToLowerInvariant() ?? "";
        var os = d.Os?.ToLowerInvariant() ?? "";
        if (p is "android" or "ios") return Kind.Phone;
        if (Browsers.ContainsKey(p)) return Kind.Browser;
        if (p == "macos") return Kind.Mac;
        if (p == "windows") return Kind.Windows;
        if (os is "android" or "ios") return Kind.Phone;
        // Un navigateur reconnu quand il n'est ni telephone ni ordinateur.
        var name = d.Name?.ToLowerInvariant();
        return name is not null && Browsers.ContainsKey(name) ? Kind.Browser : Kind.Other;
    }

    /// <summary>
    /// Platform is tried before Name; a device matching neither, or with both null, is named
    /// Chrome.
    /// </summary>
    public static string BrowserOf(Device d) =>
        Browsers.GetValueOrDefault(d.Platform?.ToLowerInvariant() ?? "")
        ?? Browsers.GetValueOrDefault(d.Name?.ToLowerInvariant() ?? "")
        ?? "Chrome";

    static readonly Dictionary<string, string> Browsers = new()
    {
        ["chrome"] = "Chrome", ["edge"] = "Edge", ["brave"] = "Brave", ["opera"] = "Opera", ["firefox"] = "Firefox",
    };

    /// <summary>Les autres postes qui la gardent, hors ce poste.</summary>
    public static IReadOnlyList<Device> OtherKeepers(IEnumerable<Listed> list, string? me) => list
        .Where(l => !l.ThisDevice && l.Device.Id != me && (l.KeepsStreak || l.Guarding == true))
        .Select(l => l.Device).ToList();

    /// <summary>Que dire a l'arrivee, ou rien (meme flamme, ou coupee par ce poste).</summary>
    public static Change? ChangeOf(string? held, string? running, Previous? previous, string? me)
    {
        // Nothing to report when no streak is held or the held one is still running.
        if (held is null || held == running) return null;
        // A Previous record counts only for the held streak. If this device ended it, stay silent;
        // otherwise "slip" maps to Reset, "protection_off" to Off and any other reason to Changed,
        // along with who ended it and when.
        if (previous is not null && previous.StreakId == held)
            return previous.EndedBy?.Id is { } endedBy && endedBy == me
                ? null : new Change(Told: previous.Reason switch
                {
                    "slip" => Told.Reset,
                    "protection_off" => Told.Off,
                    _ => Told.Changed,
                }, Device: previous.EndedBy, At: previous.EndedAt);
        // The held streak was replaced but no record matches, so report a bare change with no
        // device or time.
        return new Change(Told.Changed, null, null);
    }

    /// <summary>L'arret tombe sur une flamme deja coupee : on ne signale pas un arret qu'on n'a pas fait.</summary>
    public static Change? Already(string? held, Previous? previous, string? me)
    {
        // Silent only when the matching record names this device as the one that ended it;
        // otherwise Already, with device and time only when the record matches.
        if (previous is not null && previous.StreakId == held && previous.EndedBy?.Id == me) return null;
        var past = previous is not null && previous.StreakId == held;
        return new Change(Told.Already, past ? previous!.EndedBy : null, past ? previous!.EndedAt : null);
    }

    /// Le reset s'ajoute a la fin ; seul le premier reset de la file porte l'identifiant. On garde les ResetsMax derniers.
    public static List<Op> QueueReset(IReadOnlyList<Op> queue, string? shown, long at, string opId)
    {
        // Only the first queued reset carries the id. With an empty queue and shown "s1" the op
        // gets "s1", and a second reset gets null; local or blank ids never go out.
        var streakId = shown is not null && IsServerId(shown) && !queue.Any(o => o.Kind == Op.Reset) ? shown : null;
        var list = queue.Append(new Op(Op.Reset, streakId, at, opId)).ToList();
        // Keeps the newest ResetsMax entries: with 20 queued, appending makes 21 and GetRange(1,
        // 20) drops the oldest.
        return list.Count <= ResetsMax ? list : list.GetRange(list.Count - ResetsMax, ResetsMax);
    }

    /// L'arret s'ajoute a la fin ; il ne porte l'identifiant que si la file etait vide.
    public static List<Op> QueueEnd(IReadOnlyList<Op> queue, string? held, long at, string opId) =>
        queue.Append(new Op(Op.End, held is not null && IsServerId(held) && queue.Count == 0 ? held : null, at, opId, "protection_off")).ToList();

    /// <summary>
    /// Une flamme se coupe ici. Pas de flamme, pas de cible. Si l'origine n'a pas pu
    /// etre lue, l'arret part sans nom ; sinon on ne vise que la flamme lancee par ce poste.
    /// </summary>
    public static EndTarget EndTargetOf(string? held, string? running, string? startedBy, string? me, bool originKnown)
    {
        // A held server id is targeted directly, whatever running or the origin say.
        if (held is not null && IsServerId(held)) return EndTarget.Named(held);
        if (running is null) return EndTarget.Nothing;
        if (!originKnown) return EndTarget.Unnamed;
        // Only a streak this device started is named, and a null startedBy never matches.
        return startedBy is not null && startedBy == me ? EndTarget.Named(running) : EndTarget.Nothing;
    }

    /// <summary>
    /// "local-7" and " \t" are rejected; "Local-7" passes because the prefix check is ordinal and
    /// case-sensitive.
    /// </summary>
    public static bool IsServerId(string? id) => id is not null && id.Trim(' ', '\t').Length > 0 && !id.StartsWith("local", StringComparison.Ordinal);

    // ── entrees ──

    public sealed record Device(string Id,
        string? Platform = null, string? Name = null, string? Model = null, string? Os = null);

    /// <summary>
    /// OtherKeepers treats a null Guarding as not guarding.
    /// </summary>
    public sealed record Listed(Device Device, bool ThisDevice, bool KeepsStreak, bool? Guarding);

    public sealed record Previous(string StreakId, long? EndedAt, string Reason, Device? EndedBy);

    public sealed record Change(Told Told, Device? Device, long? At);

    public sealed record Op(string Kind, string? StreakId, long At, string OpId, string? Reason = null)
    {
        /// <summary>
        /// QueueReset searches the queue for a Reset op to decide whether to send the id.
        /// </summary>
        public const string Reset = "reset", End = "end";
    }

    /// Les trois choses : un id, l'arrêt dont l'origine n'a pas pu être lue, rien.
    public enum EndTargetKind { Named, Nothing, Unnamed }

    public sealed record EndTarget(EndTargetKind Kind, string? Id = null)
    {
        public static EndTarget Named(string id) => new(EndTargetKind.Named, id);
        /// <summary>
        /// Nothing and Unnamed are shared instances, though record equality compares Kind and Id
        /// anyway.
        /// </summary>
        public static readonly EndTarget Nothing = new(EndTargetKind.Nothing);
        /// Une flamme s'est coupee sans que le serveur dise laquelle ni par qui.
        public static readonly EndTarget Unnamed = new(EndTargetKind.Unnamed);
    }
    /// <summary>
    /// Already comes only from Already; the other three come from ChangeOf.
    /// </summary>
    public enum Told { Reset, Off, Changed, Already }
}
