using System;
using System.Collections.Generic;

namespace AllfathersEye.Shop
{
    // One EYE poll: three actions, the people who have voted in it, and when it closes.
    //
    // Pure data on purpose. The clock is a parameter, because "vote until the timer runs out" is behaviour a test cannot
    // lean on the real clock for, and a plugin that cannot be tested without a running game is a plugin that is not
    // tested.
    public sealed class VoteRound
    {
        public const int OptionCount = 3;

        private readonly List<VoteOption> _options = new List<VoteOption>(OptionCount);

        // Case-insensitive, because "b" and "B" are the same vote and chat types both.
        private readonly Dictionary<string, string> _cast = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Options past the third are dropped. Null options give an empty round, and a null heading
        /// becomes empty.
        /// </summary>
        public VoteRound(IList<VoteOption> options, VoteMood mood, float endsAt, string heading = "")
        {
            if (options != null)
            {
                for (int i = 0; i < options.Count && i < OptionCount; i++) { _options.Add(options[i]); }
            }
            Mood = mood;
            EndsAt = endsAt;
            Heading = heading ?? "";
        }

        public VoteMood Mood { get; private set; }
        public string Heading { get; private set; }
        public float EndsAt { get; private set; }
        public IList<VoteOption> Options { get { return _options; } }

        public int Total { get { return _cast.Count; } }

        /// <summary>
        /// The round closes at EndsAt exactly, not after it.
        /// </summary>
        public bool IsOver(float now)
        {
            return now >= EndsAt;
        }

        public float Remaining(float now)
        {
            float left = EndsAt - now;
            // Never negative, so the countdown bottoms out at zero.
            return left > 0f ? left : 0f;
        }

        // Casting is a replacement, not an addition: voting twice with "!a" then "!c" counts the later one and the earlier
        // one is taken back. The alternative, counting both, lets one loud person outvote a room.
        public bool Cast(string login, string letter)
        {
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(letter)) { return false; }
            // A letter not on the ballot is refused and the voter's earlier vote stands.
            if (IndexOf(letter) < 0) { return false; }
            // Letters are stored upper-case, and the same login in a different case is one voter.
            _cast[login] = letter.ToUpperInvariant();
            return true;
        }

        public int CountFor(string letter)
        {
            if (string.IsNullOrEmpty(letter)) { return 0; }
            int count = 0;
            foreach (KeyValuePair<string, string> pair in _cast)
            {
                if (string.Equals(pair.Value, letter, StringComparison.OrdinalIgnoreCase)) { count++; }
            }
            return count;
        }

        // The letter that won, or the empty string when nobody voted. A tie between options goes to the drawn number rather
        // than to whichever was first in the list, because first-in-the-list is "also A", which would make ties a bug you
        // could stand in front of.
        public string Winner(Random luck)
        {
            if (_cast.Count == 0 || _options.Count == 0) { return ""; }

            int most = -1;
            for (int i = 0; i < _options.Count; i++)
            {
                int c = CountFor(_options[i].Letter);
                if (c > most) { most = c; }
            }
            // No option has a vote, so there is no winner.
            if (most <= 0) { return ""; }

            List<string> tied = new List<string>(_options.Count);
            for (int i = 0; i < _options.Count; i++)
            {
                if (CountFor(_options[i].Letter) == most) { tied.Add(_options[i].Letter); }
            }
            if (tied.Count == 1) { return tied[0]; }
            // With a null Random the first tied option in list order wins.
            int drawn = luck != null ? luck.Next(tied.Count) : 0;
            return tied[drawn];
        }

        public string ActionFor(string letter)
        {
            int i = IndexOf(letter);
            // An unknown letter gives the empty string.
            return i >= 0 ? _options[i].ActionId : "";
        }

        private int IndexOf(string letter)
        {
            for (int i = 0; i < _options.Count; i++)
            {
                if (string.Equals(_options[i].Letter, letter, StringComparison.OrdinalIgnoreCase)) { return i; }
            }
            return -1;
        }
    }
}
