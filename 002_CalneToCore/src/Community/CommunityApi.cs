/*
 * Turns each chat action into a KipRequest holding an HTTP verb, a path with query relative to the
 * community service, and a JSON body string or null for reads and deletes. Query values are
 * written straight into the path, and ids from the caller are escaped before they become a query
 * value or a path segment. Responses come back through Data, which unwraps an optional data
 * envelope, and through CommunityRefusals, which maps a refused answer's code and status to a
 * CommunityRefusal. The builders share no state and need no call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community
{
    /// <summary>
    /// The Community chat calls, each built as a <see cref="KipRequest"/>.
    /// </summary>
    public static class CommunityApi
    {
        /// <summary>The live socket, for pushes and the room count.</summary>
        public static readonly Uri SocketUrl = new Uri("wss://community.example/api/community/ws?sub=1");

        public static KipRequest Messages(int limit = 100)
        {
            // The limit goes into the query as given, with no range check, so Messages(20) asks
            // for community/messages?limit=20.
            return new KipRequest("GET", "community/messages?limit=" + limit, null);
        }

        /// <summary>What changed since the message and event cursors.</summary>
        public static KipRequest Sync(long afterSeq, long afterEventSeq, int limit = 100, int? maxCatchUp = null)
        {
            // Integers need no escaping; Sync(120, 7) gives
            // community/messages/sync?after_seq=120&after_event_seq=7&limit=100.
            string query = "community/messages/sync?after_seq=" + afterSeq
                + "&after_event_seq=" + afterEventSeq + "&limit=" + limit;
            // With no value the max_catch_up parameter is left out entirely rather than sent
            // empty.
            if (maxCatchUp.HasValue)
            {
                query += "&max_catch_up=" + maxCatchUp.Value;
            }
            return new KipRequest("GET", query, null);
        }

        /// <summary>The page above the oldest seq in hand.</summary>
        public static KipRequest History(long beforeSeq, int limit = 50)
        {
            return new KipRequest("GET", "community/messages/history?before_seq=" + beforeSeq + "&limit=" + limit, null);
        }

        /// <summary>The message id always, the seq when it is known.</summary>
        public static KipRequest NewCount(string afterMessageId, long? afterSeq)
        {
            // Escaping keeps characters such as & or = in the id from splitting the query; a null
            // id makes Uri.EscapeDataString throw.
            string query = "community/messages/new-count?after_message_id="
                + Uri.EscapeDataString(afterMessageId);
            if (afterSeq.HasValue)
            {
                query += "&after_seq=" + afterSeq.Value;
            }
            return new KipRequest("GET", query, null);
        }

        /// <summary>A reply names its parent; <c>mentions</c> are sent only when
        /// there are any.</summary>
        public static KipRequest Post(string text, string replyingTo = null, IReadOnlyList<string> mentions = null)
        {
            JsonObject body = new JsonObject();
            body["message"] = text;
            if (replyingTo != null)
            {
                body["parent_message_id"] = replyingTo;
            }
            // An empty list is treated like null, so the mentions key is absent rather than an
            // empty array.
            if (mentions != null && mentions.Count > 0)
            {
                // The cast makes the array a JsonNode array, the element type the JsonArray
                // constructor takes.
                body["mentions"] = new JsonArray(mentions.Select(m => (JsonNode)JsonValue.Create(m)).ToArray());
            }
            return new KipRequest("POST", "community/messages", body.ToJsonString());
        }

        public static KipRequest Edit(string id, string text)
        {
            JsonObject body = new JsonObject();
            body["message"] = text;
            // Escaping keeps the id a single path segment, so an id of a/b becomes a%2Fb.
            return new KipRequest("PUT", "community/messages/" + Uri.EscapeDataString(id), body.ToJsonString());
        }

        public static KipRequest Delete(string id)
        {
            return new KipRequest("DELETE", "community/messages/" + Uri.EscapeDataString(id), null);
        }

        public static KipRequest Report(string id, CommunityReportReason reason)
        {
            JsonObject body = new JsonObject();
            body["reason"] = Key(reason);
            return new KipRequest("POST", "community/messages/" + Uri.EscapeDataString(id) + "/report", body.ToJsonString());
        }

        public static KipRequest React(string id, string emoji)
        {
            JsonObject body = new JsonObject();
            // Here the id travels in the body, so it is not escaped; Unreact puts it in the path
            // and escapes it.
            body["message_id"] = id;
            body["emoji"] = emoji;
            return new KipRequest("POST", "community/reactions", body.ToJsonString());
        }

        public static KipRequest Unreact(string id)
        {
            return new KipRequest("DELETE", "community/reactions/" + Uri.EscapeDataString(id), null);
        }

        /// <summary>Whether this member may not post.</summary>
        public static KipRequest Restriction()
        {
            return new KipRequest("GET", "community/restriction", null);
        }

        /// <summary>
        /// Gives the wire word for a report reason; any value not listed, including one cast from
        /// an unnamed number, becomes other.
        /// </summary>
        public static string Key(CommunityReportReason reason)
        {
            switch (reason)
            {
                case CommunityReportReason.Spam: return "spam";
                case CommunityReportReason.Harassment: return "harassment";
                case CommunityReportReason.Sexual: return "sexual";
                default: return "other";
            }
        }

        /// <summary>The <c>data</c> envelope of an answer; returns the body itself
        /// when the envelope is absent.</summary>
        public static JsonNode Data(JsonNode json)
        {
            // Only an object that has a data key is unwrapped; if that key holds null, null is
            // returned, while arrays, plain values and null input come back unchanged.
            return json is JsonObject obj && obj.ContainsKey("data") ? obj["data"] : json;
        }
    }

    /// <summary>
    /// Why a write refused, read off the answer — so a caller can give the user the
    /// server's own refusal instead of a status number.
    /// </summary>
    public static class CommunityRefusals
    {
        public static CommunityRefusal Of(int status, string code)
        {
            // The server's code is checked before the status, so a 403 carrying
            // community_restricted yields Restricted, not NotYours; a null or unknown code falls
            // through to the status switch.
            switch (code)
            {
                case "community_closed": return CommunityRefusal.Closed;
                case "community_restricted": return CommunityRefusal.Restricted;
                case "community_message_blocked": return CommunityRefusal.Blocked;
                default:
                    switch (status)
                    {
                        case 401: return CommunityRefusal.SignedOut;
                        case 409: return CommunityRefusal.TooLate;
                        case 403: return CommunityRefusal.NotYours;
                        case 404: return CommunityRefusal.Gone;
                        case 429: return CommunityRefusal.TooMany;
                        // A 422 with no recognised code counts as Blocked, the same as the
                        // community_message_blocked code.
                        case 422: return CommunityRefusal.Blocked;
                        default: return CommunityRefusal.Failed;
                    }
            }
        }

        public static CommunityRefusal Of(KipAnswer answer)
        {
            // The code field is tried first and error only when that read gives null; a missing
            // body makes both indexers yield null before Wire.Str sees them.
            string code = Wire.Str(answer.Json?["code"]) ?? Wire.Str(answer.Json?["error"]);
            return Of(answer.Status, code);
        }
    }
}
