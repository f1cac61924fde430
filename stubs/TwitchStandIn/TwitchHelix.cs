// Stands in for Twitch's Helix API at api.twitch.tv, the three calls the mod makes: streams (live from the typed
// "live on|off"), chat/chatters (who said something or joined) and channels/followers (typed "follow", newest
// first). Every call needs a live token and the Client-Id it was issued to, as on Twitch.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TwitchStandIn
{
    public sealed partial class TwitchServer
    {
        private void RouteHelix()
        {
            Https.Route(ApiHost, "GET", "/helix/streams", Streams);
            Https.Route(ApiHost, "GET", "/helix/chat/chatters", Chatters);
            Https.Route(ApiHost, "GET", "/helix/channels/followers", Followers);
        }

        private bool Authorised(HttpsRequest request, out Grant grant, out HttpsReply refusal)
        {
            grant = GrantFor(request.Token());
            refusal = null;
            if (grant == null)
            {
                refusal = HttpsReply.Error(401, "Invalid OAuth token");
            }
            else if (request.Header("Client-Id") != grant.ClientId)
            {
                refusal = HttpsReply.Error(401, "Client ID and OAuth token do not match");
            }
            return refusal == null;
        }

        private HttpsReply Streams(HttpsRequest request)
        {
            Grant grant;
            HttpsReply refusal;
            if (!Authorised(request, out grant, out refusal)) return refusal;

            List<string> data = new List<string>();
            lock (_gate)
            {
                ChannelState channel = ChannelOf(request.QueryValue("user_login").ToLowerInvariant());
                if (channel.Live)
                {
                    Account account = AccountOf(channel.Login);
                    // Twitch's stream object has more fields, such as title and game, and counts
                    // real viewers; here viewer_count is the size of the channel's chatter list
                    // and the id is the start time's tick count.
                    data.Add(JsonText.Object(
                        "id", JsonText.Quote(channel.LiveSinceUtc.Ticks.ToString(CultureInfo.InvariantCulture)),
                        "user_id", JsonText.Quote(account.Id),
                        "user_login", JsonText.Quote(account.Login),
                        "user_name", JsonText.Quote(account.DisplayName),
                        "type", JsonText.Quote("live"),
                        "viewer_count", channel.Chatters.Count.ToString(CultureInfo.InvariantCulture),
                        "started_at", JsonText.Quote(Stamp(channel.LiveSinceUtc))));
                }
            }
            return HttpsReply.Json(200, JsonText.Object("data", JsonText.Array(data), "pagination", "{}"));
        }

        private HttpsReply Chatters(HttpsRequest request)
        {
            Grant grant;
            HttpsReply refusal;
            if (!Authorised(request, out grant, out refusal)) return refusal;
            if (!HasScope(grant, "moderator:read:chatters")) return HttpsReply.Error(401, "Missing scope: moderator:read:chatters");

            Account broadcaster = AccountById(request.QueryValue("broadcaster_id"));
            if (broadcaster == null) return HttpsReply.Error(400, "Invalid broadcaster_id");
            if (request.QueryValue("moderator_id") != AccountOf(grant.Login).Id)
                return HttpsReply.Error(403, "The ID in moderator_id must match the user ID found in the request's OAuth token.");
            // Twitch also lets a moderator of the broadcaster read chatters with their own token;
            // here only the broadcaster's own token passes.
            if (broadcaster.Login != grant.Login)
                return HttpsReply.Error(403, "The user in moderator_id is not one of the broadcaster's moderators.");

            int first, from;
            if (!int.TryParse(request.QueryValue("first"), out first) || first < 1 || first > 1000) first = 100;
            int.TryParse(request.QueryValue("after"), out from);

            List<string> data = new List<string>();
            int total;
            lock (_gate)
            {
                List<string> chatters = ChannelOf(broadcaster.Login).Chatters;
                total = chatters.Count;
                for (int i = from; i < chatters.Count && data.Count < first; i++)
                {
                    Account account = AccountOf(chatters[i]);
                    data.Add(JsonText.Object("user_id", JsonText.Quote(account.Id), "user_login", JsonText.Quote(account.Login),
                        "user_name", JsonText.Quote(account.DisplayName)));
                }
            }
            int next = from + data.Count;
            string pagination = next < total ? JsonText.Object("cursor", JsonText.Quote(next.ToString(CultureInfo.InvariantCulture))) : "{}";
            return HttpsReply.Json(200, JsonText.Object("data", JsonText.Array(data), "pagination", pagination,
                "total", total.ToString(CultureInfo.InvariantCulture)));
        }

        // Without moderator:read:followers Twitch tells only how many there are.
        private HttpsReply Followers(HttpsRequest request)
        {
            Grant grant;
            HttpsReply refusal;
            if (!Authorised(request, out grant, out refusal)) return refusal;

            Account broadcaster = AccountById(request.QueryValue("broadcaster_id"));
            if (broadcaster == null) return HttpsReply.Error(400, "Invalid broadcaster_id");

            int first;
            if (!int.TryParse(request.QueryValue("first"), out first) || first < 1 || first > 100) first = 20;
            // Twitch also gives the list to the broadcaster's moderators; here only the
            // broadcaster's own token with the scope gets it.
            bool allowed = HasScope(grant, "moderator:read:followers") && broadcaster.Login == grant.Login;

            List<string> data = new List<string>();
            int total;
            lock (_gate)
            {
                List<FollowRecord> follows = ChannelOf(broadcaster.Login).Follows;
                total = follows.Count;
                for (int i = follows.Count - 1; allowed && i >= 0 && data.Count < first; i--)
                {
                    Account account = AccountOf(follows[i].Login);
                    data.Add(JsonText.Object("user_id", JsonText.Quote(account.Id), "user_login", JsonText.Quote(account.Login),
                        "user_name", JsonText.Quote(account.DisplayName), "followed_at", JsonText.Quote(Stamp(follows[i].AtUtc))));
                }
            }
            // Pagination is always empty, so only the newest first follows can be read, where
            // Twitch hands back a cursor for more.
            return HttpsReply.Json(200, JsonText.Object("total", total.ToString(CultureInfo.InvariantCulture),
                "data", JsonText.Array(data), "pagination", "{}"));
        }

        private static string Stamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
