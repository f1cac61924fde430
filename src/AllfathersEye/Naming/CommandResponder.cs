using System;
using System.Collections.Generic;
using AllfathersEye.Twitch;
using UnityEngine;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// Answers the viewers' chat commands that concern souls:
    ///
    ///   soul  - the creature they are carrying, and whether it is in range
    ///   help  - the commands themselves
    ///
    /// Answers come from memory, so the creature does not need to be loaded.
    /// </summary>
    internal sealed class CommandResponder : IChatHandler
    {
        /// <summary>
        /// How many cooldowns are kept at once. Once the list gets this long
        /// the whole thing is cleared, which at worst lets everyone speak again
        /// a little early.
        /// </summary>
        private const int MaxTrackedViewers = 500;

        private readonly Func<TwitchChatClient> _client;
        private readonly NameAssigner _assigner;

        private readonly Dictionary<string, float> _answeredUntil
            = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        private bool _warnedAboutSignIn;

        public CommandResponder(Func<TwitchChatClient> client, NameAssigner assigner)
        {
            _client = client;
            _assigner = assigner;
        }

        public void HandleChatMessage(ChatMessage message)
        {
            // While disabled nothing is answered and no cooldown is spent.
            if (!ModConfig.Enabled.Value)
            {
                return;
            }

            CommandHit hit;
            if (!ModCommands.TryMatch(message.Text, out hit))
            {
                return;
            }
            if (!ModCommands.BelongsToSouls(hit.Command))
            {
                return;
            }

            if (ModConfig.IgnoredUserSet.Contains(message.Login))
            {
                return;
            }

            // Checked before the cooldown is spent, so signing in afterwards
            // does not leave someone waiting for their first reply.
            var client = _client != null ? _client() : null;
            // The client is missing when no factory was given or it returns null; either way it
            // counts as anonymous.
            if (client == null || !client.IsAuthenticated)
            {
                WarnAboutSignInOnce();
                return;
            }

            if (!TrySpendCooldown(message.Login, hit.Command))
            {
                return;
            }

            // A viewer can ask in a language of their own choosing.
            var reply = hit.Command == ChatCommand.Help
                ? Help(hit.Language)
                : Soul(message, hit.Language);

            // Sent as a reply to the viewer's message.
            client.TrySend(reply, message.Id);
        }

        /// <summary>
        /// The commands, as written in Texts.
        /// </summary>
        private static string Help(string forcedLanguage)
        {
            // An empty or unknown language code falls back on the active language.
            return forcedLanguage.Length > 0 && Texts.Has(forcedLanguage)
                ? Texts.GetIn(forcedLanguage, "chat.help")
                : Texts.Get("chat.help");
        }

        private string Soul(ChatMessage message, string forcedLanguage)
        {
            var language = forcedLanguage.Length > 0 && Texts.Has(forcedLanguage)
                ? forcedLanguage
                : Texts.ActiveCode();

            // When the display name cannot be sanitized, the login is the name looked up instead.
            string safe;
            if (!NameSanitizer.TrySanitize(message.DisplayName, message.Login, out safe))
            {
                safe = message.Login;
            }

            // The name is still on its way to a creature.
            if (_assigner != null && _assigner.IsWandering(safe))
            {
                return Texts.GetIn(language, "chat.soul.wandering",
                    "viewer", message.DisplayName);
            }

            string creature;
            bool here;
            if (NameStore.TryRecall(safe, out creature, out here))
            {
                if (ModConfig.DebugLogging)
                {
                    AllfathersEyePlugin.Log.LogDebug(
                        "soul of " + message.Login + " -> " + creature + (here ? " (in range)" : " (from memory)"));
                }

                return Texts.GetIn(language, "chat.soul.found",
                    "viewer", message.DisplayName,
                    // The creature is staged as its own variable, so a
                    // translation may move it where the sentence needs it.
                    "creature", LocalizeCreature(creature));
            }

            // With no remembered creature, the reply still separates a viewer who is queued or
            // waiting for rebirth from one who has nothing.
            var queued = _assigner != null
                && (_assigner.IsQueued(message.Login) || _assigner.IsWaitingForRebirth(message.Login));

            return Texts.GetIn(language, queued ? "chat.soul.queued" : "chat.soul.none",
                "viewer", message.DisplayName);
        }

        /// <summary>
        /// Spends this viewer's chance of an answer on this command. Each
        /// command has its own, so asking for one does not lock out the other
        /// for these seconds.
        /// </summary>
        private bool TrySpendCooldown(string login, ChatCommand command)
        {
            // Unscaled time, so a paused or slowed game does not stretch the cooldown.
            var now = Time.unscaledTime;
            var period = ModConfig.CommandCooldownSeconds.Value;

            // The key joins login and command, e.g. "bob|Help", so each command keeps its own
            // cooldown; the dictionary's comparer makes the login's case irrelevant.
            var key = login + "|" + command;

            float until;
            // An expired entry is not removed here; it is simply overwritten below.
            if (_answeredUntil.TryGetValue(key, out until) && now < until)
            {
                return false;
            }

            // The list is cleared before the new entry goes in, so it never grows past
            // MaxTrackedViewers and starts over holding only this one.
            if (_answeredUntil.Count >= MaxTrackedViewers)
            {
                _answeredUntil.Clear();
            }

            // With a 30-second cooldown asked at 100, this stores 130; the same viewer asking the
            // same command at 129.9 is refused.
            _answeredUntil[key] = now + period;
            return true;
        }

        /// <summary>
        /// The game's own localized name for a creature token, without rich
        /// text tags. Falls back on the token itself when the game cannot
        /// localize it.
        /// </summary>
        private static string LocalizeCreature(string token)
        {
            // A null or empty token gives an empty name rather than reaching the game's localizer.
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }

            // Any failure inside the game's localizer falls through to the raw token.
            try
            {
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize(token).RemoveRichTextTags();
                }
            }
            catch
            {
            }

            return token;
        }

        private void WarnAboutSignInOnce()
        {
            if (_warnedAboutSignIn)
            {
                return;
            }
            // Set before logging, so this responder logs the warning only once, however many
            // commands arrive.
            _warnedAboutSignIn = true;

            AllfathersEyePlugin.Log.LogInfo(
                "A viewer used a mod command, but the mod cannot answer: it is reading chat anonymously. " +
                "Sign in under F1 -> 2 - Twitch to let it reply.");
        }
    }
}
