/*
 * Drives the mod's Twitch side through TwitchRun, which loads the plugin against a local server
 * answering as Twitch chat, OAuth and Helix. Say sends that server a control line (inject chat, go
 * live, drop the connection, expire or revoke a token) and returns its reply. Until polls a
 * condition and returns whether it came true in time. The tests cover anonymous reading,
 * device-code sign-in with token refresh and revocation, threaded and rate-limited replies, the
 * points ledger and its file, presence pay, channel events, reconnect backoff and certificate
 * refusal.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using AllfathersEye.Twitch;
using Xunit;

namespace AllfathersEye.Tests
{
    // Issue 3, jobs 1-7: the mod's Twitch side against the stand-in Twitch, through the plugin as the game loads it.
    public class TwitchJobTests
    {
        [Fact]
        public void Job1_anonymous_reading_names_a_creature_from_a_real_irc_line()
        {
            using (var run = new TwitchRun())
            {
                // Setting a channel without signing in makes the client read anonymously, which
                // the IsAuthenticated check confirms.
                ModConfig.Channel.Value = "streamer";
                Assert.True(TwitchRun.Until(() => run.Joined));
                Assert.False(run.Client.IsAuthenticated);

                // "say <user> <text>" makes the server deliver a chat line from that user. Here it
                // names a creature, and the name then shows in the hover text.
                run.Say("say Ragnar hello from chat");
                Assert.True(TwitchRun.Until(() => StandInGame.Hover().Contains("Ragnar")));
            }
        }

        [Fact]
        public void Job2_sign_in_restart_refresh_revoke_and_disconnect()
        {
            using (var run = new TwitchRun())
            {
                ModConfig.Channel.Value = "somebody";
                Assert.True(TwitchRun.Until(() => run.Joined));

                // The click starts the device-code flow. The user code must appear on the config
                // panel once the state reaches WaitingForUser.
                StandInGame.Click("Connect Twitch / Mit Twitch verbinden");
                StandInGame.DrawConfig();
                Assert.True(TwitchRun.Until(() => run.Auth.State == AuthState.WaitingForUser));
                Assert.Contains(run.Auth.UserCode, StandInGame.DrawConfig());
                // "activate" approves the code on the server, as the user would.
                Assert.Contains("allowed the app", run.Say("activate " + run.Auth.UserCode));

                // Connected as the account, on its own channel, signed in, the token saved, the hello said once.
                Assert.True(TwitchRun.Until(() => run.Joined && run.Client.IsAuthenticated && run.Client.Channel == "streamer"));
                Assert.Equal("streamer", run.Auth.Login);
                // The token file is kept as text so the refresh after restart can be detected by a
                // change in it.
                string saved = File.ReadAllText(run.TokenFile);
                // Said holds lines the mod sent to chat. Exactly one line is expected here, which
                // must be one of the announce variants.
                Assert.True(TwitchRun.Until(() => run.Said.Length == 1));
                Assert.Contains(run.Said[0], Said("en", "chat.announce"));
                run.Say("drop");
                Assert.True(TwitchRun.Until(() => run.Count("Reconnecting to Twitch") == 1 && run.Joined));
                // Half a second after the reconnect there is still one line, so rejoining does not
                // repeat the hello.
                Thread.Sleep(500);
                Assert.Single(run.Said);

                // A restart loads the login; its token has expired, so validation fails and it is refreshed.
                run.Say("expire");
                // The token is expired before the restart. State is Connected straight away from
                // the saved login, and the refresh then rewrites the token file.
                run.Restart();
                Assert.Equal(AuthState.Connected, run.Auth.State);
                Assert.True(TwitchRun.Until(() => File.ReadAllText(run.TokenFile) != saved && run.Joined && run.Client.IsAuthenticated));
                Assert.Equal("streamer", run.Auth.Login);

                // The streamer takes the app's access away on Twitch: the chat login is refused and not retried.
                run.Say("revoke streamer");
                // After revoke, a forced drop makes the reconnect log in again. The refusal must
                // end in Failed and be logged exactly once, meaning no retry.
                run.Say("drop");
                Assert.True(TwitchRun.Until(() => run.Client.State == ConnectionState.Failed
                    && run.Count("Twitch rejected the login: Login authentication failed") == 1));

                // Disconnect resets the auth state and deletes the saved token.
                run.Host.Ae("twitch disconnect");
                Assert.True(TwitchRun.Until(() => run.Auth.State == AuthState.NotConnected && !File.Exists(run.TokenFile)));
            }
        }

        [Fact]
        public void Job3_replies_thread_under_the_message_are_rate_limited_and_the_reminder_repeats()
        {
            using (var run = new TwitchRun())
            {
                // The time is taken before SignIn because the reminder's minute starts inside it.
                // This makes the check at the end prove that a full minute passed.
                ModConfig.ReminderMinutes.Value = 1;
                // The reminder's minute counts from the first signed-in frame, before SignIn returns.
                DateTime signingIn = DateTime.UtcNow;
                run.SignIn();

                run.Say("say Ragnar !soul");
                // The server renders threaded replies with "(reply to ...)", so this shows the
                // answer went under the viewer's message.
                Assert.True(TwitchRun.Until(() => run.Said.Any(l => l.Contains("(reply to "))));
                run.Say("say Ragnar !befehle");
                // The German command alias is answered with the German help text.
                string[] help = Said("de", "chat.help");
                Assert.True(TwitchRun.Until(() => run.Said.Any(l => help.Any(h => l.StartsWith(h + " (reply to ")))));

                // Twenty viewers at once: the send bucket lets a burst through, then one every two seconds.
                Func<int> answered = () => run.Said.Count(l => l.Contains("viewer_") && l.Contains("(reply to "));
                for (int i = 0; i < 20; i++) run.Say("say viewer_" + i + " !soul");
                // At least ten replies arrive as a burst while some are still queued. After that,
                // at one reply every two seconds, the rest need the 30-second wait.
                Assert.True(TwitchRun.Until(() => answered() >= 10));
                Assert.True(answered() < 20);
                Assert.True(TwitchRun.Until(() => answered() == 20, 30));

                string[] reminder = Said("en", "chat.reminder");
                // The wait of 75 leaves room past the one-minute reminder interval.
                Assert.True(TwitchRun.Until(() => run.Said.Any(reminder.Contains), 75));
                Assert.True(DateTime.UtcNow - signingIn > TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public void Job4_points_commands_bonus_console_and_file()
        {
            using (var run = new TwitchRun())
            {
                // The stream is marked live before signing in, so chat earns points from the
                // start.
                run.Say("live on");
                run.SignIn();
                int bonus = ModConfig.ChatBonusPoints.Value;

                run.Say("say Ragnar hello all");
                // One chat line credits the bonus once, under the lowercase login.
                Assert.True(TwitchRun.Until(() => run.Balance("ragnar") == bonus));
                run.Say("say Ragnar !punkte");
                Assert.True(TwitchRun.Until(() => run.Said.Any(l => l.Contains(bonus.ToString()) && l.Contains("(reply to "))));

                // Giving is for moderators only; a viewer is not even answered.
                run.Say("say Ragnar !give bob 5");
                // The "mod" flag makes Modder a moderator. The viewer's give before this was
                // ignored entirely, so bob never enters the ledger.
                run.Say("say Modder mod !give ragnar 50");
                Assert.True(TwitchRun.Until(() => run.Balance("ragnar") == bonus + 50));
                Assert.False(run.Plugin.Points.Ledger.Knows("bob"));
                run.Say("say Modder mod !nehmen ragnar 10");
                Assert.True(TwitchRun.Until(() => run.Balance("ragnar") == bonus + 40));
                run.Say("say Modder mod !shoppause");
                Assert.True(TwitchRun.Until(() => run.Plugin.Points.ShopPaused));
                run.Say("say Modder mod !ladenweiter");
                Assert.True(TwitchRun.Until(() => !run.Plugin.Points.ShopPaused));

                // The console adds 60 - bonus to the balance of bonus + 40, giving exactly 100
                // whatever the bonus is.
                Assert.Equal("ragnar: 100 VP", run.Host.Ae("points ragnar " + (60 - bonus)).Trim());
                Assert.Contains("ragnar", run.Host.Ae("points"));

                run.Restart();
                // After a restart, the ledger is read back from the per-channel file named below.
                Assert.True(TwitchRun.Until(() => run.Plugin.Points.LoadedChannel == "streamer"));
                Assert.Equal(100, run.Balance("ragnar"));
                Assert.True(File.Exists(Path.Combine(run.Host.Folder, "quabevan.AllfathersEye.points.streamer.json")));
            }
        }

        [Fact]
        public void Job5_presence_pays_lurkers_from_helix_only_while_live()
        {
            using (var run = new TwitchRun())
            {
                // A returning viewer whose last presence payment is long past.
                string long_ago = DateTime.UtcNow.AddHours(-1).ToString("o");
                // The seeded file holds a viewer with 7 points whose last presence pay was an hour
                // ago, so pay is due.
                File.WriteAllText(Path.Combine(run.Host.Folder, "quabevan.AllfathersEye.points.streamer.json"),
                    "{\"viewers\": [{\"login\": \"lurker\", \"name\": \"Lurker\", \"points\": 7, \"last_presence\": \"" + long_ago + "\"}]}");
                // "join" puts the viewer in the channel's chatter list without them saying
                // anything.
                run.Say("join lurker");

                // Offline: Helix says so, and nobody is paid.
                run.Say("live off");
                run.SignIn();
                DateTime end = DateTime.UtcNow.AddSeconds(3);
                TwitchRun.Until(() => DateTime.UtcNow > end);
                // Three seconds while offline leave the balance at 7.
                Assert.Equal(7, run.Balance("lurker"));

                run.Say("live on");
                // After a restart while live, the lurker is paid PresencePoints once.
                run.Restart();
                Assert.True(TwitchRun.Until(() => run.Balance("lurker") == 7 + ModConfig.PresencePoints.Value));
            }
        }

        [Fact]
        public void Job6_channel_events_credit_points_and_reach_hugin()
        {
            using (var run = new TwitchRun())
            {
                // A gap of zero lets every Hugin line through without spacing, so all seven can
                // arrive within the wait.
                ModConfig.RavenGapSeconds.Value = 0;
                run.Say("live on");
                run.SignIn();

                // Follows come from Helix: the first reading is the baseline, a new follower counts once.
                Assert.True(TwitchRun.Until(() => !run.Host.Ae("follows").Contains("not set yet")));
                Thread.Sleep(1100);
                run.Say("follow Freya");
                run.Host.Ae("follows");
                Assert.True(TwitchRun.Until(() => run.Balance("freya") == ModConfig.PointsPerFollow.Value));
                // Following twice is refused by the server, and the reset makes the mod count the
                // viewer as new again.
                Assert.Contains("already follows", run.Say("follow Freya"));
                Assert.Contains("may count as a new follower again", run.Host.Ae("follows reset freya"));

                int tier1 = ModConfig.PointsPerSubTier1.Value;
                Expect(run, "sub Sigrid", "sigrid", tier1);
                // The six months of the resub don't change the pay: it is one tier-1 amount.
                Expect(run, "resub Bjorn 6 six months already", "bjorn", tier1);
                Expect(run, "gift Astrid 3", "astrid", 3 * tier1);
                Expect(run, "gift Leif 1", "leif", tier1);
                // Raid pay is raiders times PointsPerRaider, capped when the cap is above 0. For
                // example, 20 raiders at 10 each with a cap of 100 give 100.
                Expect(run, "raid Ulf 20", "ulf", Math.Min(20 * ModConfig.PointsPerRaider.Value, ModConfig.PointsPerRaidCap.Value > 0 ? ModConfig.PointsPerRaidCap.Value : int.MaxValue));
                // A cheer is also a chat line, so the chat bonus comes on top of 100 bits' worth.
                Expect(run, "cheer Thora 100 skål", "thora", 100 * ModConfig.PointsPerBit.Value + ModConfig.ChatBonusPoints.Value);

                // Hugin has a line for each (the texts vary; each names the viewer and the number).
                string[] news = { "Freya", "Sigrid", "Bjorn 6", "Astrid 3", "Leif", "Ulf 20", "Thora 100" };
                // Each entry is split into words, and all of its words must appear in one heard
                // line, e.g. "Bjorn 6" needs both words. On failure, everything heard is listed.
                Assert.True(TwitchRun.Until(() => news.All(n => TwitchRun.Heard.Any(h => n.Split(' ').All(h.Contains))), 20),
                    string.Join(" | ", TwitchRun.Heard));
            }
        }

        // What the mod may say for a key: any of its variants, as sent.
        private static string[] Said(string code, string key)
        {
            // Variants go through the same sanitizing as outgoing chat, so they compare equal to
            // the lines as sent.
            return Texts.VariantsOf(code, key).Select(OutgoingChat.Sanitize).ToArray();
        }

        private static void Expect(TwitchRun run, string line, string login, int points)
        {
            run.Say(line);
            // The failure message shows the server line and the balance actually reached.
            Assert.True(TwitchRun.Until(() => run.Balance(login) == points), line + ": " + run.Balance(login));
        }

        [Fact]
        public void Job7_drop_and_backoff_missing_scope_and_a_refused_certificate()
        {
            using (var run = new TwitchRun())
            {
                run.Say("live on");
                // The granted scopes lack the chatters permission. After the drop, the first retry
                // is logged as 2 seconds.
                run.SignIn("chat:read,chat:edit,moderator:read:followers");
                run.Say("drop");
                Assert.True(TwitchRun.Until(() => run.Count("Reconnecting to Twitch in 2s.") == 1));
                Assert.True(TwitchRun.Until(() => run.Joined));

                Assert.True(TwitchRun.Until(() => run.Count("predates the lurker permission") == 1));
                StandInGame.Wait(15f);
                // The missing-scope warning is logged once and not again over the next 15 seconds.
                Assert.Equal(1, run.Count("predates the lurker permission"));
            }

            // A server with a certificate for Twitch's names that no trusted CA issued.
            using (RSA key = RSA.Create(2048))
            {
                // The subject alternative names carry both Twitch host names, so only the missing
                // trusted issuer can cause the refusal.
                var request = new CertificateRequest("CN=irc.chat.twitch.tv", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("irc.chat.twitch.tv");
                names.AddDnsName("id.twitch.tv");
                request.CertificateExtensions.Add(names.Build());
                // The certificate is valid from a day ago until tomorrow, so its dates don't cause
                // the refusal.
                X509Certificate2 rogue = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                // The PKCS#12 round trip hands the server the certificate together with its
                // private key.
                using (var run = new TwitchRun(X509CertificateLoader.LoadPkcs12(rogue.Export(X509ContentType.Pkcs12), null)))
                {
                    ModConfig.Channel.Value = "streamer";
                    // Chat refuses the TLS handshake and never joins. The OAuth connect then
                    // fails, naming id.twitch.tv.
                    Assert.True(TwitchRun.Until(() => run.Count("Refused the Twitch TLS certificate") > 0));
                    Assert.False(run.Joined);

                    run.Host.Ae("twitch connect");
                    Assert.True(TwitchRun.Until(() => run.Auth.State == AuthState.Failed));
                    Assert.Contains("Refused the certificate of id.twitch.tv", run.Auth.StatusDetail);
                }
            }
        }
    }
}
