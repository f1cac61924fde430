using System;
using System.Collections.Generic;

namespace AllfathersEye
{
    /// <summary>
    /// Channel names and colours as the player types them into the settings, made safe to
    /// compare and to put into a rich-text tag.
    /// </summary>
    public static class ColorSpec
    {
        /// <summary>
        /// Lower-case, without the leading hash and the spaces around it. Never null: an empty
        /// string for nothing, so callers can compare with Ordinal.
        /// </summary>
        public static string NormalizeChannel(string channel)
        {
            // Null becomes an empty string, so callers can test Length or compare without checking
            // for null first.
            if (channel == null)
            {
                return "";
            }
            string trimmed = channel.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                // Trimmed again after the hash, so " # MeinKanal " comes out as "meinkanal".
                trimmed = trimmed.Substring(1).Trim();
            }
            // Invariant casing gives the same result on every machine, whatever culture it runs
            // under.
            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// "#RRGGBB", or an empty string for anything else. The value ends up inside a
        /// &lt;color=...&gt; tag, so a stray '>' or a colour name with markup in it must never
        /// get through. The hash may be left out when typing it.
        /// </summary>
        public static string Sanitize(string colour)
        {
            if (colour == null)
            {
                return "";
            }
            string hex = colour.Trim();
            if (hex.StartsWith("#", StringComparison.Ordinal))
            {
                hex = hex.Substring(1);
            }
            // Exactly six digits: a three-digit shorthand or an eight-digit value with alpha is
            // turned away, not guessed at.
            if (hex.Length != 6)
            {
                return "";
            }
            for (int i = 0; i < hex.Length; i++)
            {
                // Only 0-9, a-f and A-F pass, so no bracket, quote or equals sign can reach the
                // tag.
                if (!Uri.IsHexDigit(hex[i]))
                {
                    return "";
                }
            }
            // "ffcb52" and "#ffcb52" both give "#FFCB52".
            return "#" + hex.ToUpperInvariant();
        }

        /// <summary>
        /// "channel:#colour, channel:#colour" into a table by normalised channel. Pairs without a
        /// channel or with a bad colour are skipped, so one typo does not cost the others. Never null.
        /// </summary>
        public static Dictionary<string, string> ParseMap(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return map;
            }
            foreach (string pair in text.Split(','))
            {
                // Split at the first colon. A pair with no colon is dropped whole.
                int colon = pair.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string channel = NormalizeChannel(pair.Substring(0, colon));
                string colour = Sanitize(pair.Substring(colon + 1));
                if (channel.Length > 0 && colour.Length > 0)
                {
                    // A channel named twice keeps its last colour: "a:#111111,A:#222222" maps a to
                    // #222222.
                    map[channel] = colour;
                }
            }
            return map;
        }
    }
}
