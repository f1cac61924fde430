/*
 * Tracks when each viewer login, action id and category last made a purchase, and reports how long
 * each must still wait under a cooldown the caller passes in. Note records a purchase on all three
 * ledgers at once, while the three Wait methods only read them. The caller supplies every time.
 * String keys are trimmed and lower-cased, so differences in spacing or case never split one
 * viewer or action into two entries.
 */
using System;
using System.Collections.Generic;

namespace AllfathersEye.Shop
{
    /// <summary>
    /// Cooldown ledger for viewers, actions and categories.
    /// Plain data in and out so tests drive every refusal path.
    /// </summary>
    public sealed class ShopCooldowns
    {
        /// <summary>
        /// When Note finds this many viewers, it drops every viewer entry, so all viewer cooldowns
        /// start over from none.
        /// </summary>
        const int MaxTrackedViewers = 500;

        readonly Dictionary<string, DateTime> _viewers =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        readonly Dictionary<string, DateTime> _actions =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        readonly Dictionary<ShopCategory, DateTime> _categories =
            new Dictionary<ShopCategory, DateTime>();

        public TimeSpan ViewerWait(string login, DateTime nowUtc,
            TimeSpan cooldown) =>
            Remaining(_viewers, Key(login), nowUtc, cooldown);

        public TimeSpan ActionWait(string actionId, DateTime nowUtc,
            TimeSpan cooldown) =>
            Remaining(_actions, Key(actionId), nowUtc, cooldown);

        public TimeSpan CategoryWait(ShopCategory category, DateTime nowUtc,
            TimeSpan cooldown)
        {
            if (cooldown <= TimeSpan.Zero) return TimeSpan.Zero;
            if (!_categories.TryGetValue(category, out var last))
                return TimeSpan.Zero;
            return RemainingFrom(last, nowUtc, cooldown);
        }

        /// <summary>Record a purchase on all three ledgers.</summary>
        public void Note(string login, string actionId,
            ShopCategory category, DateTime nowUtc)
        {
            // A long stream should not accumulate one entry per distinct
            // chatter forever, so the viewer ledger is cleared once full.
            if (_viewers.Count >= MaxTrackedViewers) _viewers.Clear();

            string who = Key(login);
            // A null or empty login is never recorded, so it never earns a viewer wait, but the
            // purchase still counts for its category.
            if (who.Length > 0) _viewers[who] = nowUtc;

            string what = Key(actionId);
            if (what.Length > 0) _actions[what] = nowUtc;

            _categories[category] = nowUtc;
        }

        public void Clear()
        {
            _viewers.Clear();
            _actions.Clear();
            _categories.Clear();
        }

        static TimeSpan Remaining(Dictionary<string, DateTime> table,
            string key, DateTime nowUtc, TimeSpan cooldown)
        {
            // A zero or negative cooldown, or an empty key, always means no wait.
            if (cooldown <= TimeSpan.Zero || key.Length == 0) return TimeSpan.Zero;
            if (!table.TryGetValue(key, out var last)) return TimeSpan.Zero;
            return RemainingFrom(last, nowUtc, cooldown);
        }

        static TimeSpan RemainingFrom(DateTime last, DateTime nowUtc,
            TimeSpan cooldown)
        {
            // If now is earlier than the last purchase, the result is no wait rather than a wait
            // longer than the cooldown.
            if (nowUtc < last) return TimeSpan.Zero;   // clock stepped back
            var elapsed = nowUtc - last;
            // For example, with a 60 s cooldown and a purchase 45 s ago, 15 s remain; once 60 s or
            // more have passed, the wait is zero.
            return elapsed >= cooldown ? TimeSpan.Zero : cooldown - elapsed;
        }

        static string Key(string value) =>
            string.IsNullOrEmpty(value) ? "" : value.Trim().ToLowerInvariant();
    }
}
