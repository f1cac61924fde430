/*
 * Keeps one channel's Hall of Fame in memory, reloads it whenever the channel changes, and saves
 * it at most once per SaveSeconds of tick time. Tick spots a channel change and calls Switch,
 * which flushes the old channel before loading the new one. Note records births, streamer kills
 * and deaths only for the current channel. Flush closes every open entry and saves if anything
 * changed.
 */
using System;
using AllfathersEye.Feed;
using BepInEx.Logging;

namespace AllfathersEye.Records
{
    /// <summary>
    /// Keeps the Hall of Fame and saves it less often than it changes.
    /// </summary>
    public sealed class RecordService
    {
        /// <summary>So a session that churns through many names is not writing once per event.</summary>
        private const float SaveSeconds = 60f;

        private readonly ManualLogSource _log;

        private HallOfFame _hall = new HallOfFame();
        private string _channel = "";
        /// <summary>
        /// Tick time before which no save happens; with now 5, the next save check is at 65.
        /// </summary>
        private float _nextSaveAt;

        public RecordService(ManualLogSource log)
        {
            _log = log;
        }

        public HallOfFame Hall { get { return _hall; } }
        public string Channel { get { return _channel; } }

        /// <summary>Call from the state machine's tick.</summary>
        public void Tick(string channel, float now)
        {
            // A null channel counts as empty, and case is ignored, so "Foo" and "foo" never cause
            // a reload.
            if (!string.Equals(channel ?? "", _channel, StringComparison.OrdinalIgnoreCase))
            {
                Switch(channel ?? "");
            }
            if (_channel.Length == 0) return;
            if (now < _nextSaveAt) return;
            _nextSaveAt = now + SaveSeconds;
            if (_hall.IsDirty) RecordFile.Save(_channel, _hall, Warn);
        }

        /// <summary>Only what happened in this channel counts.</summary>
        public void Note(FeedEventKind kind, string viewer, string channel, string creature)
        {
            if (!ModConfig.RecordsEnabled.Value) return;
            if (_channel.Length == 0 || string.IsNullOrEmpty(viewer)) return;
            // Events reported for any other channel are dropped.
            if (!string.Equals(channel ?? "", _channel, StringComparison.OrdinalIgnoreCase)) return;

            DateTime now = DateTime.UtcNow;
            // Kinds matching none of these branches are ignored.
            if (FeedEventKinds.IsAssignment(kind))
            {
                _hall.NoteBorn(viewer, creature, now);
            }
            else if (kind == FeedEventKind.PlayerKilled)
            {
                _hall.NoteStreamerKill(viewer, now);
            }
            else if (FeedEventKinds.FreesTheName(kind))
            {
                // The final argument is true only for DiedToPlayer.
                _hall.NoteDied(viewer, now, kind == FeedEventKind.DiedToPlayer);
            }
        }

        /// <summary>Called when the world is going away.</summary>
        public void Flush()
        {
            if (_channel.Length == 0) return;
            _hall.CloseAll(DateTime.UtcNow);
            if (_hall.IsDirty) RecordFile.Save(_channel, _hall, Warn);
        }

        private void Switch(string channel)
        {
            // Flushing before _channel changes saves the old records under the old name; with no
            // channel yet, Flush does nothing.
            Flush();
            _channel = channel;
            _hall = _channel.Length > 0 ? RecordFile.Load(_channel, Warn) : new HallOfFame();
            // Zero lets the first tick after a switch save at once if the hall is dirty.
            _nextSaveAt = 0f;
            if (_channel.Length > 0)
            {
                _log.LogInfo("Records for " + _channel + ": " + _hall.Count + " viewer(s) loaded.");
            }
        }

        private void Warn(string message) { _log.LogWarning(message); }
    }
}
