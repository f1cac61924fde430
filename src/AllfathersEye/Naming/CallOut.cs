namespace AllfathersEye.Naming
{
    /// <summary>
    /// When a still-unnamed prefab's hover should go looking for a viewer.
    /// Arming waits out a full interval before the first look, and every
    /// further look waits another. Without candidates, or with no interval,
    /// the beat disarms.
    /// </summary>
    internal sealed class CallOut
    {
        private bool _armed;
        private float _nextAt;

        public bool Due(float now, float intervalSeconds, bool anyCandidates)
        {
            if (intervalSeconds <= 0f || !anyCandidates)
            {
                _armed = false;
                return false;
            }

            // A due time further off than one interval came from an earlier
            // clock: re-arm from now.
            if (_armed && _nextAt > now + intervalSeconds)
            {
                _armed = false;
            }

            // Arming never fires at once. With interval 5 and now 10, the first true comes at 15
            // or later.
            if (!_armed)
            {
                _armed = true;
                _nextAt = now + intervalSeconds;
                return false;
            }

            if (now < _nextAt)
            {
                return false;
            }

            // The next look counts from now, not from _nextAt, so a late frame does not bunch up
            // catch-up looks.
            _nextAt = now + intervalSeconds;
            return true;
        }

        public void Reset()
        {
            _armed = false;
            _nextAt = 0f;
        }
    }
}
