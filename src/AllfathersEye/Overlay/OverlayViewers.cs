using AllfathersEye.Points;
using AllfathersEye.Twitch;

namespace AllfathersEye.Overlay
{
    /// <summary>
    /// The overlay's mouth on the chat pipe: every message names its sender,
    /// so the known-viewers snapshot fills itself as chat flows.
    /// </summary>
    internal sealed class OverlayViewers : IChatHandler
    {
        private readonly ViewerDirectory _directory;
        private readonly OverlaySync _sync;
        private readonly PointService _points;

        public OverlayViewers(ViewerDirectory directory, OverlaySync sync, PointService points)
        {
            _directory = directory;
            _sync = sync;
            _points = points;
        }

        public void HandleChatMessage(ChatMessage message)
        {
            // A message missing its id or its login is skipped whole.
            if (message == null || message.UserId.Length == 0 || message.Login.Length == 0)
            {
                return;
            }

            _directory.Note(message.UserId, message.Login);
            // The directory fills even when unwatched; balances are only queued for a watched
            // backend.
            if (!_sync.IsWatched)
            {
                return;
            }

            // A backend watching the stream gets balances as they grow.
            if (_points == null || _points.Ledger == null)
            {
                return;
            }

            // The ledger is read by login, while the sync keys balances by user id.
            _sync.NotePoints(message.UserId, message.Login, _points.Ledger.Balance(message.Login));
        }
    }
}
