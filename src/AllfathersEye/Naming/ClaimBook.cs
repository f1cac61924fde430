using System;
using System.Collections.Generic;

namespace AllfathersEye.Naming
{
    /// <summary>
    /// Whether a viewer may be put on a mob, or is held by another channel.
    /// </summary>
    public enum ClaimVerdict
    {
        /// <summary>The asker may name this mob.</summary>
        Granted,

        /// <summary>The viewer is bound to a live mob on another channel.</summary>
        HeldByOtherChannel
    }

    /// <summary>
    /// Which viewer is bound on which channel and identity, plus when each channel was last seen.
    /// Viewers and channels compare case-insensitively. A claim outlives its channel's liveness;
    /// only IsLive decides whether another channel may take it.
    /// </summary>
    public sealed class ClaimBook
    {
        /// <summary>
        /// How long a channel keeps counting as live after it was last seen.
        /// </summary>
        public const float ChannelLifetimeSeconds = 15f;

        private readonly Dictionary<string, Claim> _claims =
            new Dictionary<string, Claim>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> _alive =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return _claims.Count; }
        }

        public void NoteChannelAlive(string channel, float now)
        {
            if (string.IsNullOrEmpty(channel))
            {
                return;
            }

            _alive[channel] = now;
        }

        /// <summary>
        /// Grants and records with one verdict. A claim held by another live
        /// channel is refused; otherwise the claim is taken over, and a
        /// different previous identity is handed back.
        /// </summary>
        public ClaimVerdict Judge(
            string viewer, string channel, string identity, long bound, float now,
            out string previous)
        {
            previous = "";
            // Without a viewer or channel nothing is recorded, but the asker is never refused.
            if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(channel))
            {
                return ClaimVerdict.Granted;
            }

            // Noting the asker alive first keeps its own claims live for as long as it keeps
            // asking.
            NoteChannelAlive(channel, now);

            Claim claim;
            bool existing = _claims.TryGetValue(viewer, out claim);
            if (!existing)
            {
                Record(viewer, channel, identity, bound);
                return ClaimVerdict.Granted;
            }

            bool sameChannel = string.Equals(claim.Channel, channel, StringComparison.OrdinalIgnoreCase);
            // A claim whose channel has been quiet for more than 15 seconds, or was never noted,
            // may be taken by any channel.
            if (!sameChannel && IsLive(claim.Channel, now))
            {
                return ClaimVerdict.HeldByOtherChannel;
            }

            // Identities compare case-sensitively, unlike viewers and channels. previous stays
            // empty when the identity is unchanged.
            if (!string.Equals(claim.Identity, identity, StringComparison.Ordinal))
            {
                previous = claim.Identity;
            }

            Record(viewer, channel, identity, bound);
            return ClaimVerdict.Granted;
        }

        /// <summary>
        /// Frees a viewer's claim, but only for the channel that holds it.
        /// </summary>
        public bool Release(string viewer, string channel)
        {
            if (string.IsNullOrEmpty(viewer))
            {
                return false;
            }

            Claim claim;
            if (!_claims.TryGetValue(viewer, out claim))
            {
                return false;
            }

            // A release from another channel is not permission to free this
            // channel's mob.
            if (!string.Equals(claim.Channel, channel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _claims.Remove(viewer);
            return true;
        }

        /// <summary>
        /// Restores a stored claim; an existing claim with a newer or equal
        /// bind is kept.
        /// </summary>
        public void Restore(string viewer, string channel, string identity, long bound)
        {
            if (string.IsNullOrEmpty(viewer) || string.IsNullOrEmpty(channel))
            {
                return;
            }

            Claim claim;
            // An equal bind keeps the present claim, so restoring the same store twice changes
            // nothing. Liveness is not consulted here.
            if (_claims.TryGetValue(viewer, out claim) && claim.Bound >= bound)
            {
                return;
            }

            Record(viewer, channel, identity, bound);
        }

        public void Clear()
        {
            _claims.Clear();
            // Liveness is cleared too, so restored claims count as dead until their channel is
            // noted again.
            _alive.Clear();
        }

        public void CopyTo(List<Entry> into, float now)
        {
            into.Clear();
            foreach (KeyValuePair<string, Claim> pair in _claims)
            {
                into.Add(new Entry
                {
                    Viewer = pair.Key,
                    Channel = pair.Value.Channel,
                    Identity = pair.Value.Identity,
                    Bound = pair.Value.Bound,
                    ChannelLive = IsLive(pair.Value.Channel, now)
                });
            }
        }

        /// <summary>
        /// Overwrites any claim for the viewer; a null identity is stored as empty.
        /// </summary>
        private void Record(string viewer, string channel, string identity, long bound)
        {
            _claims[viewer] = new Claim
            {
                Channel = channel,
                Identity = identity ?? "",
                Bound = bound
            };
        }

        private bool IsLive(string channel, float now)
        {
            float last;
            // Last seen at 100 means live through 115 inclusive.
            return _alive.TryGetValue(channel, out last) && now - last <= ChannelLifetimeSeconds;
        }

        private struct Claim
        {
            public string Channel;
            public string Identity;
            public long Bound;
        }

        public struct Entry
        {
            /// <summary>Login.</summary>
            public string Viewer;

            public string Channel;
            public string Identity;
            public long Bound;

            /// <summary>
            /// Whether the claim's channel was seen within its lifetime when
            /// the entry was copied.
            /// </summary>
            public bool ChannelLive;
        }
    }
}
