/*
 * Checks the parsing and matching rules of the Twitch layer against fixed input strings, with no
 * network involved. IRC lines go through IrcParser first, and the resulting IrcLine is then read
 * as a chat message or a channel event. Json flattens API responses into string dictionaries.
 * OutgoingChat.Sanitize cleans text before it is sent, and ModCommands and CommandMatcher map chat
 * text to commands. Two local helpers, Parse and Notice, build parsed lines so that each assertion
 * reads one rule.
 */
using System.Collections.Generic;
using AllfathersEye.Twitch;
using Xunit;

namespace AllfathersEye.Tests
{
    // The rules the Twitch jobs rest on: reading IRC lines, reading JSON, writing chat, matching commands.
    public class TwitchRuleTests
    {
        /// <summary>
        /// Passes the raw text as the assertion message, so a line that fails to parse shows up in
        /// the test output.
        /// </summary>
        private static IrcLine Parse(string raw)
        {
            IrcLine line;
            Assert.True(IrcParser.TryParse(raw, out line), raw);
            return line;
        }

        [Fact]
        public void Irc_lines_split_into_tags_prefix_command_params_and_trailing()
        {
            // Tag values follow the IRCv3 escapes: \s becomes a space, \: becomes ';', \\ becomes
            // a backslash and \n becomes a newline. The trailing part starts at the first " :", so
            // the later " : " stays inside it.
            IrcLine line = Parse(@"@display-name=Ein\sName;msg=a\:b\\c\nd;empty= :nick!nick@host PRIVMSG #chan :hello : world");
            Assert.Equal("Ein Name", IrcParser.GetTag(line.Tags, "display-name"));
            Assert.Equal("a;b\\c\nd", IrcParser.GetTag(line.Tags, "msg"));
            Assert.Equal("", IrcParser.GetTag(line.Tags, "empty"));
            // A tag that is missing reads as "", the same as a tag present with an empty value, so
            // callers never see null here.
            Assert.Equal("", IrcParser.GetTag(line.Tags, "missing"));
            Assert.Equal("PRIVMSG", line.Command);
            Assert.Equal(new[] { "#chan" }, line.Params);
            Assert.Equal("hello : world", line.Trailing);

            // A line with no trailing part has Trailing "", and a numeric reply keeps its digits
            // as the command text.
            Assert.Equal("", Parse("PING").Trailing);
            Assert.Equal("001", Parse(":tmi.twitch.tv 001 justinfan1 :Welcome").Command);
            IrcLine ignored;
            // Parsing fails on blank input and on lines that are nothing but tags or nothing but a
            // prefix, because none of these has a command.
            Assert.False(IrcParser.TryParse("   ", out ignored));
            Assert.False(IrcParser.TryParse("@tags-without-a-command", out ignored));
            Assert.False(IrcParser.TryParse(":prefix-only", out ignored));
        }

        [Fact]
        public void Privmsg_reads_login_channel_badges_bits_and_falls_back_to_the_login()
        {
            // No display-name tag is present, so DisplayName falls back to the login. The channel
            // loses its '#' but keeps its case. A founder badge counts as Subscriber.
            IrcLine line = Parse("@badges=broadcaster/1,founder/0;bits=250;id=abc-1;user-id=42 :RaGnar!ragnar@x PRIVMSG #Streamer :Cheer250 hi");
            ChatMessage message;
            Assert.True(IrcParser.TryParsePrivmsg(ref line, out message));
            Assert.Equal("ragnar", message.Login);
            Assert.Equal("ragnar", message.DisplayName);
            Assert.Equal("Streamer", message.Channel);
            Assert.Equal(ChatBadges.Broadcaster | ChatBadges.Subscriber, message.Badges);
            Assert.Equal(250, message.Bits);
            Assert.Equal("abc-1", message.Id);
            Assert.Equal("42", message.UserId);
            Assert.True(message.IsPrivileged);

            // Without a badges tag, the mod, vip and subscriber flags set the badges instead.
            // subscriber=0 adds nothing, and a missing bits tag gives 0.
            line = Parse("@mod=1;vip=1;subscriber=0;display-name=Bob :bob!bob@x PRIVMSG #s :x");
            Assert.True(IrcParser.TryParsePrivmsg(ref line, out message));
            Assert.Equal(ChatBadges.Moderator | ChatBadges.Vip, message.Badges);
            Assert.Equal("Bob", message.DisplayName);
            Assert.Equal(0, message.Bits);

            // An empty badges tag leaves the sender with no privilege.
            line = Parse("@badges= :plain!plain@x PRIVMSG #s :x");
            Assert.True(IrcParser.TryParsePrivmsg(ref line, out message));
            Assert.False(message.IsPrivileged);
            // A PRIVMSG is rejected when it has no prefix to name the sender, or when it has no
            // channel parameter. In the second case ":no channel" is only the trailing part.
            line = Parse("PRIVMSG #s :no sender");
            Assert.False(IrcParser.TryParsePrivmsg(ref line, out message));
            line = Parse(":a!a@x PRIVMSG :no channel");
            Assert.False(IrcParser.TryParsePrivmsg(ref line, out message));
        }

        /// <summary>
        /// Adds login=gifter and display-name=Gifter after the tags it is given. A trailing
        /// argument must begin with a space. Returns null when the notice yields no event.
        /// </summary>
        private static ChannelEvent Notice(string tags, string trailing = "")
        {
            IrcLine line = Parse("@" + tags + ";login=gifter;display-name=Gifter :tmi.twitch.tv USERNOTICE #chan" + trailing);
            ChannelEvent news;
            return IrcParser.TryParseUserNotice(ref line, out news) ? news : null;
        }

        [Fact]
        public void Usernotices_become_the_events_twitch_means()
        {
            // The Prime plan counts as tier 1.
            ChannelEvent sub = Notice("msg-id=sub;msg-param-sub-plan=Prime");
            Assert.Equal(ChannelEventKind.Subscription, sub.Kind);
            Assert.Equal(1, sub.Tier);
            Assert.Equal("chan", sub.Channel);

            // Plan 3000 becomes tier 3, the cumulative months become Amount, and the trailing text
            // becomes Text.
            ChannelEvent resub = Notice("msg-id=resub;msg-param-cumulative-months=7;msg-param-sub-plan=3000", " :seven");
            Assert.Equal(ChannelEventKind.Resubscription, resub.Kind);
            Assert.Equal(7, resub.Amount);
            Assert.Equal(3, resub.Tier);
            Assert.Equal("seven", resub.Text);

            // A single gift counts as Amount 1, plan 2000 becomes tier 2, and the name comes from
            // the display-name tag.
            ChannelEvent one = Notice("msg-id=subgift;msg-param-sub-plan=2000");
            Assert.Equal(ChannelEventKind.GiftSubscription, one.Kind);
            Assert.Equal(1, one.Amount);
            Assert.Equal(2, one.Tier);
            Assert.Equal("Gifter", one.DisplayName);

            // A gift bomb counts once, by its announcement; the single gifts that follow it are not events.
            Assert.Equal(5, Notice("msg-id=submysterygift;msg-param-mass-gift-count=5;msg-param-community-gift-id=9").Amount);
            Assert.Null(Notice("msg-id=subgift;msg-param-community-gift-id=9"));

            // A raid takes its login and name from the msg-param tags, not from the login tag,
            // which still says gifter here.
            ChannelEvent raid = Notice("msg-id=raid;msg-param-login=raider;msg-param-displayName=Raider;msg-param-viewerCount=31");
            Assert.Equal(ChannelEventKind.Raid, raid.Kind);
            Assert.Equal("raider", raid.Login);
            Assert.Equal("Raider", raid.DisplayName);
            Assert.Equal(31, raid.Amount);

            // Notice types with no matching event kind give no event.
            Assert.Null(Notice("msg-id=announcement"));
            Assert.Null(Notice("msg-id=bitsbadgetier"));
        }

        [Fact]
        public void Json_reads_flat_strings_with_its_rules_for_null_arrays_and_nesting()
        {
            // Every value is stored as a string. Numbers and booleans keep their literal text, and
            // nested objects keep their raw JSON.
            Dictionary<string, string> obj = Json.ParseObject(
                "{\"s\":\"a\\\"b\\u00e4\\n\",\"n\":-12,\"t\":true,\"f\":false,\"z\":null,\"scope\":[\"chat:read\",\"chat:edit\"],"
                + "\"empty\":[],\"page\":{\"cursor\":\"c1\",\"deep\":[1,{\"x\":2}]},\"rows\":[{\"a\":1}]}");
            Assert.Equal("a\"bä\n", Json.Get(obj, "s"));
            Assert.Equal(-12, Json.GetInt(obj, "n", 0));
            Assert.Equal("true", Json.Get(obj, "t"));
            Assert.Equal("false", Json.Get(obj, "f"));
            // A null value is left out of the dictionary, so GetInt falls back to its default. It
            // falls back the same way for text that is not a number.
            Assert.False(obj.ContainsKey("z"));
            Assert.Equal(7, Json.GetInt(obj, "z", 7));
            Assert.Equal(7, Json.GetInt(obj, "s", 7));
            // A string array is joined with single spaces, and an empty array gives "".
            Assert.Equal("chat:read chat:edit", Json.Get(obj, "scope"));
            Assert.Equal("", Json.Get(obj, "empty"));
            // The nested "page" object can be parsed again to reach its fields.
            Assert.Equal("c1", Json.Get(Json.ParseObject(Json.Get(obj, "page")), "cursor"));
            Assert.Equal("", Json.Get(null, "s"));

            // ParseObject returns null for a top-level array, an unclosed object, text after the
            // object, and empty input.
            Assert.Null(Json.ParseObject("[1,2]"));
            Assert.Null(Json.ParseObject("{\"a\":1"));
            Assert.Null(Json.ParseObject("{\"a\":1} trailing"));
            Assert.Null(Json.ParseObject(""));
        }

        [Fact]
        public void Json_object_arrays_are_empty_when_absent_and_null_when_unreadable()
        {
            // Only the object elements of the named array become rows. The bare 7 is skipped,
            // which is why the count is 2.
            List<Dictionary<string, string>> rows = Json.ParseObjectArray(
                "{\"viewers\":[{\"login\":\"a\",\"points\":3},{\"login\":\"b\",\"tags\":[\"x\",\"y\"]},7]}", "viewers");
            Assert.Equal(2, rows.Count);
            Assert.Equal(3, Json.GetInt(rows[0], "points", 0));
            Assert.Equal("x y", Json.Get(rows[1], "tags"));
            // An absent key or an empty array gives an empty list, while a truncated document
            // gives null. This lets callers tell "nothing there" apart from "unreadable".
            Assert.Empty(Json.ParseObjectArray("{\"other\":[]}", "viewers"));
            Assert.Empty(Json.ParseObjectArray("{\"viewers\":[]}", "viewers"));
            Assert.Null(Json.ParseObjectArray("{\"viewers\":[{\"login\":\"a\"}", "viewers"));

            // A round trip through Escape and ParseObject has to restore quotes, backslashes and
            // control characters exactly.
            string odd = "q\"b\\s\n\r\t\u0001";
            Assert.Equal(odd, Json.Get(Json.ParseObject("{\"v\":\"" + Json.Escape(odd) + "\"}"), "v"));
            Assert.Equal("", Json.Escape(null));
        }

        [Fact]
        public void Outgoing_chat_cannot_carry_a_second_irc_line()
        {
            // CR and LF each become a space, which gives the two spaces in "hi  JOIN". The JOIN
            // stays inside the same chat message instead of starting a new IRC line.
            Assert.Equal("hi  JOIN #other", OutgoingChat.Sanitize("hi\r\nJOIN #other"));
            // Control characters become spaces, and the result is trimmed, so the final BEL leaves
            // nothing behind.
            Assert.Equal("a b", OutgoingChat.Sanitize("a\0b\u0007"));
            Assert.Equal("", OutgoingChat.Sanitize(null));
            Assert.Equal("", OutgoingChat.Sanitize(" \n\t "));
            // Longer text is cut to 500 characters.
            Assert.Equal(500, OutgoingChat.Sanitize(new string('x', 600)).Length);
        }

        [Fact]
        public void Commands_match_whole_words_in_both_languages()
        {
            CommandHit hit;
            // Leading spaces and letter case are ignored. The German word sets Language to "de",
            // and Arguments is the trimmed rest of the text.
            Assert.True(ModCommands.TryMatch("  !SEELE bitte", out hit));
            Assert.Equal(ChatCommand.Soul, hit.Command);
            Assert.Equal("de", hit.Language);
            Assert.Equal("bitte", hit.Arguments);
            Assert.True(ModCommands.BelongsToSouls(hit.Command));

            Assert.True(ModCommands.TryMatch("!geben @Bob 25", out hit));
            Assert.Equal(ChatCommand.Give, hit.Command);
            Assert.True(hit.NeedsModerator);
            Assert.True(ModCommands.BelongsToPoints(hit.Command));
            string login;
            int amount;
            // TryParseGift keeps the '@' on the login and reads the amount as the second token.
            Assert.True(ModCommands.TryParseGift(hit.Arguments, out login, out amount));
            Assert.Equal("@Bob", login);
            Assert.Equal(25, amount);

            Assert.True(ModCommands.TryMatch("!points", out hit));
            Assert.Equal("en", hit.Language);
            Assert.False(hit.NeedsModerator);
            Assert.Equal("", hit.Arguments);
            Assert.True(ModCommands.TryMatch("!ladenpause", out hit));
            Assert.Equal(ChatCommand.ShopPause, hit.Command);
            Assert.True(hit.NeedsModerator);

            // A command must be a whole word at the very start of the text.
            Assert.False(ModCommands.TryMatch("!soulmate", out hit));
            Assert.False(ModCommands.TryMatch("my !soul", out hit));
            // A gift needs exactly two tokens and an amount of at least 1.
            Assert.False(ModCommands.TryParseGift("bob 0", out login, out amount));
            Assert.False(ModCommands.TryParseGift("bob -5", out login, out amount));
            Assert.False(ModCommands.TryParseGift("bob", out login, out amount));
            Assert.False(ModCommands.TryParseGift("bob 5 more", out login, out amount));
            // Matching ignores case, umlauts included, but the command word must end at a space or
            // at the end of the text.
            Assert.True(CommandMatcher.StartsWithCommand("!ÄXTE hoch", "!äxte"));
            Assert.False(CommandMatcher.StartsWithCommand("!äxtehoch", "!äxte"));
        }

        [Fact]
        public void A_command_does_not_name_its_sender_unless_it_is_the_trigger_word()
        {
            // The plugin is loaded without entering a world, which is enough for IsCommand to read
            // the configuration.
            using (new ModHost(enterWorld: false))
            {
                Assert.True(ModCommands.IsCommand("!soul"));
                Assert.True(ModCommands.IsCommand("!laden"));
                Assert.False(ModCommands.IsCommand("hello !soul"));
                // Once the configured trigger word is "!soul", that text no longer counts as a mod
                // command.
                ModConfig.Command.Value = "!soul";
                Assert.False(ModCommands.IsCommand("!soul"));
            }
        }
    }
}
