using System;
using AllfathersEye.Shop;

namespace AllfathersEye.Twitch
{
    /// <summary>
    /// The viewer commands that are built in, each with an English and a German word. A viewer may use either; the
    /// answer comes in the language of the word.
    /// </summary>
    public static class ModCommands
    {
        private static readonly Word[] Words =
        {
            new Word("!commands", "en", ChatCommand.Help),
            new Word("!befehle", "de", ChatCommand.Help),
            new Word("!soul", "en", ChatCommand.Soul),
            new Word("!seele", "de", ChatCommand.Soul),
            new Word("!points", "en", ChatCommand.Points),
            new Word("!punkte", "de", ChatCommand.Points),
            new Word("!title", "en", ChatCommand.Title),
            new Word("!titel", "de", ChatCommand.Title),
            new Word("!give", "en", ChatCommand.Give),
            new Word("!geben", "de", ChatCommand.Give),
            new Word("!take", "en", ChatCommand.Take),
            new Word("!nehmen", "de", ChatCommand.Take),
            new Word("!shoppause", "en", ChatCommand.ShopPause),
            new Word("!ladenpause", "de", ChatCommand.ShopPause),
            new Word("!shopresume", "en", ChatCommand.ShopResume),
            new Word("!ladenweiter", "de", ChatCommand.ShopResume),
        };

        public static bool TryMatch(string text, out CommandHit hit)
        {
            hit = default(CommandHit);
            for (int i = 0; i < Words.Length; i++)
            {
                if (!CommandMatcher.StartsWithCommand(text, Words[i].Text))
                {
                    continue;
                }

                ChatCommand command = Words[i].Command;
                hit.Command = command;
                hit.Language = Words[i].Language;
                hit.Arguments = text.TrimStart().Substring(Words[i].Text.Length).Trim();
                hit.NeedsModerator = command == ChatCommand.Give || command == ChatCommand.Take
                    || command == ChatCommand.ShopPause || command == ChatCommand.ShopResume;
                return true;
            }
            return false;
        }

        /// <summary>Answered by the soul side (CommandResponder).</summary>
        public static bool BelongsToSouls(ChatCommand command)
        {
            return command == ChatCommand.Help || command == ChatCommand.Soul;
        }

        /// <summary>Answered by the points side (PointService).</summary>
        public static bool BelongsToPoints(ChatCommand command)
        {
            return !BelongsToSouls(command);
        }

        /// <summary>
        /// A line addressed to the mod rather than chat: it does not hand its sender a creature. The configurable
        /// trigger word is the exception, since with TriggerMode = Command it is exactly what asks for one.
        /// </summary>
        public static bool IsCommand(string text)
        {
            if (CommandMatcher.StartsWithCommand(text, ModConfig.Command.Value))
            {
                return false;
            }

            CommandHit hit;
            return TryMatch(text, out hit) || ShopCatalog.IsCommand(text);
        }

        /// <summary>"&lt;login&gt; &lt;amount&gt;" for the give and take commands; the amount must be above 0.</summary>
        public static bool TryParseGift(string arguments, out string login, out int amount)
        {
            login = "";
            amount = 0;
            string[] parts = (arguments ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            int value;
            if (!int.TryParse(parts[1], out value) || value <= 0)
            {
                return false;
            }

            login = parts[0];
            amount = value;
            return true;
        }

        private struct Word
        {
            public Word(string text, string language, ChatCommand command)
            {
                Text = text;
                Language = language;
                Command = command;
            }

            public readonly string Text;
            public readonly string Language;
            public readonly ChatCommand Command;
        }
    }
}
