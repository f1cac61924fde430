using System;
using System.IO;
using AllfathersEye;
using AllfathersEye.Twitch;

namespace AllfathersEye.Tests
{
    /// <summary>
    /// One run of the game with the mod in it, as the start (example/) runs it: a fresh config
    /// folder, the world entered, the plugin loaded as BepInEx loads it (Awake) and one frame run,
    /// so the plugin has seen the world arrive. Dispose quits as the game does on exit
    /// (OnDestroy), leaves the world and deletes the folder.
    /// </summary>
    public sealed class ModHost : IDisposable
    {
        public const string CfgName = "quabevan.AllfathersEye.cfg";

        public ModHost(bool enterWorld = true)
        {
            // Each run gets its own GUID-named folder, so config and records files never carry
            // over between tests.
            Folder = Path.Combine(Path.GetTempPath(), "ae-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            StandInGame.ConfigFolder = Folder;
            // Logger lines and runtime errors are static. Clearing them makes Log and Errors hold
            // this run only.
            BepInEx.Logging.Logger.Lines.Clear();
            UnityEngine.StandInRuntime.Errors.Clear();

            // Nothing leaves the machine: unless a test points them at its own stand-in server,
            // chat and HTTPS go to a closed loopback port.
            if (TwitchChatClient.ConnectHost == "irc.chat.twitch.tv")
            {
                TwitchChatClient.ConnectHost = "127.0.0.1";
                TwitchChatClient.ConnectPort = 9;
            }
            // An HTTPS address already set by a test is likewise left alone.
            if (string.IsNullOrEmpty(HttpsClient.ConnectTo))
            {
                HttpsClient.ConnectTo = "127.0.0.1:9";
            }
            // As the start does it: the world first, then the plugin, so within a frame the
            // world's objects update before the plugin looks at them.
            if (enterWorld)
            {
                StandInGame.EnterWorld();
            }
            Plugin = StandInGame.LoadPlugin<AllfathersEyePlugin>();
            // This frame lets the plugin see the world before the constructor returns.
            StandInGame.Frame();
        }

        public AllfathersEyePlugin Plugin { get; private set; }

        /// <summary>The run's own config folder (Paths.ConfigPath).</summary>
        public string Folder { get; private set; }

        public string CfgPath { get { return Path.Combine(Folder, CfgName); } }

        /// <summary>Everything the mod logged since the host started, one line each.</summary>
        public string Log { get { return string.Join("\n", BepInEx.Logging.Logger.Lines); } }

        public void EnterWorld()
        {
            StandInGame.EnterWorld();
            StandInGame.Frame();
        }

        public void LeaveWorld()
        {
            StandInGame.LeaveWorld();
            StandInGame.Frame();
        }

        /// <summary>Types "ae ..." into the F5 console and returns what it answered.</summary>
        public string Ae(string line)
        {
            return StandInGame.Console("ae " + line);
        }

        /// <summary>A chat message from a viewer, through the plugin's own fake-chat path, then a frame.</summary>
        public string Chat(string login, string text)
        {
            string reply = Ae("fake " + login + " " + text);
            StandInGame.Frame();
            return reply;
        }

        public void Dispose()
        {
            // Quit comes first, so OnDestroy runs while the world still exists. The world is left
            // only if it is still there.
            StandInGame.Quit();
            if (ZNet.instance != null)
            {
                StandInGame.LeaveWorld();
            }
            // A file still held open leaves the folder behind, and that does not fail the test.
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
