/*
 * Defines the policy's settings sections: category switches, site and keyword lists, per-app
 * rules, workaround guards, a sleep window with an optional lock, a morning switch and panic
 * thresholds. Each section can copy itself so an edit never touches the stored instance.
 * List-holding types compare their lists element by element. Some values are kept in a plain
 * property and reach JSON through a nullable twin, so a null on the wire falls back to the same
 * default as a missing key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy
{
    public sealed record Blocker
    {
        /// <summary>
        /// An empty `with` gives a new record with the same values; every field here is a bool, so
        /// nothing is shared.
        /// </summary>
        public Blocker Copy() => this with { };

        [JsonPropertyName("adult")] public bool Adult { get; set; }
        [JsonPropertyName("strict")] public bool Strict { get; set; }
        [JsonPropertyName("safeDNS")] public bool SafeDns { get; set; }
        [JsonPropertyName("safeSearch")] public bool SafeSearch { get; set; }
        [JsonPropertyName("youTubeStrict")] public bool YouTubeStrict { get; set; }
    }

    public sealed class Lists : IEquatable<Lists>
    {
        /// <summary>
        /// Each list is rebuilt, so adding to the copy's Sites leaves the original unchanged.
        /// </summary>
        public Lists Copy() => new()
        {
            Sites = new List<string>(Sites),
            Keywords = new List<string>(Keywords),
            Allow = new List<string>(Allow),
        };

        [JsonPropertyName("sites")]
        public List<string> Sites { get; [param: AllowNull] set => field = value ?? []; } = [];

        [JsonPropertyName("keywords")]
        public List<string> Keywords { get; [param: AllowNull] set => field = value ?? []; } = [];

        [JsonPropertyName("allow")]
        public List<string> Allow { get; [param: AllowNull] set => field = value ?? []; } = [];

        /// <summary>
        /// Comparison is order-sensitive: ["a","b"] and ["b","a"] are not equal.
        /// </summary>
        public bool Equals(Lists? other) =>
            other is not null && Sites.SequenceEqual(other.Sites)
            && Keywords.SequenceEqual(other.Keywords)
            && Allow.SequenceEqual(other.Allow);

        public override bool Equals(object? obj) => Equals(obj as Lists);

        /// <summary>
        /// Hashing only the counts keeps equal lists on equal hashes, since equal sequences always
        /// have equal lengths.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Sites.Count, Keywords.Count, Allow.Count);
    }

    /// <summary>A closure written in terms of bundle IDs rather than domains.</summary>
    public sealed record AppRule : IJsonOnDeserialized
    {
        /// <summary>
        /// Used by the JSON reader, which then fills the required members from the payload.
        /// </summary>
        public AppRule()
        {
        }

        [SetsRequiredMembers]
        public AppRule(string bundleID, RuleKind kind, int? limitMinutes = null, IReadOnlyList<DailyWindow>? windows = null, string? teamID = null)
        {
            BundleID = bundleID;
            TeamID = teamID;
            Kind = kind;
            LimitMinutes = limitMinutes;
            // A missing windows argument becomes an empty list, matching the property's own
            // default.
            Windows = windows ?? [];
        }

        [JsonPropertyName("bundleID")]
        public required string BundleID { get; init; }

        [JsonPropertyName("teamID")]
        public string? TeamID { get; init; }

        [JsonPropertyName("kind")]
        public required RuleKind Kind { get; init; }

        [JsonPropertyName("limitMinutes")]
        public int? LimitMinutes { get; init; }

        [JsonPropertyName("windows")]
        public IReadOnlyList<DailyWindow> Windows { get; [param: AllowNull] init => field = value ?? []; } = [];

        /// <summary>The key this rule is filed under.</summary>
        [JsonIgnore]
        public string Key => $"app:{BundleID}";

        /// <summary>The minutes of the day this rule closes: all of them for an
        /// <c>Always</c> rule, its windows for a <c>BlockedAt</c> rule, and what
        /// its windows leave open for an <c>AllowedAt</c> rule.</summary>
        [JsonIgnore]
        public HashSet<int> ClosedMinutes => ClosedMinutesOf(Kind, Windows);

        /// <summary>
        /// The windows' minutes are merged first. An Always rule ignores them, while AllowedAt
        /// takes the day minus the merged set. For example, one AllowedAt window covering minutes
        /// 600–659 closes every other minute of the day. An unlisted kind yields null.
        /// </summary>
        internal static HashSet<int> ClosedMinutesOf(RuleKind kind, IReadOnlyList<DailyWindow> windows)
        {
            var covered = new HashSet<int>();
            foreach (var window in windows)
            {
                covered.UnionWith(window.Minutes);
            }
            return kind switch
            {
                RuleKind.Always => DailyWindow.WholeDay(),
                RuleKind.BlockedAt => covered,
                RuleKind.AllowedAt => [.. DailyWindow.WholeDay().Except(covered)],
                _ => null!,
            };
        }

        void IJsonOnDeserialized.OnDeserialized()
        {
            // A payload with "bundleID": null would otherwise pass, leaving Key as "app:" with no
            // ID.
            if (BundleID is null)
            {
                throw new JsonException("An app rule needs its bundleID.");
            }
        }

        /// <summary>
        /// This replaces the record's own equality, which would compare the Windows lists by
        /// reference rather than by content.
        /// </summary>
        public bool Equals(AppRule? other) =>
            other is not null && BundleID == other.BundleID && TeamID == other.TeamID
            && Kind == other.Kind && LimitMinutes == other.LimitMinutes
            && Windows.SequenceEqual(other.Windows);

        /// <summary>
        /// Windows enters the hash by count alone, which stays consistent with the
        /// element-by-element Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(BundleID, TeamID, Kind, LimitMinutes, Windows.Count);
    }

    public sealed record Workarounds
    {
        /// <summary>
        /// All fields are bools, so an empty `with` is a full copy.
        /// </summary>
        public Workarounds Copy() => this with { };

        [JsonPropertyName("privateWindows")] public bool PrivateWindows { get; set; }
        [JsonPropertyName("newBrowsers")] public bool NewBrowsers { get; set; }
        [JsonPropertyName("vpnApps")] public bool VpnApps { get; set; }
        [JsonPropertyName("virtualMachines")] public bool VirtualMachines { get; set; }
        [JsonPropertyName("newApps")] public bool NewApps { get; set; }
        [JsonPropertyName("mirroring")] public bool Mirroring { get; set; }
    }

    public sealed class Sleep : IEquatable<Sleep>
    {
        /// <summary>
        /// Kept out of JSON directly; WindowOnWire carries it so that a null maps to DefaultWindow.
        /// </summary>
        [JsonIgnore]
        public DailyWindow Window { get; set; } = DefaultWindow;

        public Sleep Copy() => new()
        {
            On = On,
            Window = Window,
            AllowApps = new List<string>(AllowApps),
            Locked = Locked,
            LockedUntil = LockedUntil,
        };

        /// <summary>The end of the lock while it still holds: until the trusted
        /// date passes it, and always while the time is not trusted.</summary>
        public DateTimeOffset? HeldUntil(TrustedNow now)
        {
            // Without Locked, a stored LockedUntil is ignored. For example, with a lock until
            // 07:00: a trusted 06:00 returns 07:00, a trusted 08:00 returns null, and an untrusted
            // clock returns 07:00 whatever it reads.
            var until = Locked ? LockedUntil : null;
            return until is { } u && (u > now.Date || !now.IsTrusted) ? u : null;
        }

        [JsonPropertyName("on")] public bool On { get; set; }

        [JsonInclude]
        [JsonPropertyName("window")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public DailyWindow? WindowOnWire
        {
            get => Window;
            // A missing key never reaches this setter, so Window keeps its initializer; an
            // explicit null gets the same default here.
            set => Window = value ?? DefaultWindow;
        }

        /// <summary>11 pm through 06:00, by the minute.</summary>
        public static DailyWindow DefaultWindow => new(23 * 60, 6 * 60);

        [JsonPropertyName("allowApps")]
        public List<string> AllowApps { get; [param: AllowNull] set => field = value ?? []; } = [];

        [JsonPropertyName("locked")] public bool Locked { get; set; }
        [JsonPropertyName("lockedUntil")] public DateTimeOffset? LockedUntil { get; set; }

        public bool Equals(Sleep? other) =>
            other is not null && On == other.On && Window == other.Window
            && AllowApps.SequenceEqual(other.AllowApps)
            && Locked == other.Locked && LockedUntil == other.LockedUntil;

        public override bool Equals(object? obj) => Equals(obj as Sleep);

        /// <summary>
        /// AllowApps is left out of the hash; equal objects still hash alike because the remaining
        /// fields all take part in Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(On, Window, Locked, LockedUntil);
    }

    public sealed record Morning
    {
        public Morning Copy() => this with { };

        [JsonPropertyName("on")] public bool On { get; set; }
    }

    public sealed record AutoPanic
    {
        public AutoPanic Copy() => this with { };

        [JsonPropertyName("on")] public bool On { get; set; }

        /// <summary>
        /// Stored outside JSON; ThresholdOnWire reads and writes it, turning a null into 7 to match
        /// the initializer.
        /// </summary>
        [JsonIgnore]
        public int Threshold { get; set; } = 7;

        [JsonInclude]
        [JsonPropertyName("threshold")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int? ThresholdOnWire
        {
            get => Threshold;
            set => Threshold = value ?? 7;
        }

        /// <summary>
        /// Uses the same pattern as Threshold: WindowMinutesOnWire maps a null to 2, the initial
        /// value.
        /// </summary>
        [JsonIgnore]
        public int WindowMinutes { get; set; } = 2;

        [JsonInclude]
        [JsonPropertyName("windowMinutes")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int? WindowMinutesOnWire
        {
            get => WindowMinutes;
            set => WindowMinutes = value ?? 2;
        }
    }
}
