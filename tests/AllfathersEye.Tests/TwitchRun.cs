using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using AllfathersEye.Twitch;
using TwitchStandIn;

namespace AllfathersEye.Tests
{
    /// <summary>
    /// A run of the mod against the stand-in Twitch on this machine: the server is started, the mod's chat and HTTPS
    /// statics point at it (the test CA is trusted through test.runsettings), then the plugin is loaded (ModHost).
    /// </summary>
    internal sealed class TwitchRun : IDisposable
    {
        /// <summary>
        /// The server must start before its ports are read, and the statics must be set before
        /// ModHost loads the plugin, so the plugin connects here.
        /// </summary>
        public TwitchRun(X509Certificate2 certificate = null)
        {
            Twitch = TwitchServer.Start("streamer", certificate);
            // Polling every second keeps sign-in and event waits well inside Until's ten-second
            // default.
            Twitch.PollIntervalSeconds = 1;
            Twitch.Print = delegate { };
            TwitchChatClient.ConnectHost = "127.0.0.1";
            TwitchChatClient.ConnectPort = Twitch.ChatPort;
            HttpsClient.ConnectTo = "127.0.0.1:" + Twitch.HttpsPort;
            Host = new ModHost();
            // Heard is static and shared between runs, so each run starts it empty.
            Heard.Clear();
        }

        /// <summary>Every text the raven was given while Until ran frames.</summary>
        public static readonly System.Collections.Generic.HashSet<string> Heard = new System.Collections.Generic.HashSet<string>();

        public TwitchServer Twitch { get; private set; }
        public ModHost Host { get; private set; }

        public AllfathersEyePlugin Plugin { get { return AllfathersEyePlugin.Instance; } }
        public TwitchAuth Auth { get { return Plugin.Auth; } }
        public TwitchChatClient Client { get { return Plugin.Client; } }
        public string TokenFile { get { return Path.Combine(Host.Folder, "quabevan.AllfathersEye.auth.json"); } }

        public bool Joined { get { return Client != null && Client.State == ConnectionState.Joined; } }

        public string Say(string line)
        {
            return Twitch.Handle(line);
        }

        /// <summary>What the mod said in chat, one line each, its login and channel left off.</summary>
        public string[] Said
        {
            get { return Twitch.ChatLog().Select(l => l.Substring(l.IndexOf(": ", StringComparison.Ordinal) + 2)).ToArray(); }
        }

        public int Balance(string login)
        {
            return Plugin.Points.Balance(login);
        }

        public int Count(string text)
        {
            return BepInEx.Logging.Logger.Lines.Count(l => l.Contains(text));
        }

        /// <summary>Runs frames (a tenth of a second of game time each) until done, for at most that many real seconds.</summary>
        public static bool Until(Func<bool> done, double seconds = 10)
        {
            // The limit is real time, and done is checked once more after it, so a condition met
            // on the last frame still counts.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (done()) return true;
                StandInGame.Wait(0.1f);
                // Heard only gains texts while Until runs frames.
                foreach (Raven.RavenText text in Raven.m_tempTexts) Heard.Add(text.m_text);
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>The streamer signs in as they would: Connect in the Twitch drawer, the code confirmed on twitch.tv.</summary>
        public void SignIn(string scopes = null)
        {
            StandInGame.Click("Connect Twitch / Mit Twitch verbinden");
            StandInGame.DrawConfig();
            if (!Until(() => Auth.State == AuthState.WaitingForUser)) throw new TimeoutException("no device code: " + Auth.StatusDetail);
            // "streamer" is the login the server was started with, and the scopes follow it only
            // when given.
            Say("activate " + Auth.UserCode + (scopes != null ? " streamer " + scopes : ""));
            // Signing in counts only when the token, the channel join and chat authentication have
            // all happened.
            if (!Until(() => Auth.IsConnected && Joined && Client.IsAuthenticated)) throw new TimeoutException("not signed in: " + Auth.StatusDetail);
        }

        /// <summary>Quits the game, starts it again in the same folder and enters the world.</summary>
        public void Restart()
        {
            StandInGame.Quit();
            // Leaving the world only applies when one is loaded.
            if (ZNet.instance != null) StandInGame.LeaveWorld();
            StandInGame.LoadPlugin<AllfathersEyePlugin>();
            Host.EnterWorld();
        }

        public void Dispose()
        {
            Host.Dispose();
            Twitch.Dispose();
            // Resetting the statics after the server is gone keeps later tests outside a run from
            // connecting to its ports.
            TwitchChatClient.ConnectPort = 9;
            HttpsClient.ConnectTo = "127.0.0.1:9";
        }
    }
}
