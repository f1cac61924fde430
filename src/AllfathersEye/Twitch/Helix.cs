using System;
using System.Collections.Generic;
using System.Globalization;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// The three Helix questions the mod asks: is the channel live, who is in chat, who followed. Each answers with
    /// an Outcome instead of throwing, so a worker thread can simply try again later.
    /// </summary>
    public static class Helix
    {
        private const string ApiHost = "api.twitch.tv";

        public struct Outcome
        {
            public bool Ok;
            public string Error;

            /// <summary>Twitch said 401 or 403: the sign-in lacks a scope or is no longer good.</summary>
            public bool NeedsReauthorisation;
        }

        public struct Follower
        {
            public string Login;
            public string Name;
            public DateTime FollowedAtUtc;
        }

        /// <summary>Live means Helix lists a stream for the channel.</summary>
        public static Outcome TryGetLive(string channelLogin, string token, string clientId, TlsValidationMode tls, out bool live)
        {
            live = false;
            List<Dictionary<string, string>> streams;
            Outcome outcome = Ask("/helix/streams?user_login=" + Uri.EscapeDataString(channelLogin ?? ""),
                token, clientId, tls, out streams, out _);
            live = outcome.Ok && streams.Count > 0;
            return outcome;
        }

        /// <summary>The logins in chat, page after page. Both ids are the streamer's own for a streamer's sign-in.</summary>
        public static Outcome TryGetChatters(string broadcasterId, string moderatorId, string token, string clientId,
            TlsValidationMode tls, List<string> into)
        {
            string cursor = "";
            while (true)
            {
                string path = "/helix/chat/chatters?broadcaster_id=" + Uri.EscapeDataString(broadcasterId ?? "")
                    + "&moderator_id=" + Uri.EscapeDataString(moderatorId ?? "") + "&first=1000"
                    + (cursor.Length > 0 ? "&after=" + Uri.EscapeDataString(cursor) : "");
                List<Dictionary<string, string>> page;
                Outcome outcome = Ask(path, token, clientId, tls, out page, out cursor);
                if (!outcome.Ok)
                {
                    return outcome;
                }
                for (int i = 0; i < page.Count; i++)
                {
                    string login = Json.Get(page[i], "user_login");
                    if (login.Length > 0)
                    {
                        into.Add(login);
                    }
                }
                if (cursor.Length == 0 || page.Count == 0)
                {
                    return outcome;
                }
            }
        }

        /// <summary>The newest followers, newest first: one page is enough to notice the new ones.</summary>
        public static Outcome TryGetFollowers(string broadcasterId, string token, string clientId, TlsValidationMode tls,
            List<Follower> into)
        {
            List<Dictionary<string, string>> page;
            Outcome outcome = Ask("/helix/channels/followers?broadcaster_id=" + Uri.EscapeDataString(broadcasterId ?? "")
                + "&first=100", token, clientId, tls, out page, out _);
            if (!outcome.Ok)
            {
                return outcome;
            }
            for (int i = 0; i < page.Count; i++)
            {
                DateTime at;
                DateTime.TryParse(Json.Get(page[i], "followed_at"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at);
                into.Add(new Follower
                {
                    Login = Json.Get(page[i], "user_login"),
                    Name = Json.Get(page[i], "user_name"),
                    FollowedAtUtc = at
                });
            }
            return outcome;
        }

        // One GET: its "data" rows and the cursor to the next page ("" on the last).
        private static Outcome Ask(string path, string token, string clientId, TlsValidationMode tls,
            out List<Dictionary<string, string>> data, out string cursor)
        {
            data = null;
            cursor = "";
            HttpsClient.Response response;
            try
            {
                response = HttpsClient.Get(ApiHost, path, tls, token, clientId);
            }
            catch (Exception ex)
            {
                return new Outcome { Error = ex.GetType().Name + ": " + ex.Message };
            }

            if (!response.IsSuccess)
            {
                string message = Json.Get(Json.ParseObject(response.Body), "message");
                return new Outcome
                {
                    Error = "HTTP " + response.StatusCode + (message.Length > 0 ? " " + message : ""),
                    NeedsReauthorisation = response.StatusCode == 401 || response.StatusCode == 403
                };
            }

            data = Json.ParseObjectArray(response.Body, "data");
            if (data == null)
            {
                return new Outcome { Error = "Twitch sent an unreadable reply" };
            }
            cursor = Json.Get(Json.ParseObject(Json.Get(Json.ParseObject(response.Body), "pagination")), "cursor");
            return new Outcome { Ok = true, Error = "" };
        }
    }
}
