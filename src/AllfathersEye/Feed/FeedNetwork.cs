using System;
using AllfathersEye.Naming;
using BepInEx.Logging;
using UnityEngine;

namespace AllfathersEye.Feed
{
    /// <summary>
    /// Carries what happened to a viewer's creature to every player in the world,
    /// so each one sees the same line, keeps the same records and hears the same
    /// creature. Without a routed RPC the events stay on this machine.
    /// </summary>
    public sealed class FeedNetwork
    {
        private const string EventRpc = "AllfathersEye_Feed1";
        private const string AliveRpc = "AllfathersEye_ChannelAlive1";

        /// <summary>
        /// Well inside ClaimBook's window, so one report lost on the way does not
        /// let a channel that is still playing lapse on the host.
        /// </summary>
        private const float ReportSeconds = 5f;

        private readonly EventFeed _feed;
        private readonly ManualLogSource _log;

        private ZRoutedRpc _registeredWith;
        private float _nextReportAt;
        private bool _loggedFailure;

        /// <summary>Hears the own channel, on the host only, every few seconds.</summary>
        public Action<string> ChannelReported;

        /// <summary>Hears every event this machine receives: kind, viewer, channel, creature.</summary>
        public Action<FeedEventKind, string, string, string> Recorded;

        public FeedNetwork(EventFeed feed, ManualLogSource log)
        {
            _feed = feed;
            _log = log;
        }

        public bool IsRegistered
        {
            get { return _registeredWith != null && _registeredWith == ZRoutedRpc.instance; }
        }

        /// <summary>Called every frame in a world; registers once per RPC instance.</summary>
        public void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                _registeredWith = null;
                return;
            }
            if (_registeredWith == rpc)
            {
                return;
            }

            try
            {
                rpc.Register<int, string, string, string, string, string>(EventRpc, OnEvent);
                rpc.Register<string>(AliveRpc, OnAlive);
                _registeredWith = rpc;
            }
            catch (Exception ex)
            {
                // Marked anyway: trying again every frame would only repeat the error.
                _registeredWith = rpc;
                _log.LogError("Could not register the feed RPC: " + ex.Message);
            }
        }

        /// <summary>On leaving a world.</summary>
        public void Reset()
        {
            _registeredWith = null;
            _nextReportAt = 0f;
        }

        /// <summary>
        /// Tells every player, this one included and only once, what happened.
        /// Called from Harmony patches, so it never throws.
        /// </summary>
        public void Broadcast(FeedEventKind kind, string viewer, string channel, string creatureToken,
            ZDOID id, string other = "")
        {
            try
            {
                if (IsRegistered)
                {
                    // Everybody includes the sender, which is how this machine hears it too.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, EventRpc, (int)kind,
                        viewer ?? "", channel ?? "", creatureToken ?? "", ZdoIdentity.ToStableString(id), other ?? "");
                    return;
                }
                Receive(kind, viewer ?? "", channel ?? "", creatureToken ?? "", id, other ?? "");
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log.LogError("A feed event could not be sent: " + ex);
                }
            }
        }

        /// <summary>
        /// Called every frame with the own channel's souls. The counts go to the
        /// feed's status line; the channel goes to the host now and then, so its
        /// claims keep counting as live.
        /// </summary>
        public void TickCounts(string channel, int named, int wandering, int queued)
        {
            _feed.SetCounts(named, wandering, queued);

            float now = Time.unscaledTime;
            if (now < _nextReportAt)
            {
                return;
            }
            _nextReportAt = now + ReportSeconds;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (ChannelReported != null)
                {
                    ChannelReported(channel);
                }
                return;
            }
            if (IsRegistered)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(AliveRpc, channel);
            }
        }

        private void OnEvent(long sender, int kind, string viewer, string channel, string creature,
            string identity, string other)
        {
            try
            {
                if (!Enum.IsDefined(typeof(FeedEventKind), kind))
                {
                    return;
                }
                ZDOID id;
                ZdoIdentity.TryParse(identity, out id);
                Receive((FeedEventKind)kind, viewer ?? "", channel ?? "", creature ?? "", id, other ?? "");
            }
            catch (Exception ex)
            {
                _log.LogError("Dropped a feed event from peer " + sender + ": " + ex.Message);
            }
        }

        private void OnAlive(long sender, string channel)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (ChannelReported != null)
            {
                ChannelReported(channel);
            }
        }

        /// <summary>What every machine does with an event, the sender's included.</summary>
        private void Receive(FeedEventKind kind, string viewer, string channel, string creature, ZDOID id,
            string other)
        {
            _feed.Add(kind, viewer, channel, creature, other);

            if (Recorded != null)
            {
                Recorded(kind, viewer, channel, creature);
            }

            // Whoever has the creature loaded hears it move in; the sound is gated on its own setting.
            if (FeedEventKinds.IsAssignment(kind) || kind == FeedEventKind.SoulMoved)
            {
                CreatureSound.PlayAlerted(id);
            }

            if (FeedEventKinds.FreesTheName(kind))
            {
                AnnounceDeath(kind, viewer, channel, creature, other);
            }
        }

        /// <summary>
        /// Tells the viewer in chat that their creature died. Only the streamer
        /// whose channel it is says so, and only with an account that may write.
        /// </summary>
        private static void AnnounceDeath(FeedEventKind kind, string viewer, string channel, string creature,
            string killer)
        {
            if (!ModConfig.AnnounceDeaths.Value)
            {
                return;
            }
            string own = ModConfig.NormalizedChannel;
            if (own.Length == 0 || !string.Equals(own, channel, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AllfathersEyePlugin plugin = AllfathersEyePlugin.Instance;
            Twitch.TwitchChatClient client = plugin != null ? plugin.Client : null;
            if (client == null || !client.IsAuthenticated)
            {
                return;
            }

            string key = kind == FeedEventKind.DiedToPlayer ? "feed.chat.died_to_player" : "feed.chat.died";
            client.TrySend(Texts.Get(key, "viewer", viewer, "creature", EventFeed.CreatureName(creature),
                "player", killer));
        }
    }
}
