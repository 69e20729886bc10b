/*
 * Builds every visible line of the friends feature through T and F, formatting larger counts with
 * KipWords.Number. Lines that depend on a count branch on one. In English, One returns a written
 * singular sentence; other languages get the counted template formatted with 1, and the
 * translation handles the plural form. A few lines skip translation: TagMore, and the singular of
 * WalkingCount. DayLine and NameOf supply fallbacks when a friend has no day or an empty name.
 */
using static CalneTo.Core.Languages.Lang;
using CalneTo.Core.Community.People;

namespace CalneTo.Core.Journey.Friends;

/// <summary>Lines of walking with friends, translated per locale.</summary>
public static class FriendsWords
{
    // --- The chip on the stone --------------------------------------
    public static string ChipEmpty => T("Friends");

    /// <summary>
    /// For n = 1, English gets its own sentence and other languages get the counted template with
    /// 1. For n = 3, the template gets KipWords.Number(3) in {0}.
    /// </summary>
    public static string ChipDescription(int n) => n == 1
        ? One("1 friend walks with you. Open the list.", F("{0} friends walk with you. Open the list.", 1))
        : F("{0} friends walk with you. Open the list.", KipWords.Number(n));

    public static string ChipEmptyDescription => T("Walk with friends. Find out how.");

    /// <summary>Names on the stone itself.</summary>
    public static string TagMore(string name, int more) => $"{name} +{more}";
    /// <summary>
    /// The name fills {0} and the day fills {1}; a translation may reorder the slots but must keep
    /// both.
    /// </summary>
    public static string OnStoneOne(string name, int day) => F("{0}, Day {1}. Open their card.", name, day);

    /// <summary>
    /// Here more counts the friends besides name: three friends on a stone give more = 2 and the
    /// plural template. The raw number is used, not KipWords.Number.
    /// </summary>
    public static string OnStoneMany(string name, int more, int day) => more == 1
        ? One($"{name} and 1 more friend on Day {day}. Open the list.",
              F("{0} and {1} more friends on Day {2}. Open the list.", name, 1, day))
        : F("{0} and {1} more friends on Day {2}. Open the list.", name, more, day);

    public static string GhostTag => T("Friends?");
    public static string GhostDescription => T("No friends walk with you yet. Find out how.");

    /// <summary>Edge markers: a friend's name and day, with how many
    /// more are there.</summary>
    public static string Edge(string name, int day) => F("{0} · Day {1}", name, day);
    /// <summary>
    /// Like Edge, with the count of extra friends in {1}. There is no singular branch here, so more
    /// = 1 also uses this template.
    /// </summary>
    public static string EdgeMore(string name, int more, int day) => F("{0} +{1} · Day {2}", name, more, day);
    public static string EdgeUp(string name, int day) => F("{0}, Day {1}, up the path. Go there.", name, day);
    public static string EdgeDown(string name, int day) => F("{0}, Day {1}, further along the path. Go there.", name, day);

    /// <summary>How many friends walk alongside you, told in the
    /// arrival card.</summary>
    public static string Arrived(int n) => n == 1
        ? One("1 friend walks with you", F("{0} friends walk with you", 1))
        : F("{0} friends walk with you", KipWords.Number(n));

    /// <summary>The arrival card itself: the day reached and how many
    /// friends walked on with you.</summary>
    public static string WalkedOn(int day, int n) => n == 1
        ? One($"Day {day} · you and 1 friend walked on", F("Day {0} · you and {1} friends walked on", day, 1))
        : F("Day {0} · you and {1} friends walked on", day, KipWords.Number(n));

    /// <summary>The climb line: a friend reached a stage.</summary>
    public static string Climbed(string name, string stage) => F("{0} reached {1}", name, stage);

    public static string SparkFrom(string name) => F("{0} sent you a spark", name);

    /// <summary>
    /// others counts the senders besides name, so two senders give others = 1 and the singular
    /// branch.
    /// </summary>
    public static string SparksFrom(string name, int others) => others == 1
        ? One(name + " and 1 other sent you sparks", F("{0} and {1} others sent you sparks", name, 1))
        : F("{0} and {1} others sent you sparks", name, others);

    public static string SparkSentToast(string name) => F("Spark sent to {0}", name);

    /// <summary>
    /// NameOf uses this when a friend's name is empty.
    /// </summary>
    public static string Someone => T("A friend");

    /// <summary>A friend's day and the band it falls in.</summary>
    public static string DayStage(int day, string stage) => F("Day {0} · {1}", day, stage);
    /// <summary>
    /// DayLine shows this instead of a day and stage when the friend has no day.
    /// </summary>
    public static string Away => T("Away for now");
    public static string AwayLine(string name) => F("{0} hasn’t been around for a few days. They’ll be back on your trail when they are.", name);
    public static string HiddenLine => T("Hidden from your trail");

    public static string SendSpark => T("Send a spark");
    public static string SparkSent => T("Spark sent today");
    public static string SparkNoneLeft => T("No sparks left today");
    public static string SparkLine => T("A spark says “keep going”. No words, just a spark. One a day.");
    public static string SparkNoneLeftLine => T("You’ve sent all of today’s sparks. More tomorrow.");
    public static string SparkFailed => T("Couldn’t send it. Try again.");
    public static string SparkNotFriend(string name) => F("{0} doesn’t walk with you any more.", name);
    public static string ViewProfile => T("Profile");

    public static string Hide => T("Hide");
    public static string Show => T("Show");

    /// <summary>Your walking friends: the list doubles as the settings
    /// panel.</summary>
    public static string WalkingTitle => T("Walking with you");

    public static string OnDayTitle(int day) => F("On Day {0}", day);

    /// <summary>
    /// The singular is the literal "1 friend", so it does not go through T and reads the same in
    /// every locale. Other counts use the translated template.
    /// </summary>
    public static string WalkingCount(int n) => n == 1 ? "1 friend" : F("{0} friends", KipWords.Number(n));

    /// <summary>
    /// Takes an already built line and adds the hidden marker through the translated template.
    /// </summary>
    public static string RowHidden(string line) => F("{0} · hidden", line);
    public static string SparkTo(string name) => F("Send {0} a spark", name);
    public static string SparkSentTo(string name) => F("Spark sent to {0} today", name);
    public static string NoneYet => T("No friends here yet.");
    public static string WalkOffLine => T("Walk with friends is off: you’re not on their trails.");
    public static string TurnOn => T("Turn on");
    public static string PrivacyLine => T("Friends see your day and your Ember, nothing else.");

    /// <summary>Pick the English or the counted line: English has
    /// its own singular wording, other languages use the counted one.</summary>
    private static string One(string english, string counted)
        => Current == "en" ? english : counted;

    // --- Walking with friends, from the community screen ------------
    public static string WalkSwitch => T("Walk with friends");
    public static string InviteTitle => T("Walk with friends");

    public static string InviteLine => T("Follow someone in the community and, when they follow you back, they walk on your trail, each on their own day. Send them a spark to keep going.");

    /// <summary>
    /// The guest version of InviteLine, which starts by asking the user to sign in.
    /// </summary>
    public static string InviteLineGuest => T("Sign in, then follow people in the community. Friends who follow you back walk on your trail, each on their own day.");
    public static string Find => T("Find friends in the community");
    public static string SignIn => T("Sign in");

    // --- The arrival card --------------------------------------------
    /// <summary>One friend is already past the day you just reached.</summary>
    public static string WavingOne(string name) => F("{0} is already past here, waving you on", name);

    /// <summary>
    /// more counts the friends beyond name. With more = 1, English gets its own sentence; otherwise
    /// the counted template gets the raw number, not KipWords.Number.
    /// </summary>
    public static string WavingMore(string name, int more) => more == 1
        ? One(name + " and 1 more friend are already past here, waving you on",
              F("{0} and {1} more friends are already past here, waving you on", name, 1))
        : F("{0} and {1} more friends are already past here, waving you on", name, more);

    /// <summary>A friend's day and stage, or away when there is no day.</summary>
    public static string DayLine(TrailFriend f) => f.Day is int d
        ? DayStage(d, EmberStages.Title(EmberStages.ForDay(d)))
        : Away;

    /// <summary>A friend without a name shows as "A friend".</summary>
    public static string NameOf(TrailFriend f) => f.Name.Length > 0 ? f.Name : Someone;
}
