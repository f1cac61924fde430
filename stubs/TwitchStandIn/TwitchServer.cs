// Stands in for Twitch as the mod meets it: its chat (irc.chat.twitch.tv, IrcServer.cs), its sign-in
// (id.twitch.tv, TwitchOAuth.cs) and its Helix API (api.twitch.tv, TwitchHelix.cs), on 127.0.0.1 with
// ephemeral ports. Everything it answers comes from its own state, which typed lines change the way viewers
// and the streamer would on twitch.tv (Handle).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TwitchStandIn
{
    public sealed partial class TwitchServer : IDisposable
    {
        public const string ChatHost = "irc.chat.twitch.tv";
        public const string AuthHost = "id.twitch.tv";
        public const string ApiHost = "api.twitch.tv";

        private readonly object _gate = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly Dictionary<string, ChannelState> _channels = new Dictionary<string, ChannelState>(StringComparer.Ordinal);
        private readonly List<string> _chatLog = new List<string>();
        private int _nextUserId = 100001;
        private readonly IrcServer _irc;

        /// <param name="streamer">The account that is signed in on twitch.tv, i.e. who confirms a device code.</param>
        /// <param name="certificate">What the servers show; the test CA's certificate for Twitch's names when null.</param>
        public TwitchServer(string streamer = "streamer", X509Certificate2 certificate = null)
        {
            StreamerLogin = streamer.ToLowerInvariant();
            AccountOf(streamer);
            certificate = certificate ?? LoadCertificate();
            Https = new HttpsServer(certificate);
            _irc = new IrcServer(this, certificate);
            RouteOAuth();
            RouteHelix();
        }

        public string StreamerLogin { get; private set; }

        /// <summary>The web server behind every HTTPS host; the overlay backend's stand-in adds its routes here.</summary>
        public HttpsServer Https { get; private set; }

        public int ChatPort { get { return _irc.Port; } }
        public int HttpsPort { get { return Https.Port; } }

        /// <summary>Where chat the mod sends is written ("#channel login: text"). Console by default.</summary>
        public Action<string> Print = Console.WriteLine;

        /// <summary>How long an access token lives; Twitch gives about four hours.</summary>
        public TimeSpan TokenLifetime = TimeSpan.FromHours(4);

        /// <summary>The seconds a device asks to wait between polls for its token.</summary>
        public int PollIntervalSeconds = 5;

        /// <summary>The test CA's certificate for Twitch's host names, with its key.</summary>
        public static X509Certificate2 LoadCertificate()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "TwitchStandIn");
            using (X509Certificate2 pem = X509Certificate2.CreateFromPemFile(
                Path.Combine(folder, "test-server.pem"), Path.Combine(folder, "test-server.key")))
            {
                // Through PKCS#12, so the key is one SslStream can use as a server's.
                return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
            }
        }

        public static TwitchServer Start(string streamer = "streamer", X509Certificate2 certificate = null)
        {
            TwitchServer server = new TwitchServer(streamer, certificate);
            server.Https.Start();
            server._irc.Start();
            return server;
        }

        public void Dispose()
        {
            Https.Dispose();
            _irc.Dispose();
        }

        /// <summary>Everything the mod said in chat so far, one line each.</summary>
        public string[] ChatLog()
        {
            lock (_gate) return _chatLog.ToArray();
        }

        internal void NoteChat(string channel, string login, string text, string replyTo)
        {
            string line = "#" + channel + " " + login + ": " + text + (replyTo.Length > 0 ? " (reply to " + replyTo + ")" : "");
            lock (_gate) _chatLog.Add(line);
            Print(line);
        }

        /// <summary>
        /// One typed line, as a viewer or the streamer acting on Twitch; answers what happened.
        ///   say &lt;login&gt; [mod|sub|vip] &lt;text&gt;   cheer &lt;login&gt; &lt;bits&gt; &lt;text&gt;   join &lt;login&gt;
        ///   sub &lt;login&gt;   resub &lt;login&gt; &lt;months&gt; [text]   gift &lt;login&gt; &lt;count&gt;   raid &lt;login&gt; &lt;viewers&gt;
        ///   follow &lt;login&gt;   live on|off   activate &lt;code&gt; [login] [scope,scope]   expire [login]
        ///   revoke &lt;login&gt;   drop   reconnect   ping
        /// </summary>
        public string Handle(string line)
        {
            string[] words = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string verb = words[0].ToLowerInvariant();
            string who = words.Length > 1 ? words[1] : "";
            int number = 0;
            bool hasNumber = words.Length > 2 && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0;
            if (!hasNumber) number = 0;

            switch (verb)
            {
                case "say":
                    if (words.Length < 3) return "say <login> [mod|sub|vip] <text>";
                    string flag = words[2].ToLowerInvariant();
                    bool flagged = words.Length > 3 && (flag == "mod" || flag == "sub" || flag == "vip");
                    return Say(who, flagged ? flag : "", Rest(words, flagged ? 3 : 2), 0);
                case "cheer":
                    if (!hasNumber) return "cheer <login> <bits> <text>";
                    return Say(who, "", "Cheer" + number + (words.Length > 3 ? " " + Rest(words, 3) : ""), number);
                case "join":
                    if (who.Length == 0) return "join <login>";
                    lock (_gate) NoteChatter(CurrentChannel(), AccountOf(who));
                    return who.ToLowerInvariant() + " is watching #" + CurrentChannel() + ".";
                case "sub":
                    if (who.Length == 0) return "sub <login>";
                    return Notice(who, "sub", 1, "");
                case "resub":
                    if (!hasNumber) return "resub <login> <months> [text]";
                    return Notice(who, "resub", number, Rest(words, 3));
                case "gift":
                    if (!hasNumber) return "gift <login> <count>";
                    return Gift(who, number);
                case "raid":
                    if (!hasNumber) return "raid <login> <viewers>";
                    return Notice(who, "raid", number, "");
                case "follow":
                    if (who.Length == 0) return "follow <login>";
                    return Follow(who);
                case "live":
                    if (who != "on" && who != "off") return "live on|off";
                    lock (_gate)
                    {
                        ChannelState channel = ChannelOf(CurrentChannel());
                        channel.Live = who == "on";
                        channel.LiveSinceUtc = DateTime.UtcNow;
                        return "#" + channel.Login + " is " + (channel.Live ? "live." : "offline.");
                    }
                case "activate":
                    if (who.Length == 0) return "activate <code> [login] [scope,scope]";
                    return Activate(who, words.Length > 2 ? words[2] : StreamerLogin,
                        words.Length > 3 ? words[3].Replace(',', ' ') : null);
                case "expire":
                    return Expire(who.Length > 0 ? who : StreamerLogin);
                case "revoke":
                    return RevokeAll(who.Length > 0 ? who : StreamerLogin);
                case "drop":
                    return "Dropped " + _irc.DropAll() + " chat connection(s).";
                case "reconnect":
                    return "Asked " + _irc.SendToAll(":tmi.twitch.tv RECONNECT") + " chat connection(s) to reconnect.";
                case "ping":
                    return "Pinged " + _irc.SendToAll("PING :tmi.twitch.tv") + " chat connection(s).";
                default:
                    return "Twitch stand-in: say, cheer, join, sub, resub, gift, raid, follow, live, activate, expire, revoke, drop, reconnect, ping.";
            }
        }

        private static string Rest(string[] words, int from)
        {
            return from < words.Length ? string.Join(" ", words, from, words.Length - from) : "";
        }

        private string Say(string who, string flag, string text, int bits)
        {
            Account account;
            string channel;
            lock (_gate)
            {
                account = AccountOf(who);
                channel = CurrentChannel();
                NoteChatter(channel, account);
            }

            // Twitch pairs a subscriber badge with badge-info=subscriber/<months>; here badge-info
            // stays empty, each flag gives version 1 of one badge, and the broadcaster gets
            // broadcaster/1 alone.
            string badges = flag == "mod" ? "moderator/1" : flag == "sub" ? "subscriber/1" : flag == "vip" ? "vip/1" : "";
            if (string.Equals(account.Login, channel, StringComparison.Ordinal)) badges = "broadcaster/1";
            // first-msg is always 0 here, where Twitch sets it to 1 on a chatter's first message
            // in the channel.
            string tags = "@badge-info=;badges=" + badges + (bits > 0 ? ";bits=" + bits : "")
                + ";color=;display-name=" + account.DisplayName + ";emotes=;first-msg=0;flags=;id=" + Guid.NewGuid()
                + ";mod=" + (flag == "mod" ? "1" : "0") + ";room-id=" + AccountOf(channel).Id
                + ";subscriber=" + (flag == "sub" ? "1" : "0") + ";tmi-sent-ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                + ";turbo=0;user-id=" + account.Id + ";user-type=" + (flag == "mod" ? "mod" : "")
                + (flag == "vip" ? ";vip=1" : "");
            int reached = _irc.SendToChannel(channel, tags + " :" + account.Login + "!" + account.Login + "@" + account.Login
                + ".tmi.twitch.tv PRIVMSG #" + channel + " :" + text);
            return account.DisplayName + " in #" + channel + ": " + text + Reached(reached);
        }

        private string Notice(string who, string kind, int number, string text)
        {
            Account account;
            string channel;
            lock (_gate)
            {
                account = AccountOf(who);
                channel = CurrentChannel();
            }

            string tags = "@badge-info=;badges=;color=;display-name=" + account.DisplayName + ";emotes=;flags=;id=" + Guid.NewGuid()
                + ";login=" + account.Login + ";mod=0;msg-id=" + kind;
            string system;
            switch (kind)
            {
                case "raid":
                    tags += ";msg-param-displayName=" + account.DisplayName + ";msg-param-login=" + account.Login
                        + ";msg-param-viewerCount=" + number;
                    system = number + " raiders from " + account.DisplayName + " have joined!";
                    break;
                default:
                    tags += ";msg-param-cumulative-months=" + number + ";msg-param-sub-plan=1000;msg-param-sub-plan-name=Channel\\sSubscription";
                    system = account.DisplayName + " subscribed at Tier 1." + (number > 1 ? " They've subscribed for " + number + " months!" : "");
                    break;
            }
            tags += ";room-id=" + AccountOf(channel).Id + ";subscriber=" + (kind == "raid" ? "0" : "1")
                + ";system-msg=" + Escape(system) + ";tmi-sent-ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                + ";user-id=" + account.Id + ";user-type=";
            int reached = _irc.SendToChannel(channel, tags + " :tmi.twitch.tv USERNOTICE #" + channel + (text.Length > 0 ? " :" + text : ""));
            return system + Reached(reached);
        }

        // One gift is a subgift; more are announced by one submysterygift and then a subgift per recipient, tied
        // together by a community gift id, as Twitch does.
        private string Gift(string who, int count)
        {
            Account gifter;
            string channel;
            List<Account> recipients = new List<Account>();
            lock (_gate)
            {
                gifter = AccountOf(who);
                channel = CurrentChannel();
                ChannelState state = ChannelOf(channel);
                foreach (string chatter in state.Chatters)
                {
                    if (recipients.Count < count && chatter != gifter.Login && chatter != channel) recipients.Add(AccountOf(chatter));
                }
                while (recipients.Count < count) recipients.Add(AccountOf("gifted_viewer" + (_nextUserId % 1000)));
            }

            string community = count > 1 ? DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) : "";
            string common = "@badge-info=;badges=;color=;display-name=" + gifter.DisplayName + ";emotes=;flags=;login=" + gifter.Login
                + ";mod=0;room-id=" + AccountOf(channel).Id + ";subscriber=0;user-id=" + gifter.Id + ";user-type=";
            string tail = " :tmi.twitch.tv USERNOTICE #" + channel;
            int reached = 0;
            if (count > 1)
            {
                reached = _irc.SendToChannel(channel, common + ";id=" + Guid.NewGuid() + ";msg-id=submysterygift;msg-param-mass-gift-count=" + count
                    + ";msg-param-origin-id=" + community + ";msg-param-community-gift-id=" + community + ";msg-param-sub-plan=1000"
                    + ";system-msg=" + Escape(gifter.DisplayName + " is gifting " + count + " Tier 1 Subs to the community!") + tail);
            }
            foreach (Account recipient in recipients)
            {
                reached = Math.Max(reached, _irc.SendToChannel(channel, common + ";id=" + Guid.NewGuid() + ";msg-id=subgift;msg-param-months=1"
                    + (community.Length > 0 ? ";msg-param-community-gift-id=" + community : "")
                    + ";msg-param-recipient-display-name=" + recipient.DisplayName + ";msg-param-recipient-id=" + recipient.Id
                    + ";msg-param-recipient-user-name=" + recipient.Login + ";msg-param-sub-plan=1000"
                    + ";system-msg=" + Escape(gifter.DisplayName + " gifted a Tier 1 sub to " + recipient.DisplayName + "!") + tail));
            }
            return gifter.DisplayName + " gifted " + count + " sub(s) in #" + channel + Reached(reached);
        }

        private string Follow(string who)
        {
            lock (_gate)
            {
                Account account = AccountOf(who);
                ChannelState channel = ChannelOf(CurrentChannel());
                if (channel.Follows.Exists(f => f.Login == account.Login)) return account.DisplayName + " already follows #" + channel.Login + ".";
                channel.Follows.Add(new FollowRecord { Login = account.Login, AtUtc = DateTime.UtcNow });
                return account.DisplayName + " now follows #" + channel.Login + ".";
            }
        }

        private static string Reached(int connections)
        {
            return connections > 0 ? "" : " (nobody is in that chat)";
        }

        private static string Escape(string tagValue)
        {
            // Of the IRCv3 tag-value escapes, only backslash, space and semicolon are done here;
            // carriage return and line feed pass through as they are, where the standard writes
            // them as \r and \n.
            return tagValue.Replace("\\", "\\\\").Replace(" ", "\\s").Replace(";", "\\:");
        }

        // ---- state (callers hold _gate) ----

        internal sealed class Account
        {
            public string Login;
            public string DisplayName;
            public string Id;
        }

        internal sealed class ChannelState
        {
            public string Login;
            public bool Live;
            public DateTime LiveSinceUtc;
            public readonly List<string> Chatters = new List<string>();
            public readonly List<FollowRecord> Follows = new List<FollowRecord>();
        }

        internal struct FollowRecord
        {
            public string Login;
            public DateTime AtUtc;
        }

        internal Account AccountOf(string login)
        {
            lock (_gate)
            {
                string key = login.TrimStart('@', '#').ToLowerInvariant();
                Account account;
                // Twitch knows only existing accounts; here any login becomes one on first use,
                // with the typed spelling, less a leading @ or #, as display name and the next
                // sequential id.
                if (!_accounts.TryGetValue(key, out account))
                {
                    account = new Account { Login = key, DisplayName = login.TrimStart('@', '#'), Id = (_nextUserId++).ToString(CultureInfo.InvariantCulture) };
                    _accounts[key] = account;
                }
                return account;
            }
        }

        internal Account AccountById(string id)
        {
            lock (_gate)
            {
                foreach (Account account in _accounts.Values)
                {
                    if (account.Id == id) return account;
                }
                return null;
            }
        }

        internal ChannelState ChannelOf(string login)
        {
            lock (_gate)
            {
                ChannelState channel;
                if (!_channels.TryGetValue(login, out channel))
                {
                    channel = new ChannelState { Login = login };
                    _channels[login] = channel;
                }
                return channel;
            }
        }

        internal void NoteChatter(string channel, Account account)
        {
            lock (_gate)
            {
                List<string> chatters = ChannelOf(channel).Chatters;
                if (!chatters.Contains(account.Login)) chatters.Add(account.Login);
            }
        }

        // Typed lines happen in the chat the mod is reading: the one joined last, else the streamer's own.
        private string CurrentChannel()
        {
            string joined = _irc.LastJoinedChannel;
            return joined.Length > 0 ? joined : StreamerLogin;
        }
    }
}
