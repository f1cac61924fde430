using BepInEx.Configuration;
using UnityEngine;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// Makes a named creature say something, the way it says it on its own.
    ///
    /// No sound file is bundled. The creature's own alerted effects are found
    /// at the moment they are wanted, and for each enabled effect a clip is
    /// picked from its ZSFX, or taken from its AudioSource when the ZSFX has
    /// none.
    /// </summary>
    internal static class CreatureSound
    {
        /// <summary>
        /// Used when the gap setting entry does not exist.
        /// </summary>
        private const float DefaultGapSeconds = 1.5f;

        /// <summary>
        /// No sound plays for more than this many seconds, whatever its clip.
        /// </summary>
        private const float MaxLifetimeSeconds = 15f;

        /// <summary>
        /// These distances apply only when the effect has no AudioSource to copy them from.
        /// </summary>
        private const float FallbackMinDistance = 5f;
        private const float FallbackMaxDistance = 64f;

        private static float _nextAllowedAt;
        private static bool _loggedFailure;

        /// <summary>
        /// For the creature that has just been handed a name. Gated on its own
        /// setting.
        /// </summary>
        public static void PlayAlerted(ZDOID creature)
        {
            if (!ModConfig.SoundOnAssign.Value)
            {
                return;
            }

            // Only for one that is loaded right here.
            if (ZNetScene.instance == null)
            {
                return;
            }

            var held = ZNetScene.instance.FindInstance(creature);
            if (held == null)
            {
                return;
            }

            PlayAlerted(held.GetComponent<Character>());
        }

        public static void PlayAlerted(Character character)
        {
            if (!ModConfig.SoundOnAssign.Value)
            {
                return;
            }

            Play(character);
        }

        /// <summary>
        /// The call-out that runs every so often rather than once.
        /// </summary>
        public static void PlayCallOut(Character character)
        {
            // This gate is separate from SoundOnAssign; a value of zero or less turns call-outs
            // off.
            if (ModConfig.CallOutMinutes.Value <= 0)
            {
                return;
            }

            Play(character);
        }

        private static void Play(Character character)
        {
            if (character == null)
            {
                return;
            }

            // One gap is shared by all creatures, so sounds from several creatures do not pile up.
            var now = Time.unscaledTime;
            if (now < _nextAllowedAt)
            {
                return;
            }

            try
            {
                // The gap only starts when something actually played, so a creature with no
                // playable effect does not silence the next one. No report routine is given, so
                // findings go to the debug log.
                if (Attempt(character, null) > 0)
                {
                    _nextAllowedAt = now + GapSeconds();
                }
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged; later ones are swallowed without a message.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogWarning(
                        "Could not play the creature's alerted sound, staying quiet from now on: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Plays the creature's alerted effects and reports what it found,
        /// either to the given routine or, without one, to the debug log.
        ///
        /// Returns how many effects played.
        /// </summary>
        public static int Attempt(Character character, System.Action<string> report)
        {
            if (character == null)
            {
                Say(report, "no creature");
                return 0;
            }

            var ai = character.GetBaseAI();
            if (ai == null)
            {
                Say(report, "no BaseAI on this creature");
                return 0;
            }

            Say(report, "AI: " + ai.GetType().Name);

            var alerted = ai.m_alertedEffects;
            if (alerted == null || alerted.m_effectPrefabs == null || alerted.m_effectPrefabs.Length == 0)
            {
                Say(report, "no alerted effects on this creature");
                return 0;
            }

            Say(report, "alerted effects: " + alerted.m_effectPrefabs.Length);

            var played = 0;
            for (var i = 0; i < alerted.m_effectPrefabs.Length; i++)
            {
                var entry = alerted.m_effectPrefabs[i];
                if (entry == null || entry.m_prefab == null)
                {
                    Say(report, "  (empty entry)");
                    continue;
                }

                Say(report, "  " + entry.m_prefab.name + " | enabled " + entry.m_enabled);

                // Disabled entries are not played for this creature.
                if (entry.m_enabled && PlayFrom(entry.m_prefab, character.transform, report))
                {
                    played++;
                }
            }

            if (played == 0)
            {
                Say(report, "nothing playable found");
            }
            return played;
        }

        private static bool PlayFrom(GameObject prefab, Transform where, System.Action<string> report)
        {
            // Passing true also finds components on inactive children, as effect prefabs often
            // keep them inactive.
            var source = prefab.GetComponentInChildren<AudioSource>(true);
            var sfx = prefab.GetComponentInChildren<ZSFX>(true);

            var clip = PickClip(sfx, source);
            if (clip == null)
            {
                Say(report, "    no audio clip - visual only");
                return false;
            }

            var volume = sfx != null ? Random.Range(sfx.m_minVol, sfx.m_maxVol) : 1f;
            var pitch = sfx != null ? Random.Range(sfx.m_minPitch, sfx.m_maxPitch) : 1f;

            // A zero or negative volume or pitch from the ZSFX range is replaced by 1, so the clip
            // is neither silent nor stalled.
            if (volume <= 0f)
            {
                volume = 1f;
            }
            if (pitch <= 0f)
            {
                pitch = 1f;
            }

            var holder = new GameObject("AllfathersEye_Alert");
            // Positioned first, then parented with worldPositionStays, so the holder keeps the
            // creature's world position.
            holder.transform.position = where.position;
            // Parented, so the sound moves with the creature.
            holder.transform.SetParent(where, true);

            var player = holder.AddComponent<AudioSource>();
            player.clip = clip;
            player.volume = volume;
            player.pitch = pitch;
            // Fully 3D, so the sound fades with distance from the creature.
            player.spatialBlend = 1f;

            if (source != null)
            {
                player.outputAudioMixerGroup = source.outputAudioMixerGroup;
                player.rolloffMode = source.rolloffMode;
                player.minDistance = source.minDistance;
                player.maxDistance = source.maxDistance;
                player.spread = source.spread;
                player.dopplerLevel = source.dopplerLevel;
                player.bypassReverbZones = source.bypassReverbZones;
            }
            else
            {
                player.rolloffMode = AudioRolloffMode.Linear;
                player.minDistance = FallbackMinDistance;
                player.maxDistance = FallbackMaxDistance;
            }

            // A mixer group is governed by the player's SFX slider itself;
            // without one the SFX volume is applied here.
            if (player.outputAudioMixerGroup == null)
            {
                player.volume *= SfxVolume();
            }

            player.Play();

            // The holder outlives the clip by half a second; e.g. a 3 s clip at pitch 0.5 lasts 3
            // / 0.5 + 0.5 = 6.5 s, and a 20 s clip at pitch 1 is cut to 15 s. The 0.1 floor keeps
            // the division finite.
            var lifetime = Mathf.Min(MaxLifetimeSeconds, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            Object.Destroy(holder, lifetime);

            Say(report, "    played " + clip.name + " (" + clip.length.ToString("0.0") + "s, vol "
                + player.volume.ToString("0.00") + ")");
            return true;
        }

        /// <summary>
        /// A random clip of the ZSFX, or the AudioSource's own clip when the
        /// ZSFX has none.
        /// </summary>
        private static AudioClip PickClip(ZSFX sfx, AudioSource template)
        {
            if (sfx != null && sfx.m_audioClips != null && sfx.m_audioClips.Length > 0)
            {
                // A null entry in the clip list falls back on the AudioSource's clip.
                var random = sfx.m_audioClips[Random.Range(0, sfx.m_audioClips.Length)];
                if (random != null)
                {
                    return random;
                }
            }

            return template != null ? template.clip : null;
        }

        private static float GapSeconds()
        {
            var entry = ModConfig.SoundMinGapSeconds;
            return entry == null ? DefaultGapSeconds : Mathf.Max(0f, entry.Value);
        }

        private static float SfxVolume()
        {
            try
            {
                // Clamped to 0..1; if the game's audio manager cannot be asked, full volume is
                // used.
                return Mathf.Clamp01(AudioMan.GetSFXVolume());
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// A report routine takes precedence over the log; without one and with debug logging off,
        /// nothing is said.
        /// </summary>
        private static void Say(System.Action<string> report, string line)
        {
            if (report != null)
            {
                report(line);
                return;
            }

            if (ModConfig.DebugLogging)
            {
                AllfathersEyePlugin.Log.LogInfo("sound: " + line);
            }
        }

        /// <summary>
        /// Only the shared gap is reset; a logged failure stays logged.
        /// </summary>
        public static void Reset()
        {
            _nextAllowedAt = 0f;
        }
    }
}
