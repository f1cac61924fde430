using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// The players on the server, lettered by name order, and the raids you can call on one of them.
    ///
    /// The letters are part of the chat command, so every viewer sees the same roster in the same
    /// order. Sorted by name rather than connection order, so the roster does not depend on who
    /// joined first.
    /// </summary>
    internal static class RaidTargets
    {
        /// <summary>Names past this length make the chat line unreadable.</summary>
        private const int MaxNameLength = 24;

        /// <summary>
        /// Letters follow the count of targets kept so far, so a skipped nameless player leaves no
        /// gap in the lettering.
        /// </summary>
        public static List<RaidTarget> List(int most = RaidAnswer.MaxTargets)
        {
            var targets = new List<RaidTarget>(4);

            var net = ZNet.instance;
            if (net == null)
            {
                return targets;
            }

            List<ZNet.PlayerInfo> players;
            try
            {
                players = net.GetPlayerList();
            }
            catch (Exception)
            {
                return targets;
            }
            if (players == null)
            {
                return targets;
            }

            // GetPlayerList hands back the server's internal collection. Sort a copy, and only the
            // first eight unless asked for more: that is what a chat line holds.
            var sorted = new List<ZNet.PlayerInfo>(players);
            sorted.Sort(delegate(ZNet.PlayerInfo a, ZNet.PlayerInfo b)
            {
                // An ordinal comparison does not depend on the machine's culture. Upper case sorts
                // before lower case, so "Zed" comes before "anna".
                return string.Compare(a.m_name ?? "", b.m_name ?? "", StringComparison.Ordinal);
            });

            for (var i = 0; i < sorted.Count && targets.Count < most; i++)
            {
                var name = Clean(sorted[i].m_name);
                if (name.Length == 0)
                {
                    continue;
                }
                targets.Add(new RaidTarget
                {
                    Letter = RaidAnswer.LetterFor(targets.Count),
                    Name = name,
                    Position = sorted[i].m_position
                });
            }

            return targets;
        }

        /// <summary>Where an online player is, by name. False if nobody of that name is online.</summary>
        public static bool TryFind(string name, out Vector3 position)
        {
            position = Vector3.zero;
            var wanted = Clean(name);
            if (wanted.Length == 0)
            {
                return false;
            }

            // int.MaxValue lifts the chat-line cap so that any online player can be found.
            var targets = List(int.MaxValue);
            for (var i = 0; i < targets.Count; i++)
            {
                // Case is ignored. If two names differ only in case, the first in name order wins.
                if (string.Equals(targets[i].Name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    position = targets[i].Position;
                    return true;
                }
            }

            return false;
        }

        public static string Describe(List<RaidTarget> targets)
        {
            var text = new StringBuilder();
            for (var i = 0; i < targets.Count; i++)
            {
                if (text.Length > 0)
                {
                    text.Append("  ");
                }
                text.Append(targets[i].Letter).Append(") ").Append(targets[i].Name);
            }
            return text.ToString();
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            // Tags are stripped before the length cap, so markup does not use up the 24
            // characters. Line breaks become spaces so a name cannot split the chat line.
            var text = name.RemoveRichTextTags().Trim();
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            if (text.Length > MaxNameLength)
            {
                text = text.Substring(0, MaxNameLength);
            }
            return text;
        }
    }
}
