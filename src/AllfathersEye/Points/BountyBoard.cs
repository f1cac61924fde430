using System;
using System.Collections.Generic;

namespace AllfathersEye.Points
{
    /// <summary>
    /// The rule that makes a point cost anything.
    /// </summary>
    /// <remarks>
    /// Without a cooldown per viewer, one subscription buys an unlimited number of
    /// sword hits. This class owns that rule on its own, so it can be tested on its own.
    /// </remarks>
    public sealed class BountyBoard
    {
        /// <summary>Most viewers remembered at once. Memory must not scale with a raid.</summary>
        public const int MaxTracked = 200;

        /// <summary>A day, so a fat-fingered config of 100000 is not a year.</summary>
        public const int MaxCooldownMinutes = 24 * 60;

        /// <summary>
        /// Keys compare without case, so "Bob" and "bob" share one cooldown.
        /// </summary>
        private readonly Dictionary<string, DateTime> _coolUntil =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _sweep = new List<string>();

        public int Tracked { get { return _coolUntil.Count; } }

        /// <summary>
        /// Attempts to put a viewer on cooldown.
        /// </summary>
        /// <returns>How many points to charge, or 0 when they were still cooling down.</returns>
        public int Claim(string login, int amount, int cooldownMinutes, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(login)) return 0;
            if (amount <= 0) return 0;

            TimeSpan left;
            // This check comes before the clamp, so a viewer already cooling is refused even if
            // the cooldown has since been set to 0. It also drops an entry whose wait has ended.
            if (IsCoolingDown(login, nowUtc, out left)) return 0;

            int minutes = Clamp(cooldownMinutes);
            // A cooldown of 0 or less records nothing: every claim pays and no viewer is tracked.
            if (minutes > 0)
            {
                // The login is absent here, because a cooling viewer returned above and an expired
                // one was removed. Pruning first leaves at most MaxTracked - 1 entries, so this
                // insert never passes MaxTracked.
                Prune(nowUtc);
                _coolUntil[login] = nowUtc.AddMinutes(minutes);
            }
            return amount;
        }

        /// <summary>For the chat reply, so "wait 4m 57s" can be said instead of "nope".</summary>
        public bool IsCoolingDown(string login, DateTime nowUtc, out TimeSpan left)
        {
            left = TimeSpan.Zero;
            if (string.IsNullOrEmpty(login)) return false;
            DateTime until;
            if (!_coolUntil.TryGetValue(login, out until)) return false;
            if (nowUtc >= until)
            {
                _coolUntil.Remove(login);
                return false;
            }
            left = until - nowUtc;
            return true;
        }

        /// <summary>For a refund that puts the point back.</summary>
        public void Forget(string login)
        {
            if (string.IsNullOrEmpty(login)) return;
            _coolUntil.Remove(login);
        }

        public void Clear()
        {
            _coolUntil.Clear();
        }

        private void Prune(DateTime nowUtc)
        {
            if (_coolUntil.Count < MaxTracked) return;
            _sweep.Clear();
            foreach (KeyValuePair<string, DateTime> pair in _coolUntil)
            {
                if (nowUtc >= pair.Value) _sweep.Add(pair.Key);
            }
            for (int i = 0; i < _sweep.Count; i++) _coolUntil.Remove(_sweep[i]);

            if (_coolUntil.Count < MaxTracked)
            {
                _sweep.Clear();
                return;
            }

            // Everyone is still cooling: drop the one whose wait ends soonest.
            _sweep.Clear();
            // The count never exceeds MaxTracked, so one removal normally brings it back under.
            while (_coolUntil.Count >= MaxTracked)
            {
                DateTime soonest = DateTime.MaxValue;
                string who = "";
                foreach (KeyValuePair<string, DateTime> pair in _coolUntil)
                {
                    if (pair.Value < soonest) { soonest = pair.Value; who = pair.Key; }
                }
                // Stops the loop if no entry was picked.
                if (who.Length == 0) break;
                _coolUntil.Remove(who);
            }
        }

        /// <summary>
        /// For example, -5 or 0 gives 0 (no cooldown), 30 stays 30, and 100000 becomes 1440.
        /// </summary>
        private static int Clamp(int minutes)
        {
            if (minutes <= 0) return 0;
            return minutes > MaxCooldownMinutes ? MaxCooldownMinutes : minutes;
        }
    }
}
