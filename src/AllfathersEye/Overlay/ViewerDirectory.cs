using System;
using System.Collections.Generic;

namespace AllfathersEye.Overlay
{
    /// <summary>
    /// Who has been seen talking in Twitch chat, by id to login. IRC names
    /// its users by login, but the helix actions address them by id - and
    /// the second is what the overlay and the backend already knew, so the
    /// directory is the join between the two.
    /// </summary>
    public sealed class ViewerDirectory
    {
        /// <summary>
        /// Cap on tracked ids, evicted oldest first. A renamed id keeps its original place in the
        /// queue.
        /// </summary>
        public const int MaxTracked = 5000;

        private readonly Dictionary<string, string> _loginById =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _idByLogin =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<string> _seen = new Queue<string>();

        public int Count
        {
            get { return _loginById.Count; }
        }

        public void Note(string userId, string login)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(login))
            {
                return;
            }

            string known;
            // An id seen again with the same login, in any case, changes nothing; the first-seen
            // casing stays.
            bool fresh = !_loginById.TryGetValue(userId, out known);
            if (!fresh && string.Equals(known, login, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string owner;
            if (!fresh && _idByLogin.TryGetValue(known, out owner) && owner == userId)
            {
                // They renamed: the old login may now belong to a stranger.
                _idByLogin.Remove(known);
            }

            _loginById[userId] = login;
            // This id takes over a login another id held. That other id keeps its own id-to-login
            // entry.
            _idByLogin[login] = userId;
            if (fresh)
            {
                _seen.Enqueue(userId);
            }

            // Only new ids are queued, so the queue and _loginById grow together. At 5001 ids the
            // oldest goes.
            while (_seen.Count > MaxTracked)
            {
                string oldest = _seen.Dequeue();
                string oldLogin;
                if (_loginById.TryGetValue(oldest, out oldLogin))
                {
                    _loginById.Remove(oldest);
                    // Its login is dropped only while it still points at this id, not after a
                    // later chatter took it over.
                    if (_idByLogin.TryGetValue(oldLogin, out owner) && owner == oldest)
                    {
                        _idByLogin.Remove(oldLogin);
                    }
                }
            }
        }

        /// <summary>The login a chatter id wears, or empty.</summary>
        public string LoginFor(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return "";
            }

            string login;
            return _loginById.TryGetValue(userId, out login) ? login : "";
        }

        /// <summary>The chatter id a login wears, or empty.</summary>
        public string IdFor(string login)
        {
            if (string.IsNullOrEmpty(login))
            {
                return "";
            }

            string id;
            return _idByLogin.TryGetValue(login, out id) ? id : "";
        }

        public void Clear()
        {
            _loginById.Clear();
            _idByLogin.Clear();
            _seen.Clear();
        }
    }
}
