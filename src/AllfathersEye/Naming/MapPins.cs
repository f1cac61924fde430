/*
 * Keeps one map pin for each named creature that is loaded, on a throttled timer. Tick is called
 * repeatedly, and at most every half second it has Refresh collect the named creatures. Refresh
 * moves existing pins to their creatures, adds new pins up to the configured limit, and removes
 * pins whose creature was not collected or has been destroyed. The pin table and the scratch
 * collections are static state shared by Tick, Refresh and Clear. An exception in Refresh switches
 * the setting off, and later ticks then clear the pins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// The named creatures that are loaded nearby, as pins on the map. A
    /// creature too far away to be loaded has no pin.
    /// </summary>
    internal static class MapPins
    {
        private const float IntervalSeconds = 0.5f;

        /// <summary>
        /// Keyed by the creature object, so a creature has at most one pin; a destroyed creature's
        /// key reads as null and is removed on the next refresh.
        /// </summary>
        private static readonly Dictionary<Character, Minimap.PinData> Pins
            = new Dictionary<Character, Minimap.PinData>();

        // Reused on every refresh rather than allocated anew.
        private static readonly List<Character> Named = new List<Character>(64);
        private static readonly HashSet<Character> Seen = new HashSet<Character>();
        private static readonly List<Character> Gone = new List<Character>();

        private static float _nextAt;
        private static bool _loggedFailure;

        public static void Tick()
        {
            // When the setting is off, leftover pins are removed once; later ticks find the table
            // empty and return at once.
            if (!ModConfig.MapPins.Value)
            {
                if (Pins.Count > 0)
                {
                    Clear();
                }
                return;
            }

            var now = Time.unscaledTime;
            if (now < _nextAt)
            {
                return;
            }
            // Example: a refresh at 10.2 s sets the next one for 10.7 s, and ticks in between do
            // nothing.
            _nextAt = now + IntervalSeconds;

            var map = Minimap.instance;
            if (map == null)
            {
                return;
            }

            try
            {
                Refresh(map);
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    AllfathersEyePlugin.Log.LogWarning(
                        "Could not keep the map pins up to date, leaving the map alone from now on: " + ex.Message);
                }

                // With the setting off, the next Tick goes through Clear and removes the pins
                // already placed.
                ModConfig.MapPins.Value = false;
            }
        }

        private static void Refresh(Minimap map)
        {
            ViewerCreatures.Collect(Named);
            var limit = ModConfig.MapPinLimit.Value;

            Seen.Clear();
            for (var i = 0; i < Named.Count; i++)
            {
                var character = Named[i];
                Seen.Add(character);

                Minimap.PinData pin;
                if (Pins.TryGetValue(character, out pin))
                {
                    // The same pin is moved along with the creature rather
                    // than removed and added again.
                    pin.m_pos = character.transform.position;
                    continue;
                }

                // At the limit, new creatures are skipped but pinned ones keep moving; a freed
                // slot is filled on a later refresh. Example: a limit of 10 with 12 named
                // creatures gives 10 pins.
                if (Pins.Count >= limit)
                {
                    continue;
                }

                var viewer = NameStore.GetViewer(character);
                // The viewer name is the pin's label, so a creature without one gets no pin.
                if (viewer.Length == 0)
                {
                    continue;
                }

                pin = map.AddPin(character.transform.position, Minimap.PinType.Icon3, viewer, false, false, 0L, new Splatform.PlatformUserID());
                if (pin != null)
                {
                    Pins.Add(character, pin);
                }
            }

            Gone.Clear();
            // Removals are gathered first because the dictionary cannot change while it is
            // enumerated.
            foreach (var entry in Pins)
            {
                if (entry.Key == null || !Seen.Contains(entry.Key))
                {
                    Gone.Add(entry.Key);
                }
            }

            for (var i = 0; i < Gone.Count; i++)
            {
                var pin = Pins[Gone[i]];
                Pins.Remove(Gone[i]);
                if (pin != null)
                {
                    map.RemovePin(pin);
                }
            }

            // Emptied so no creature references are held between refreshes.
            Gone.Clear();
            Named.Clear();
        }

        public static void Clear()
        {
            var map = Minimap.instance;
            if (map != null)
            {
                foreach (var pin in Pins.Values)
                {
                    if (pin != null)
                    {
                        map.RemovePin(pin);
                    }
                }
            }

            Pins.Clear();
            Named.Clear();
            Seen.Clear();
            Gone.Clear();
            // Zero lets the next Tick refresh straight away.
            _nextAt = 0f;
        }
    }
}
