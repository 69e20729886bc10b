/*
 * Gives the journey feature one JourneyFriends built from the live people transport, a user-id
 * callback and a JSON-file store. The first For call builds and caches it, and later calls return
 * that same instance. The store reads its file once into memory and rewrites the whole file on
 * each Set.
 */
namespace CalneTo.App.Journey;

using CalneTo.App.Community.People;
using CalneTo.App.Services;
using CalneTo.Core.Journey.Friends;
using CalneTo.Core.Kip;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The app's part for the shared Journey Friends contract.</summary>
internal static class FriendsLink
{
    /// <summary>One signed in user, one shared Friends contract for that run.</summary>
    private static JourneyFriends? s_friends;

    public static Action? Community { get; set; }


    /// <summary>Gets or builds the one shared contract for a signed in user.</summary>
    public static JourneyFriends For(Account account)
    {
        // The first account passed wins; later calls ignore their account argument.
        if (s_friends != null) return s_friends;

        KipTransport reach = PeopleLink.Live(account);
        // Checked on every call, so after sign-out or a guest switch this yields null.
        Func<string?> who = () => account.SignedIn && account.User is AccountUser u && !u.IsGuest && u.Id is { Length: > 0 } ? u.Id : null;
        var trail = new FriendsTrail(reach, who, FriendsLink.Keep(), null);
        return s_friends = new(trail, null);
    }

    /// <summary>Opens a Friend's profile.</summary>
    public static void Profile(TrailFriend f)
        => PeopleHost.Current?.OpenPerson(f.Id, f.Name);

    private static IFriendsKeep Keep()
        => new FileKeep(Path.Combine(AppInfo.DataFolder, "friends-trail.json"));

    private sealed class FileKeep : IFriendsKeep
    {
        private readonly string _file;
        private JsonObject? _values;


        public FileKeep(string file) => _file = file;

        private JsonObject Values()
        {
            if (_values != null) return _values;
            try
            {
                // A missing file, or a root that is not an object such as an array, leaves null.
                _values = File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file)) as JsonObject : null;
            }
            catch (Exception ex) when (
                ex is IOException
                or UnauthorizedAccessException
                or JsonException)
            { }
            // On any read failure this starts empty, so Get returns null for every key.
            return _values ??= new JsonObject();
        }

        public string? Get(string key)
            => (Values()[key] as JsonValue)?.TryGetValue(out string? v) == true ? v : null;

        public void Set(string key, string? value)
        {
            JsonObject o = Values();
            // A null value deletes the key rather than storing JSON null.
            if (value == null) o.Remove(key);
            else o[key] = value;
            try
            {
                File.WriteAllText(_file, o.ToJsonString());
            }
            catch (Exception ex) when (
                ex is IOException
                or UnauthorizedAccessException)
            {   // Values stay in memory if the write fails
            }
        }
    }
}
