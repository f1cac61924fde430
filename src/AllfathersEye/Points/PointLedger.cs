using System;
using System.Collections.Generic;

namespace AllfathersEye.Points
{
    /// <summary>
    /// Every viewer's wallet, and the one place allowed to change a balance.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class has no dependency on Unity, on Valheim, on the clock, or on files.
    /// Time is passed in.
    /// </para>
    /// <para>
    /// Every path that can lose points on a failure has a matching refund.
    /// </para>
    /// <para>
    /// This is the MODEL. <see cref="Points.PointFile"/> owns disk and
    /// <see cref="Points.EventPoints"/> owns what an event is worth.
    /// </para>
    /// </remarks>
    public sealed class PointLedger
    {
        /// <summary>A cap, so a typo in a config file cannot carry one hundred billion around.</summary>
        public const int MaxPoints = 1000000;

        /// <summary>
        /// Keys are stored already normalized. Ignoring case here is a second guard.
        /// </summary>
        private readonly Dictionary<string, ViewerAccount> _accounts =
            new Dictionary<string, ViewerAccount>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many wallets exist.</summary>
        public int Count { get { return _accounts.Count; } }

        /// <summary>True when a balance has changed since it was last saved.</summary>
        public bool IsDirty { get; private set; }

        /// <summary>Called after the values have been written somewhere safe.</summary>
        public void MarkClean()
        {
            IsDirty = false;
        }

        // ----------------------------------------------------------- balance --------

        /// <summary>0 for somebody who has no wallet.</summary>
        public int Balance(string login)
        {
            ViewerAccount account = Find(login);
            return account != null ? account.Points : 0;
        }

        /// <summary>Whether a wallet exists. Distinguishable from a 0 balance only through here.</summary>
        public bool Knows(string login)
        {
            return Find(login) != null;
        }

        /// <summary>
        /// Opens a wallet, and returns null only when there is no login at all.
        /// </summary>
        private ViewerAccount Open(string login, DateTime nowUtc)
        {
            string key = Normalize(login);
            if (key.Length == 0) return null;

            ViewerAccount account;
            if (!_accounts.TryGetValue(key, out account))
            {
                // A new wallet counts as seen now, so Prune keeps it until its cutoff passes.
                account = new ViewerAccount { Login = key, LastSeenUtc = nowUtc };
                _accounts[key] = account;
                IsDirty = true;
            }
            return account;
        }

        /// <summary>
        /// Marks a viewer's one-time follow bonus as paid, or does nothing and
        /// returns false if that login has already been paid.
        /// </summary>
        public bool TryClaimFollow(string login, DateTime nowUtc)
        {
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return false;
            // Any stamp counts as paid, so the bonus is paid once per login until ForgetFollow
            // clears it.
            if (account.FollowPaidUtc > DateTime.MinValue) return false;
            account.FollowPaidUtc = nowUtc;
            account.LastSeenUtc = nowUtc;
            IsDirty = true;
            return true;
        }

        /// <summary>
        /// Clears a one-time follow payment so it can be paid again.
        /// Returns false when there was nothing to clear.
        /// </summary>
        public bool ForgetFollow(string login)
        {
            ViewerAccount account = Find(login);
            if (account == null) return false;
            if (account.FollowPaidUtc == DateTime.MinValue) return false;
            account.FollowPaidUtc = DateTime.MinValue;
            IsDirty = true;
            return true;
        }

        public ViewerAccount Find(string login)
        {
            string key = Normalize(login);
            if (key.Length == 0) return null;
            ViewerAccount account;
            return _accounts.TryGetValue(key, out account) ? account : null;
        }

        // -------------------------------------------------------- activity ----------

        /// <summary>Called for every chat line, whether or not it is credited or a command.</summary>
        public void NoteMessage(string login, string displayName, DateTime nowUtc)
        {
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return;
            account.LastMessageUtc = nowUtc;
            account.LastSeenUtc = nowUtc;
            if (!string.IsNullOrEmpty(displayName)) account.DisplayName = displayName;
            IsDirty = true;
        }

        /// <summary>Called by presence, so a chatless viewer still counts as seen.</summary>
        public void NoteSeen(string login, DateTime nowUtc)
        {
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return;
            account.LastSeenUtc = nowUtc;
            IsDirty = true;
        }

        // ---------------------------------------------------------- earning --------

        /// <summary>
        /// Pays <paramref name="amount"/> for that viewer speaking, at most once per
        /// <paramref name="minimumGap"/>, so a copypasta spammer cannot write money.
        /// </summary>
        public bool TryPayChatBonus(string login, int amount, DateTime nowUtc, TimeSpan minimumGap)
        {
            if (amount <= 0) return false;
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return false;

            // The first bonus is always paid. A clock earlier than the stored stamp gives a
            // negative gap, which is refused.
            if (account.LastChatBonusUtc != DateTime.MinValue && nowUtc - account.LastChatBonusUtc < minimumGap)
            {
                return false;
            }
            account.LastChatBonusUtc = nowUtc;
            Credit(account, amount);
            return true;
        }

        /// <summary>
        /// Pays for being in the channel while live. The first payment is at the END of an
        /// interval, not the moment the viewer is first seen.
        /// </summary>
        public bool TryPayPresence(string login, int amount, DateTime nowUtc, TimeSpan interval)
        {
            if (amount <= 0) return false;
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return false;
            account.LastSeenUtc = nowUtc;

            // The first sighting only starts the clock. With a 10-minute interval, a viewer first
            // seen at 12:00 is first paid at 12:10.
            if (account.LastPresencePayUtc == DateTime.MinValue)
            {
                account.LastPresencePayUtc = nowUtc;
                IsDirty = true;
                return false;
            }
            // Each payment restarts the interval from the moment it was paid, not on a fixed grid.
            if (nowUtc - account.LastPresencePayUtc < interval) return false;

            account.LastPresencePayUtc = nowUtc;
            Credit(account, amount);
            return true;
        }

        /// <summary>
        /// True when this viewer wrote in the channel within <paramref name="window"/>.
        /// </summary>
        public bool WroteWithin(string login, DateTime nowUtc, TimeSpan window)
        {
            ViewerAccount account = Find(login);
            if (account == null || account.LastMessageUtc == DateTime.MinValue) return false;
            // The window is inclusive: a message exactly window ago still counts.
            return nowUtc - account.LastMessageUtc <= window;
        }

        /// <summary>
        /// Adds points directly, and returns the new balance.
        /// </summary>
        public int Grant(string login, int amount, DateTime nowUtc)
        {
            // A zero grant does not open a wallet. A negative amount lowers the balance, never
            // below 0.
            if (amount == 0) return Balance(login);
            ViewerAccount account = Open(login, nowUtc);
            if (account == null) return 0;
            Credit(account, amount);
            return account.Points;
        }

        /// <summary>
        /// Takes points back.
        /// </summary>
        /// <remarks>
        /// Never goes below 0: points already spent are gone.
        /// </remarks>
        public int Revoke(string login, int amount, out int remaining)
        {
            remaining = 0;
            if (amount <= 0) return 0;
            ViewerAccount account = Find(login);
            if (account == null) return 0;

            // For example, a balance of 30 and a revoke of 50 takes 30 and leaves 0.
            int taken = Math.Min(amount, account.Points);
            account.Points -= taken;
            remaining = account.Points;
            if (taken > 0) IsDirty = true;
            return taken;
        }

        // ----------------------------------------------------------- spending --------

        /// <summary>
        /// Takes the money if there is enough, else returns false.
        /// </summary>
        /// <param name="remaining">What is left in the wallet after, so the chat reply can say so.</param>
        public bool TrySpend(string login, int amount, out int remaining)
        {
            ViewerAccount account = Find(login);
            // Even when the spend is refused, remaining reports the current balance, for the chat
            // reply.
            remaining = account != null ? account.Points : 0;
            if (amount <= 0) return false;
            // No overdraft: the balance must cover the whole amount.
            if (account == null || account.Points < amount) return false;

            account.Points -= amount;
            remaining = account.Points;
            IsDirty = true;
            return true;
        }

        /// <summary>
        /// Puts points back after a failed spend.
        /// </summary>
        public void Refund(string login, int amount, DateTime nowUtc)
        {
            if (amount <= 0) return;
            // The refund goes through Grant, so it is capped at MaxPoints and reopens a wallet
            // that was pruned in the meantime.
            Grant(login, amount, nowUtc);
        }

        // --------------------------------------------------------- bookkeeping -------

        /// <summary>
        /// Removes wallets that are empty and have not been seen since the cutoff,
        /// so the file does not only ever grow.
        /// </summary>
        public int Prune(DateTime cutoffUtc)
        {
            List<string> stale = null;
            foreach (KeyValuePair<string, ViewerAccount> pair in _accounts)
            {
                ViewerAccount account = pair.Value;
                if (account.Points > 0) continue;
                // Wallets last seen on or before the cutoff are removed.
                if (account.LastSeenUtc > cutoffUtc) continue;
                // The one-time follow payment is remembered, or it could be claimed again.
                if (account.FollowPaidUtc > DateTime.MinValue) continue;
                if (stale == null) stale = new List<string>();
                stale.Add(pair.Key);
            }
            if (stale == null) return 0;

            // Removal happens after the loop, because changing a Dictionary while enumerating it
            // throws.
            for (int i = 0; i < stale.Count; i++) _accounts.Remove(stale[i]);
            IsDirty = true;
            return stale.Count;
        }

        /// <summary>Every wallet, in no particular order.</summary>
        public IEnumerable<ViewerAccount> Accounts { get { return _accounts.Values; } }

        /// <summary>Adds or replaces a wallet exactly as given. For loading a file.</summary>
        public void Put(ViewerAccount account)
        {
            if (account == null) return;
            string key = Normalize(account.Login);
            if (key.Length == 0) return;
            // The stored login is the normalized key, so Find("@Bob") matches it.
            account.Login = key;
            // Put does not set IsDirty. Loading calls MarkClean afterwards anyway.
            account.Points = Clamp(account.Points);
            _accounts[key] = account;
        }

        /// <summary>Empties the ledger, for loading a different channel.</summary>
        public void Clear()
        {
            if (_accounts.Count == 0) return;
            _accounts.Clear();
            IsDirty = true;
        }

        // --------------------------------------------------------------- guts --------

        private void Credit(ViewerAccount account, int amount)
        {
            // The sum is taken as long so it cannot wrap. For example, 999990 + 50 gives 1000000.
            account.Points = Clamp((long)account.Points + amount);
            IsDirty = true;
        }

        private static int Clamp(long value)
        {
            if (value < 0) return 0;
            return value > MaxPoints ? MaxPoints : (int)value;
        }

        /// <summary>
        /// Logins are matched without regard to case and without a leading <c>@</c>,
        /// because IRC is case-blind and a login may arrive written as a mention.
        /// </summary>
        public static string Normalize(string login)
        {
            if (string.IsNullOrEmpty(login)) return "";
            string value = login.Trim();
            // Only one leading @ is removed, so "@@bob" becomes "@bob".
            if (value.Length > 0 && value[0] == '@') value = value.Substring(1);
            return value.ToLowerInvariant();
        }
    }
}
