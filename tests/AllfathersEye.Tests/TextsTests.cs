/*
 * Checks the two language tables the plugin loads. One test switches the mod to German, lets a
 * viewer name a creature, opens the F7 screen, and then searches the log for missing-text
 * warnings. The other test requires that English and German have the same keys, and that each key
 * uses the same set of {placeholders} across all of its variants.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AllfathersEye.Tests
{
    /// <summary>The texts (issue 6): both language files, read by the plugin as it loads.</summary>
    public sealed class TextsTests
    {
        [Fact]
        public void German_is_shown_when_chosen_and_no_text_is_missing()
        {
            using (ModHost host = FeedTests.Streaming())
            {
                ModConfig.Language.Value = ModLanguage.Deutsch;
                // The config entry and Texts.Setting are both set, so the texts shown in this test
                // follow the chosen language.
                Texts.Setting = ModConfig.Language.Value;
                FeedTests.Named(host, "alice");
                // The naming line can come out in either of two German phrasings, and the pattern
                // accepts both.
                Assert.Matches("alice (steckt jetzt in|ist jetzt harmlos):", StandInGame.Screen);

                StandInGame.PressKey(UnityEngine.KeyCode.F7);
                StandInGame.Frame();
                Assert.Contains("RUHMESHALLE", StandInGame.Screen);
                Assert.DoesNotContain("is missing", host.Log);
                Assert.DoesNotContain("not embedded", host.Log);
            }
        }

        [Fact]
        public void Both_languages_hold_every_key_with_the_same_placeholders()
        {
            Texts.Load();
            Assert.Equal(Texts.KeysOf("en").OrderBy(k => k), Texts.KeysOf("de").OrderBy(k => k));
            foreach (string key in Texts.KeysOf("en"))
            {
                // The key is the failure message, so a mismatch names the text that differs.
                Assert.True(Placeholders("en", key) == Placeholders("de", key), key);
            }
        }

        private static string Placeholders(string code, string key)
        {
            // Collects every {word} token from all variants of the key and sorts the distinct
            // ones. For example, variants "{name} hi" and "{points} for {name}" give "{name}
            // {points}", so order and repeats within the variants don't matter.
            var names = Texts.VariantsOf(code, key).SelectMany(v => Regex.Matches(v, @"\{(\w+)\}").Select(m => m.Value));
            return string.Join(" ", names.Distinct().OrderBy(n => n));
        }
    }
}
