/*
 * Splits one raw IRC line into an IrcLine of tags, prefix, command, params and trailing text, then
 * turns PRIVMSG and USERNOTICE lines into a ChatMessage or a ChannelEvent. TryParse comes first;
 * its IrcLine is handed to TryParsePrivmsg or TryParseUserNotice, neither of which checks the
 * command, so the caller picks the right one. Both read tags through GetTag, which turns a missing
 * tag into "", so absent data falls back to defaults instead of failing. Tag values are unescaped
 * while the tags are read, so every later step sees plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// Reads Twitch's IRC lines: "[@tags ][:prefix ]COMMAND [params][ :trailing]", and turns the ones the mod cares
    /// about into chat messages and channel events.
    /// </summary>
    public static class IrcParser
    {
        public static bool TryParse(string raw, out IrcLine line)
        {
            // Filled with empty members before any check, so even a false return hands the caller
            // non-null collections.
            line = new IrcLine
            {
                Tags = new Dictionary<string, string>(StringComparer.Ordinal),
                Prefix = "",
                Command = "",
                Params = new List<string>(),
                Trailing = ""
            };
            // Null, empty or all-space lines are not IRC lines.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            int at = 0;
            if (raw[0] == '@')
            {
                // The tag block ends at the first space: "@a=1;b=2 :n!u@h PRIVMSG #ch :hi" gives
                // "a=1;b=2".
                int end = raw.IndexOf(' ');
                if (end < 0)
                {
                    return false;
                }
                ReadTags(raw.Substring(1, end - 1), line.Tags);
                // SkipSpaces lets several spaces separate the parts.
                at = SkipSpaces(raw, end);
            }

            if (at < raw.Length && raw[at] == ':')
            {
                int end = raw.IndexOf(' ', at);
                if (end < 0)
                {
                    return false;
                }
                // Stored without the colon, e.g. "n!u@h".
                line.Prefix = raw.Substring(at + 1, end - at - 1);
                at = SkipSpaces(raw, end);
            }

            // A bare command such as "PING" runs to the end of the line.
            int commandEnd = raw.IndexOf(' ', at);
            if (commandEnd < 0)
            {
                commandEnd = raw.Length;
            }
            line.Command = raw.Substring(at, commandEnd - at);
            if (line.Command.Length == 0)
            {
                return false;
            }

            at = SkipSpaces(raw, commandEnd);
            while (at < raw.Length)
            {
                // A colon at the start of a parameter begins the trailing text, which keeps its
                // spaces and colons: "PRIVMSG #ch :a :b" gives Params ["#ch"] and Trailing "a :b".
                // A colon inside a middle parameter does not.
                if (raw[at] == ':')
                {
                    line.Trailing = raw.Substring(at + 1);
                    break;
                }
                int end = raw.IndexOf(' ', at);
                if (end < 0)
                {
                    end = raw.Length;
                }
                line.Params.Add(raw.Substring(at, end - at));
                at = SkipSpaces(raw, end);
            }
            return true;
        }

        public static bool TryParsePrivmsg(ref IrcLine line, out ChatMessage message)
        {
            message = null;
            // The login is the lowercased nick of the prefix; without a login or a channel the
            // line is no chat message.
            string login = NickOf(line.Prefix);
            // "#channel" becomes "channel".
            string channel = line.Params != null && line.Params.Count > 0 ? line.Params[0].TrimStart('#') : "";
            if (login.Length == 0 || channel.Length == 0)
            {
                return false;
            }

            string displayName = GetTag(line.Tags, "display-name");
            int bits;
            // bits stays 0 when the tag is missing or not a number.
            int.TryParse(GetTag(line.Tags, "bits"), NumberStyles.Integer, CultureInfo.InvariantCulture, out bits);

            // An empty display-name tag falls back to the login.
            message = new ChatMessage(login, displayName.Length > 0 ? displayName : login, channel, line.Trailing,
                BadgesOf(line.Tags), GetTag(line.Tags, "id"), GetTag(line.Tags, "user-id"), bits);
            return true;
        }

        /// <summary>Subs, resubs, gifts and raids. Anything else Twitch announces this way is not a channel event.</summary>
        public static bool TryParseUserNotice(ref IrcLine line, out ChannelEvent channelEvent)
        {
            channelEvent = null;
            Dictionary<string, string> tags = line.Tags;
            string channel = line.Params != null && line.Params.Count > 0 ? line.Params[0].TrimStart('#') : "";
            string login = GetTag(tags, "login");
            string name = GetTag(tags, "display-name");
            // Read once for every kind; the raid event takes no tier.
            int tier = TierOf(GetTag(tags, "msg-param-sub-plan"));

            switch (GetTag(tags, "msg-id"))
            {
                case "sub":
                    channelEvent = new ChannelEvent(ChannelEventKind.Subscription, login, name, channel, 1, line.Trailing, tier);
                    return true;

                case "resub":
                    // The count is the cumulative months, 1 when the tag is missing.
                    channelEvent = new ChannelEvent(ChannelEventKind.Resubscription, login, name, channel,
                        IntTag(tags, "msg-param-cumulative-months", 1), line.Trailing, tier);
                    return true;

                case "subgift":
                    // One of a gift bomb: the submysterygift before it already counted the whole lot.
                    if (GetTag(tags, "msg-param-community-gift-id").Length > 0)
                    {
                        return false;
                    }
                    // A gift sent on its own, outside any bomb, counts as one.
                    channelEvent = new ChannelEvent(ChannelEventKind.GiftSubscription, login, name, channel, 1, "", tier);
                    return true;

                case "submysterygift":
                    // A bomb of 5 gives one event counted 5; the five subgift lines that follow
                    // carry a community gift id and are dropped above.
                    channelEvent = new ChannelEvent(ChannelEventKind.GiftSubscription, login, name, channel,
                        IntTag(tags, "msg-param-mass-gift-count", 1), "", tier);
                    return true;

                case "raid":
                    string raider = GetTag(tags, "msg-param-login");
                    string raiderName = GetTag(tags, "msg-param-displayName");
                    // The viewer count, 0 when missing, is passed both as the count and, as text,
                    // as the message.
                    int viewers = IntTag(tags, "msg-param-viewerCount", 0);
                    // The raider's own tags win; the plain login and display-name tags are the
                    // fallback.
                    channelEvent = new ChannelEvent(ChannelEventKind.Raid, raider.Length > 0 ? raider : login,
                        raiderName.Length > 0 ? raiderName : name, channel, viewers, viewers.ToString(CultureInfo.InvariantCulture));
                    return true;
            }
            // Any other msg-id, or none at all, gives no event.
            return false;
        }

        /// <summary>The tag's value, "" when it is missing.</summary>
        public static string GetTag(Dictionary<string, string> tags, string key)
        {
            string value;
            // A null dictionary, key or value all give "".
            return tags != null && key != null && tags.TryGetValue(key, out value) && value != null ? value : "";
        }

        private static int IntTag(Dictionary<string, string> tags, string key, int fallback)
        {
            int value;
            // The fallback covers a missing tag as well as one that is not an integer.
            return int.TryParse(GetTag(tags, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : fallback;
        }

        // Prime counts as tier 1.
        private static int TierOf(string plan)
        {
            // Any plan other than "2000" or "3000", empty included, gives 1.
            if (plan == "2000") return 2;
            if (plan == "3000") return 3;
            return 1;
        }

        private static ChatBadges BadgesOf(Dictionary<string, string> tags)
        {
            ChatBadges badges = ChatBadges.None;
            // "moderator/1,subscriber/12" yields the names moderator and subscriber; an empty tag
            // splits into one "" that matches nothing.
            foreach (string badge in GetTag(tags, "badges").Split(','))
            {
                int slash = badge.IndexOf('/');
                switch (slash < 0 ? badge : badge.Substring(0, slash))
                {
                    case "broadcaster": badges |= ChatBadges.Broadcaster; break;
                    case "moderator": badges |= ChatBadges.Moderator; break;
                    case "vip": badges |= ChatBadges.Vip; break;
                    case "subscriber":
                    // A founder badge counts as a subscriber.
                    case "founder": badges |= ChatBadges.Subscriber; break;
                }
            }

            // The older flag tags say the same; either is enough.
            if (GetTag(tags, "mod") == "1") badges |= ChatBadges.Moderator;
            // The flags only add badges, never clear one the badges tag set.
            if (GetTag(tags, "subscriber") == "1") badges |= ChatBadges.Subscriber;
            if (GetTag(tags, "vip") == "1") badges |= ChatBadges.Vip;
            return badges;
        }

        private static string NickOf(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return "";
            }
            int bang = prefix.IndexOf('!');
            // "Nick!nick@host" gives "nick".
            return (bang < 0 ? prefix : prefix.Substring(0, bang)).ToLowerInvariant();
        }

        private static void ReadTags(string text, Dictionary<string, string> into)
        {
            foreach (string pair in text.Split(';'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int equals = pair.IndexOf('=');
                // A key with no '=' is stored with ""; a repeated key keeps its last value.
                string key = equals < 0 ? pair : pair.Substring(0, equals);
                into[key] = equals < 0 ? "" : Unescape(pair.Substring(equals + 1));
            }
        }

        // IRCv3 tag escaping: \s space, \: semicolon, \\ backslash, \r and \n.
        private static string Unescape(string value)
        {
            // Without a backslash the value is returned as it is.
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }

            StringBuilder plain = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\')
                {
                    plain.Append(c);
                    continue;
                }
                // A backslash at the very end is dropped.
                if (++i >= value.Length)
                {
                    break;
                }
                switch (value[i])
                {
                    case 's': plain.Append(' '); break;
                    case ':': plain.Append(';'); break;
                    case 'r': plain.Append('\r'); break;
                    case 'n': plain.Append('\n'); break;
                    // Any other escaped character is kept as itself, so "\\" gives one backslash.
                    default: plain.Append(value[i]); break;
                }
            }
            return plain.ToString();
        }

        private static int SkipSpaces(string raw, int at)
        {
            while (at < raw.Length && raw[at] == ' ')
            {
                at++;
            }
            return at;
        }
    }
}
