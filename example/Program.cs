// The start: does for the mod what BepInEx, Unity and the game do and no more. Enters the stand-in
// world, loads AllfathersEyePlugin as BepInEx does, runs about ten frames a second (Update, then
// OnGUI) and reads typed lines: a line goes into the game's F5 console, a few words are the host's.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AllfathersEye;
using UnityEngine;

internal static class Program
{
    // Lines other stand-ins take ("twitch ...", "overlay ..."): true when the line was theirs.
    public static readonly List<Func<string, bool>> ExtraLines = new List<Func<string, bool>>();

    // The settings window as last drawn.
    private static string _config = "";

    private static int Main(string[] args)
    {
        // The first argument, when given, replaces the default run/config folder under the current
        // directory.
        StandInGame.ConfigFolder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "run", "config");
        StandInGame.EnterWorld();

        // Twitch is the stand-in on this machine: the mod still names and checks the real hosts (test CA via SSL_CERT_FILE).
        var twitch = TwitchStandIn.TwitchServer.Start();
        // These are set before LoadPlugin, so the plugin's first chat and HTTPS connections
        // already go to the local server.
        AllfathersEye.Twitch.TwitchChatClient.ConnectHost = "127.0.0.1";
        AllfathersEye.Twitch.TwitchChatClient.ConnectPort = twitch.ChatPort;
        AllfathersEye.Twitch.HttpsClient.ConnectTo = "127.0.0.1:" + twitch.HttpsPort;
        // Substring(7) drops "twitch " (seven characters). Reply always returns true, so a twitch
        // line never reaches the game's console.
        ExtraLines.Add(typedLine => typedLine.StartsWith("twitch ", StringComparison.OrdinalIgnoreCase) && Reply(twitch.Handle(typedLine.Substring(7))));
        // The overlay shop's backend (allfatherseye.example) is served by the same stand-in web server.
        var overlay = new TwitchStandIn.OverlayBackend(twitch.Https, System.Console.WriteLine);
        ExtraLines.Add(overlay.HandleLine);

        StandInGame.LoadPlugin<AllfathersEyePlugin>();

        // The Twitch and overlay stand-ins add their line handlers to ExtraLines here.

        // Lines are read on their own thread so frames keep running while nobody types.
        var typed = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string read;
            while ((read = System.Console.ReadLine()) != null) typed.Add(read);
            // ReadLine returns null at the end of input, and marking the collection complete is
            // the only thing that lets the main loop stop on its own.
            typed.CompleteAdding();
        });
        // As a background thread, a reader still blocked in ReadLine does not keep the process
        // alive after Main returns.
        reader.IsBackground = true;
        reader.Start();

        bool quit = false;
        while (!quit)
        {
            string line;
            // TryTake waits at most 100 ms, so with nobody typing the loop runs about ten frames a
            // second. A typed line is handled at once, and a frame follows it.
            if (typed.TryTake(out line, 100))
            {
                quit = Run(line.Trim());
            }
            else if (typed.IsCompleted)
            {
                // IsCompleted turns true only once the reader has called CompleteAdding and the
                // queue is empty. Lines queued before the end of input still run before the host
                // quits.
                quit = true;
            }
            // A frame also runs on the pass that sets quit, before StandInGame.Quit.
            StandInGame.Frame();
        }
        StandInGame.Quit();
        return 0;
    }

    // One typed line; true for quit.
    private static bool Run(string line)
    {
        if (line.Length == 0) return false;
        // Only the first word is lowercased for matching. For "Goto 10 20" the word is "goto" and
        // rest is "10 20".
        string word = line.Split(' ')[0].ToLowerInvariant();
        string rest = line.Substring(word.Length).Trim();
        switch (word)
        {
            case "quit": return true;
            case "hover": Print(StandInGame.Hover()); return false;
            case "screen": Print(StandInGame.Screen); return false;
            case "config": _config = StandInGame.DrawConfig(); Print(_config); return false;
            case "leave": StandInGame.LeaveWorld(); Print("Left the world."); return false;
            // The game closes and starts again in this process; the stand-in Twitch stays as it is.
            case "restart":
                // Same order as at start-up: the world is entered before the plugin loads.
                StandInGame.Quit();
                StandInGame.EnterWorld();
                StandInGame.LoadPlugin<AllfathersEyePlugin>();
                Print("The game started again.");
                return false;
            case "pins":
                foreach (Minimap.PinData pin in Minimap.instance.m_pins) Print(pin.m_name + " at " + pin.m_pos);
                Print(Minimap.instance.m_pins.Count + " pin(s).");
                return false;
            case "me": Print(Me()); return false;
            case "hurt":
                float hp;
                if (!Number(rest, out hp)) { Print("hurt <hp>"); return false; }
                Player.m_localPlayer.Damage(new HitData { m_damage = hp, m_point = Player.m_localPlayer.transform.position });
                // Only the health line of Me().
                Print(Me().Split('\n')[0]);
                return false;
            case "enter": StandInGame.EnterWorld(); Print("Entered the world."); return false;
            // A second player joins, and the game's own "setkey" (a beaten boss), for the shop's raids.
            case "player": StandInGame.AddPlayer(rest, new Vector3(30f, 0f, 20f)); Print(rest + " joined the world."); return false;
            case "setkey": ZoneSystem.instance.SetGlobalKey(rest); Print("Setting global key " + rest + "."); return false;
            // What the streamer does in the game: travel, fight, build.
            case "goto":
                string[] at = rest.Split(' ');
                float x, z;
                // Taking the first and last pieces lets extra spaces through: "goto 10  20" splits
                // into "10", "" and "20", and still reads x 10, z 20.
                if (!Number(at[0], out x) || !Number(at[at.Length - 1], out z)) { Print("goto <x> <z>"); return false; }
                Player.m_localPlayer.TeleportTo(new Vector3(x, 0f, z), Quaternion.identity, true);
                return false;
            case "kill": Print(Fight(rest, true)); return false;
            case "die": Print(Fight(rest, false)); return false;
            case "give": Player.m_localPlayer.GetInventory().AddItem(rest, 50, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false); return false;
            case "build":
                Player player = Player.m_localPlayer;
                foreach (GameObject piece in player.m_buildPieces.m_pieces)
                {
                    if (piece.name != rest) continue;
                    Print(player.PlacePiece(piece.GetComponent<Piece>(), player.transform.position + new Vector3(0f, 0f, 2f), Quaternion.identity) != null
                        ? "Built " + rest + " two metres ahead." : "Could not build " + rest + ".");
                    return false;
                }
                Print("The hammer has no piece " + rest + ".");
                return false;
            case "wait":
                float seconds;
                if (Number(rest, out seconds)) StandInGame.Wait(seconds);
                else Print("wait <seconds>");
                return false;
            case "key":
                KeyCode key;
                if (Enum.TryParse(rest, true, out key)) StandInGame.PressKey(key);
                else Print("No key called '" + rest + "'.");
                return false;
            case "click":
                // The press lands on the next draw of the button: the settings window's, else the next frame's.
                bool shown = StandInGame.Click(rest);
                // If the clicked label shows in the settings window as last drawn, it is drawn
                // again so that _config reflects the click.
                if (_config.Contains(rest)) _config = StandInGame.DrawConfig();
                Print(shown ? "Clicked '" + rest + "'." : "No button '" + rest + "' on show.");
                return false;
        }

        // Handlers are tried only after the host's own words, in the order they were added. The
        // first to return true takes the line, and a line nobody takes goes to the game's console.
        foreach (Func<string, bool> extra in ExtraLines)
        {
            if (extra(line)) return false;
        }
        Print(StandInGame.Console(line));
        return false;
    }

    // The streamer kills the creature whose hover text holds the words, or dies to it.
    private static string Fight(string words, bool streamerWins)
    {
        foreach (Character creature in Character.GetAllCharacters())
        {
            // Players are never picked. The match is a case-insensitive substring, and the first
            // creature in GetAllCharacters order wins.
            if (creature.IsPlayer() || creature.GetHoverName().IndexOf(words, StringComparison.OrdinalIgnoreCase) < 0) continue;
            string name = creature.GetHoverName();
            if (streamerWins) creature.Kill(Player.m_localPlayer);
            else Player.m_localPlayer.Kill(creature);
            return (streamerWins ? "Streamer killed " : "Streamer was killed by ") + name + ".";
        }
        return "No creature shows '" + words + "'.";
    }

    // The streamer's health, inventory and status effects.
    private static string Me()
    {
        Player player = Player.m_localPlayer;
        var items = new List<string>();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) items.Add(item.m_shared.m_name + " x" + item.m_stack);
        var effects = new List<string>();
        // Remaining time is rounded up, so 0.2 s left shows as "1 s".
        foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects()) effects.Add(effect.name + " (" + Mathf.CeilToInt(effect.GetRemaningTime()) + " s)");
        return "Health " + Mathf.CeilToInt(player.GetHealth()) + "/" + Mathf.CeilToInt(player.GetMaxHealth())
            + "\nInventory: " + string.Join(", ", items) + "\nStatus effects: " + string.Join(", ", effects);
    }

    private static bool Number(string text, out float number)
    {
        // Invariant culture, so "1.5" parses the same whatever the machine's locale.
        return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
    }

    private static bool Reply(string text)
    {
        Print(text);
        return true;
    }

    private static void Print(string text)
    {
        // A null or empty reply prints nothing.
        if (!string.IsNullOrEmpty(text)) System.Console.WriteLine(text);
    }
}
