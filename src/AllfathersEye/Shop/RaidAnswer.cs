using System;

namespace AllfathersEye.Shop
{
    // Parsing a viewer's pick of a raid target, given as a letter.
    public static class RaidAnswer
    {
        // Targets are answered with the letters A to H.
        public const int MaxTargets = 8;

        public static string LetterFor(int index)
        {
            return index < 0 || index >= MaxTargets ? "" : ((char)('A' + index)).ToString();
        }

        // One letter, or "!letter", answers; anything longer does not.
        public static string Read(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // StartsWith would let "Bx" through: a long message begins with
            // a letter too.
            var trimmed = text.Trim();
            if (trimmed.Length > 0 && trimmed[0] == '!')
            {
                // So "! b" answers B, while "!!" leaves "!" and then fails the range check below.
                trimmed = trimmed.Substring(1).Trim();
            }
            if (trimmed.Length != 1)
            {
                return "";
            }

            char letter = char.ToUpperInvariant(trimmed[0]);
            // Upper-casing lets "c" answer C; "I" lies past H and returns an empty string.
            return letter >= 'A' && letter < 'A' + MaxTargets ? letter.ToString() : "";
        }
    }
}
