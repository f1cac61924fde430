/*
 * A BepInEx plugin for the game that builds the mod's services in Awake, drives them every frame
 * from Update and draws their windows from OnGUI. Awake creates the feed, network, auth, name
 * assigner, points, records, shop, vote and overlay, and links them through delegates so each
 * reads the current instance of another at call time. Update detects entering or leaving a world,
 * rebuilds the chat client when its settings are dirty, and pumps queued chat messages, channel
 * events and follows into the handlers. World-bound services tick only while a world exists.
 * OnDestroy unhooks events and stops the client, auth, overlay and Harmony patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AllfathersEye.Feed;
using AllfathersEye.Naming;
using AllfathersEye.Overlay;
using AllfathersEye.Patches;
using AllfathersEye.Points;
using AllfathersEye.Records;
using AllfathersEye.Shop;
using AllfathersEye.Twitch;
using static AllfathersEye.Twitch.Helix;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AllfathersEye
{
    // Wires the pieces together: Harmony patches, the chat connection, the
    // name assigner and its console commands.
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    public class AllfathersEyePlugin : BaseUnityPlugin
    {
        public const string ModGuid = "quabevan.AllfathersEye";
        public const string ModName = "Allfather's Eye";
        public const string ModVersion = "0.27.4";

        public const string TwitchClientId = "YOUR_TWITCH_CLIENT_ID";

        /// <summary>
        /// One validation mode shared by the auth, the point service and every chat client built in
        /// UpdateClientLifecycle.
        /// </summary>
        private const TlsValidationMode TlsPolicy = TlsValidationMode.PinnedRoots;

        /// <summary>
        /// Set in Awake and set back to null at the end of OnDestroy.
        /// </summary>
        public static AllfathersEyePlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public NameAssigner Assigner { get { return _assigner; } }
        /// <summary>
        /// Null whenever no connection is wanted; UpdateClientLifecycle creates and replaces it.
        /// </summary>
        public TwitchChatClient Client { get { return _client; } }
        public EventFeed Feed { get { return _feed; } }
        public PointService Points { get { return _points; } }
        public ShopService Shop { get { return _shop; } }
        public FeedNetwork Network { get { return _network; } }
        public TwitchAuth Auth { get { return _auth; } }

        // Removes the mod's names from the world.
        public int ResetCreatures(out int refused)
        {
            // refused counts names NameStore did not clear; they only appear in the log line
            // below.
            int cleared = NameStore.ClearAll(out refused);
            // The assigner only exists after Awake; its queue and per-chatter state are cleared
            // along with the stored names.
            if (_assigner != null)
            {
                _assigner.ClearQueue();
                _assigner.ResetChatterState();
            }
            // The hover cache would otherwise keep showing names that were just removed.
            HoverNamePatch.InvalidateCache();
            Logger.LogInfo("Reset: cleared " + cleared + " name(s)"
                + (refused > 0 ? ", " + refused + " refused (owned by another player)" : "") + ".");
            return cleared;
        }

        // Ask the client loop to build a new TwitchChatClient on its next pass.
        public void RequestReconnect()
        {
            // Only a flag: on the next Update, UpdateClientLifecycle disposes the current client
            // and builds a new one, provided a connection is still wanted.
            _connectionSettingsDirty = true;
        }

        // ---- lifecycle ----

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // The log and language hooks are set before Texts.Load so load warnings are reported
            // and the game language can be read.
            Texts.Log = delegate(string message) { Logger.LogWarning(message); };
            Texts.GameLanguage = ReadGameLanguage;
            Texts.Load();
            // Bind must run before any ModConfig value is read, including Language on the next
            // line.
            ModConfig.Bind(Config);
            Texts.Setting = ModConfig.Language.Value;

            // Preview is a per-world choice, so it never starts switched on.
            ModConfig.FeedPreview.Value = false;

            _feed = new EventFeed();
            // The network is built on top of the feed, so the feed has to exist first.
            _network = new FeedNetwork(_feed, Logger);

            // The token file sits in the BepInEx config folder and is named after the plugin GUID.
            TokenStore.FilePath = Path.Combine(Paths.ConfigPath, ModGuid + ".auth.json");

            _auth = new TwitchAuth(TwitchClientId, TlsPolicy, WriteChatLog);

            // These are delegates because _overlay is still null here (it is built further down)
            // and _auth can be replaced; each call reads the current field.
            ModConfig.AuthAccessor = delegate { return _auth; };
            ModConfig.OverlayAccessor = delegate { return _overlay; };

            // Any setting change pushes a fresh catalog on the next tick
            // instead of waiting for the slow poll.
            Config.SettingChanged += delegate { _nextCatalogCheckAt = 0; };

            _auth.Start();

            // Each of these subscriptions is removed again in OnDestroy.
            Localization.OnLanguageChange += OnGameLanguageChanged;
            ModConfig.DisplayChanged += HoverNamePatch.InvalidateCache;
            ModConfig.DisplayChanged += _feed.InvalidateCache;
            ModConfig.PreviewAnimationRequested += _feed.PlayTestSequence;

            _assigner = new NameAssigner(Logger, _network);
            _network.ChannelReported = _assigner.Registry.NoteChannelAlive;
            // Handlers are called in the order they are added: assigner, commands, points, shop,
            // vote, overlay viewers.
            _chatHandlers.Add(_assigner);
            // The client is passed as a delegate because it is rebuilt on every reconnect and is
            // null outside a world.
            _commands = new CommandResponder(delegate { return _client; }, _assigner);
            _chatHandlers.Add(_commands);

            // The static directory is set before the service that uses it is constructed.
            PointFile.Directory = Paths.ConfigPath;
            _points = new PointService(Logger, delegate { return _client; }, _auth, TwitchClientId, TlsPolicy);
            _chatHandlers.Add(_points);

            RecordFile.Directory = Paths.ConfigPath;
            _records = new RecordService(Logger);
            _network.Recorded = OnRecorded;
            // The board pulls the hall, channel and fonts through delegates; the fonts come back
            // null if the feed is gone.
            _board = new HallBoard(delegate { return _records.Hall; }, delegate { return _records.Channel; },
                delegate { return _feed == null ? null : _feed.ChosenFont; },
                delegate { return _feed == null ? null : _feed.ChosenTitleFont; });

            // The shop takes the point service, so it has to be built after it; the vote service
            // in turn takes the shop.
            _shop = new ShopService(Logger, delegate { return _client; }, _points, _network);
            _chatHandlers.Add(_shop);

            _vote = new VoteService(Logger, delegate { return _client; }, _shop);
            _chatHandlers.Add(_vote);
            _votePanel = new VotePanel(delegate { return _vote; },
                delegate { return _feed == null ? null : _feed.ChosenFont; },
                delegate { return _feed == null ? null : _feed.ChosenTitleFont; });

            _overlay = new OverlaySync(Logger);
            _overlay.Start();
            // _viewers is shared with TickOverlay, which looks up overlay purchasers in it to find
            // a chat login.
            _chatHandlers.Add(new OverlayViewers(_viewers, _overlay, _points));
            // The shop reports overlay purchases back through this callback, which forwards them
            // to the overlay.
            _shop.OverlayReport = OnOverlayPurchaseSettled;

            WatchConnectionSettings();

            _harmony = new Harmony(ModGuid);
            // A patching failure is logged rather than thrown, so the chat, feed and other
            // services still start.
            try
            {
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                Logger.LogError("Harmony patching failed. Names will not be displayed. " + ex);
            }
            ConsoleCommands.Register();

            Logger.LogInfo(ModName + " " + ModVersion + " loaded. " + DescribeRole());
        }

        void OnDestroy()
        {
            if (_overlay != null) { _overlay.Stop(); }
            Localization.OnLanguageChange -= OnGameLanguageChanged;
            ModConfig.DisplayChanged -= HoverNamePatch.InvalidateCache;
            if (_feed != null)
            {
                ModConfig.DisplayChanged -= _feed.InvalidateCache;
                ModConfig.PreviewAnimationRequested -= _feed.PlayTestSequence;
            }
            // The client is stopped before the auth it took its token from.
            StopClient();
            if (_records != null)
            {
                // Pending records are flushed before the plugin goes away.
                _records.Flush();
            }
            if (_network != null)
            {
                // Nulling the callbacks stops the network and shop from calling back into this
                // instance after teardown.
                _network.Recorded = null;
            }
            if (_points != null)
            {
                _points.Dispose();
                _points = null;
            }
            ModConfig.AuthAccessor = null;
            ModConfig.OverlayAccessor = null;
            if (_shop != null) { _shop.OverlayReport = null; }
            if (_auth != null)
            {
                _auth.Stop();
                _auth = null;
            }
            if (_harmony != null)
            {
                // UnpatchAll with the GUID removes only the patches registered under this plugin's
                // id.
                _harmony.UnpatchAll(ModGuid);
                _harmony = null;
            }
            HoverNamePatch.Reset();
            NameStore.Reset();
            Instance = null;
        }

        void Update()
        {
            ModConfig.MigratePendingPositions();
            RavenHerald.Tick();
            TickChronicle();

            // A non-null ZNet.instance is taken as being in a world session.
            bool inWorld = ZNet.instance != null;
            // Edge detection: OnWorldStateChanged runs once per transition. _wasInWorld starts
            // false, so entering the first world counts as a transition.
            if (inWorld != _wasInWorld)
            {
                _wasInWorld = inWorld;
                OnWorldStateChanged(inWorld);
            }

            // New credentials change the token and login the client was built with, so the
            // connection is marked dirty. Adopting the account channel can also change Channel,
            // which marks it dirty again.
            if (_auth.ConsumeCredentialsChanged())
            {
                _connectionSettingsDirty = true;
                AdoptAccountChannel();
            }

            // Runs after the credential check, so a rebuild happens in the same frame.
            UpdateClientLifecycle(inWorld);
            if (_client != null)
            {
                _client.DrainLog(WriteChatLog);
                // The moment a greeting actually went out is the start of the cooldown window
                // checked in BuildAnnouncement.
                if (_client.ConsumeAnnouncementSent())
                {
                    _lastAnnounceUtc = DateTime.UtcNow;
                }
                PumpChatMessages();
            }

            // Naming needs a world to work in
            if (inWorld)
            {
                _network.EnsureRegistered();
                _assigner.Registry.EnsureRegistered();
                _assigner.Registry.Tick();
                _assigner.Tick();
                TickOverlay();

                string tickChannel = ModConfig.NormalizedChannel;
                if (tickChannel.Length > 0)
                {
                    // Named means souls minus wandering, clamped at zero. With 5 souls and 2
                    // wandering this gives 3 named and 2 wandering; with 5 souls and 6 wandering,
                    // named becomes 0.
                    int tickWandering = _assigner.WanderingCount(tickChannel);
                    int tickNamed = NameStore.CountSouls(tickChannel) - tickWandering;
                    if (tickNamed < 0) { tickNamed = 0; }
                    _network.TickCounts(tickChannel, tickNamed, tickWandering, _assigner.QueueCount);
                }
            }
            if (inWorld)
            {
                SendReminderIfDue();
            }

            // The feed animates on its own and clears itself when the world goes away
            _feed.Tick();
            // Points tick in every state; the shop only ticks in a world.
            if (_points != null) { _points.Tick(); }
            if (inWorld && _shop != null) { _shop.Tick(); }

            // Pins and call-outs need world objects to exist.
            if (inWorld)
            {
                MapPins.Tick();
                TickCallOut();
            }

            // Unscaled time, so pruning continues while the game is paused. _nextPruneAt starts at
            // 0, so the first prune happens on the first frame and then every 30 seconds.
            if (Time.unscaledTime >= _nextPruneAt)
            {
                _nextPruneAt = Time.unscaledTime + PruneIntervalSeconds;
                HoverNamePatch.Prune();
            }
        }

        /// <summary>
        /// Drawn in this order on each GUI event; the board and vote panel each have their own
        /// failure guard.
        /// </summary>
        void OnGUI()
        {
            _feed.Draw();
            DrawBoard();
            DrawVote();
        }

        // A render failure in the pop-up must not cost the tablet, so it gets its
        // own guard and degrades on its own.
        void DrawBoard()
        {
            if (_board == null || _boardDrawFailed)
            {
                return;
            }
            try
            {
                _board.Draw();
            }
            catch (Exception ex)
            {
                // The flag is never cleared, so the board stays off for the rest of the plugin's
                // life.
                _boardDrawFailed = true;
                _board.Close();
                Logger.LogError("The tablet could not be drawn and has been closed: " + ex);
            }
        }

        // Its own guard, for the same reason: a render failure in the vote panel
        // must not cost the tablet, and the other way round either.
        void DrawVote()
        {
            if (_votePanel == null || _voteDrawFailed)
            {
                return;
            }
            try
            {
                _votePanel.Draw();
            }
            catch (Exception ex)
            {
                // Unlike the board, nothing is closed here; the panel is simply never drawn again.
                _voteDrawFailed = true;
                Logger.LogError("The voting panel could not be drawn and has been hidden: " + ex);
            }
        }

        // The Chronicle: who is doing what. Time-driven, so it also runs on the
        // title screen.
        void TickChronicle()
        {
            // The vote runs on a timer, so it ticks even on the title screen and before the
            // records check.
            if (_vote != null)
            {
                _vote.Tick();
            }
            if (_records == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            _records.Tick(ModConfig.NormalizedChannel, now);

            if (_board != null)
            {
                _board.Tick();
                // The typing check stops the board key from toggling the tablet while it is typed
                // into the console, chat or a text field.
                if (ModConfig.BoardKey.Value.IsDown() && !IsTyping())
                {
                    _board.Toggle();
                }
                // Escape closes the tablet like every other window in the game.
                if (_board.IsOpen && Input.GetKeyDown(KeyCode.Escape))
                {
                    _board.Close();
                }
            }

            // Stone checks need a loaded scene and run at most every 2 seconds of unscaled time.
            if (ZNetScene.instance == null || now < _nextStoneCheckAt)
            {
                return;
            }
            _nextStoneCheckAt = now + 2f;
            ChronicleStonePiece.Tick();
        }

        // Opening the tablet from outside the book: the Raven Stone's action.
        public void OpenBoard(Vector3 at)
        {
            if (_board != null) { _board.Open(at, true); }
        }

        public HallBoard Board { get { return _board; } }
        public RecordService Records { get { return _records; } }
        public VoteService Vote { get { return _vote; } }

        /// <summary>
        /// Every recorded feed event is noted in the records; only player kills go on to pay a
        /// bounty.
        /// </summary>
        void OnRecorded(FeedEventKind kind, string viewer, string channel, string creature)
        {
            if (_records != null)
            {
                _records.Note(kind, viewer, channel, creature);
            }

            // A kill credits the fallen viewer with a bounty.
            if (_points == null || !FeedEventKinds.IsPlayerKill(kind))
            {
                return;
            }
            string login = viewer;
            // For PlayerKilled, viewer holds the creature's name and is mapped back to a login
            // through the assigner. For the other player-kill kinds it is used as the login
            // directly.
            if (kind == FeedEventKind.PlayerKilled)
            {
                // Without an assigner the login stays empty, and the warning below is logged.
                login = _assigner != null ? _assigner.LoginOf(viewer) : "";
            }
            if (login.Length == 0)
            {
                Logger.LogWarning("Bounty not paid: no Twitch login is known for '" + viewer
                    + "'. Their creature was named before this session started, so the name cannot be"
                    + " matched to an account any more.");
                return;
            }
            _points.CreditBounty(login, channel);
        }

        /// <summary>
        /// True while any of the three text-entry surfaces has input, so hotkeys do not fire.
        /// </summary>
        static bool IsTyping()
        {
            if (Console.IsVisible()) { return true; }
            if (Chat.instance != null && Chat.instance.HasFocus()) { return true; }
            if (TextInput.IsVisible()) { return true; }
            return false;
        }

        // The overlay resolved a purchase: put it on the queue's face.
        void OnOverlayPurchaseSettled(string purchaseId, bool ok, string reason, int waitSeconds)
        {
            if (_overlay == null) { return; }
            // Called by the shop through OverlayReport; the overlay may already be gone during
            // teardown.
            _overlay.Report(purchaseId, ok, reason, waitSeconds);
        }

        // The periodic calling-out of a named creature somewhere in the world
        void TickCallOut()
        {
            float minutes = ModConfig.CallOutMinutes.Value;
            // The setting is in minutes: 5 becomes 300 seconds. CallOut.Due decides from that
            // interval, the time and whether anything is named.
            float interval = minutes * 60f;
            bool anyNamed = NameStore.TrackedCount > 0;
            if (!_callOut.Due(Time.unscaledTime, interval, anyNamed))
            {
                return;
            }

            // The candidate list is reused across call-outs and cleared after each pick.
            ViewerCreatures.Collect(_callOutCandidates);
            if (_callOutCandidates.Count == 0)
            {
                return;
            }
            // The int overload of Random.Range excludes its upper bound, so the index stays within
            // 0..Count-1.
            Character picked = _callOutCandidates[UnityEngine.Random.Range(0, _callOutCandidates.Count)];
            CreatureSound.PlayCallOut(picked);
            _callOutCandidates.Clear();
        }

        void TickOverlay()
        {
            if (_overlay == null) { return; }

            // Overlay purchases need both points and the shop switched on.
            bool points = ModConfig.PointsEnabled.Value && ModConfig.ShopEnabled.Value;
            string uid = points ? _auth.UserId : "";
            // Configure runs every frame. A disabled state passes an empty host and user id; the
            // last argument tells whether a local player exists.
            _overlay.Configure(points ? ModConfig.OverlayHost : "", "YOUR_OVERLAY_CLIENT_ID", uid, Player.m_localPlayer != null);
            if (!points || uid.Length == 0)
            {
                return;
            }

            // The export is rebuilt and compared as text, throttled.
            if (_overlay.NeedsCatalog || Time.unscaledTime >= _nextCatalogCheckAt)
            {
                _nextCatalogCheckAt = Time.unscaledTime + CatalogCheckSeconds;
                string catalog = CatalogExport.Build(_shop);
                // It is only sent when the overlay needs it or the text differs from the last one
                // sent.
                if (_overlay.NeedsCatalog || !string.Equals(catalog, _lastCatalog, StringComparison.Ordinal))
                {
                    _lastCatalog = catalog;
                    _overlay.SetCatalog(catalog);
                }
            }

            OverlaySync.Purchase purchase;
            // Every queued purchase is handled in this frame. Each one is either refused here or
            // handed to the shop, whose result comes back through OverlayReport.
            while (_overlay.TryDequeue(out purchase))
            {
                // An empty login means the purchaser was never seen in chat this session.
                string login = _viewers.LoginFor(purchase.User);
                if (login.Length == 0)
                {
                    // Never seen in this session's chat: nothing to charge against
                    _overlay.Report(purchase.Id, false, "unknown_viewer", 0);
                    continue;
                }
                if (_shop == null) { _overlay.Report(purchase.Id, false, "closed", 0); continue; }

                _shop.BuyFromOverlay(login, login, purchase.Action, purchase.Id);
            }
        }

        void OnWorldStateChanged(bool inWorld)
        {
            if (inWorld)
            {
                // Starting the world switches it back off: the button is for setting
                // things up, not for staying in a view pinned over the game.
                ModConfig.FeedPreview.Value = false;
                return;
            }

            // MinValue disarms the reminder timer, so after the next world starts the first
            // reminder waits a full interval.
            _nextReminderUtc = DateTime.MinValue;
            // Leaving a world clears every piece of world-bound state, so nothing carries over
            // into the next world.
            _assigner.ResetWorldState();
            NameStore.Reset();
            HoverNamePatch.Reset();
            _feed.ResetWorldState();
            CreatureSound.Reset();
            MapPins.Clear();
            _callOut.Reset();
            if (_shop != null) { _shop.ResetWorldState(); }
            _network.Reset();
            _records.Flush();
            RavenHerald.Reset();
            ChronicleStonePiece.Reset();
            BossProgress.Reset();
            _overlay.Reset();
            _vote.Reset();
        }

        // The chat connection only exists while someone is actually in a
        // world with a channel configured.
        void UpdateClientLifecycle(bool inWorld)
        {
            string channel = ModConfig.NormalizedChannel;
            // A connection is wanted only in a world, with the mod enabled and a non-empty
            // channel. If any of these is missing, an existing client is stopped.
            bool wantConnection = inWorld && ModConfig.Enabled.Value && channel.Length > 0;
            if (!wantConnection)
            {
                if (_client != null)
                {
                    StopClient();
                }
                return;
            }

            // An existing client is kept until something marks the settings dirty.
            if (_client != null && !_connectionSettingsDirty)
            {
                return;
            }

            // The old client is disposed and the flag cleared before the replacement is built, so
            // one rebuild answers every change made up to now.
            StopClient();
            _connectionSettingsDirty = false;
            // The token, login and greeting are captured when the client is built, which is why
            // credential changes force a rebuild. Debug logging is read live through the delegate.
            _client = new TwitchChatClient(
                channel,
                _auth.GetAccessTokenForChat(),
                _auth.Login,
                TlsPolicy,
                () => ModConfig.DebugLogging,
                BuildAnnouncement());
            _client.Start();

        }

        void SendReminderIfDue()
        {
            // Zero or a negative value turns reminders off.
            int minutes = ModConfig.ReminderMinutes.Value;
            if (minutes <= 0)
            {
                return;
            }

            // Reminders are chat messages too. Switching the mod off must stop
            // them, else it only half-silences your own channel.
            if (!ModConfig.Enabled.Value)
            {
                return;
            }

            // Nothing is sent until the client has authenticated.
            if (_client == null || !_client.IsAuthenticated)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // The first eligible pass only arms the timer. With 15 minutes, arming at time t sends
            // the first reminder at t+15 and the next at t+30.
            if (_nextReminderUtc == DateTime.MinValue)
            {
                _nextReminderUtc = now.AddMinutes(minutes);
                return;
            }

            if (now < _nextReminderUtc)
            {
                return;
            }

            _nextReminderUtc = now.AddMinutes(minutes);
            _client.TrySend(Texts.Get("chat.reminder"));
        }

        // ---- announcement ----

        string BuildAnnouncement()
        {
            // An empty string means the client sends no greeting.
            if (!ModConfig.AnnounceOnConnect.Value)
            {
                return "";
            }

            // The greeting only goes out for a linked account.
            if (!_auth.IsConnected)
            {
                return "";
            }

            // A reconnect must not fill the channel with greetings: one per window,
            // measured from the last message that actually reached chat.
            if (DateTime.UtcNow - _lastAnnounceUtc < AnnounceCooldown)
            {
                return "";
            }

            // Only command mode mentions the configured command in the greeting.
            if (ModConfig.Trigger.Value != TriggerMode.Command)
            {
                return Texts.Get("chat.announce");
            }

            // Mentions the command the mod answers to
            return Texts.Get("chat.announce_command", "command", ModConfig.Command.Value);
        }

        // Keep the channel in lockstep with the account.
        void AdoptAccountChannel()
        {
            if (!_auth.IsConnected)
            {
                return;
            }
            // An account login that normalizes to nothing leaves the channel setting alone.
            string want = ColorSpec.NormalizeChannel(_auth.Login);
            if (want.Length == 0)
            {
                return;
            }
            // Writing an equal value is skipped, since a change to Channel marks the connection
            // dirty and triggers a reconnect.
            if (ColorSpec.NormalizeChannel(ModConfig.Channel.Value) == want)
            {
                return;
            }
            // This assignment fires Channel.SettingChanged, which marks the connection dirty, and
            // Config.SettingChanged, which brings the catalog check forward.
            ModConfig.Channel.Value = want;
        }

        void StopClient()
        {
            if (_client == null)
            {
                return;
            }
            // The field is cleared first, so the client is no longer reachable through the field
            // during or after disposal. Its remaining log lines are drained before Dispose.
            TwitchChatClient client = _client;
            _client = null;
            client.DrainLog(WriteChatLog);
            client.Dispose();
        }

        void WriteChatLog(ChatLogLevel level, string text)
        {
            // Maps the chat log levels onto BepInEx levels; any other level is logged as info.
            switch (level)
            {
                case ChatLogLevel.Warning:
                    Logger.LogWarning(text);
                    break;

                case ChatLogLevel.Error:
                    Logger.LogError(text);
                    break;

                case ChatLogLevel.Debug:
                    Logger.LogDebug(text);
                    break;

                default:
                    Logger.LogInfo(text);
                    break;
            }
        }

        // A channel change never reconnects synchronously: it only marks the
        // connection dirty, and the client loop rebuilds it on its next pass.
        void WatchConnectionSettings()
        {
            ModConfig.Channel.SettingChanged += delegate { _connectionSettingsDirty = true; };
        }

        void PumpChatMessages()
        {
            ChatMessage message;
            // All messages queued since the last frame are handled now, followed by channel events
            // and then follows.
            while (_client.TryDequeue(out message))
            {
                if (ModConfig.DebugLogging)
                {
                    Logger.LogInfo("chat " + message.Login + ": " + message.Text);
                }
                DispatchChatMessage(message);
            }

            ChannelEvent news;
            while (_client.TryDequeueEvent(out news))
            {
                HandleChannelEvent(news);
            }

            PumpFollows();
        }

        // New followers are taken from the point service; each is claimed once
        // and only a first claim becomes a follow event.
        void PumpFollows()
        {
            if (_points == null)
            {
                return;
            }

            // The reusable list is cleared before filling and again afterwards.
            _newFollowers.Clear();
            _points.TakeNewFollowers(_newFollowers);
            if (_newFollowers.Count == 0)
            {
                return;
            }

            string channel = ModConfig.NormalizedChannel;
            for (int i = 0; i < _newFollowers.Count; i++)
            {
                Follower follower = _newFollowers[i];

                // A repeat claim is only logged (with debug logging on); it raises no event, so a
                // follower is counted once.
                bool first = _points.ClaimFollow(follower.Login);

                if (ModConfig.DebugLogging)
                {
                    Logger.LogInfo("follow: " + follower.Login + " at "
                        + follower.FollowedAtUtc.ToString("u")
                        + (first ? "" : " (already counted, ignored)"));
                }

                if (first)
                {
                    HandleChannelEvent(new ChannelEvent(
                        ChannelEventKind.Follow,
                        follower.Login,
                        follower.Name,
                        channel, 0));
                }
            }
            _newFollowers.Clear();
        }

        void HandleChannelEvent(ChannelEvent news)
        {
            if (ModConfig.DebugLogging)
            {
                Logger.LogInfo("twitch event: " + news);
            }
            // Points are credited before the herald announces the event.
            if (_points != null) { _points.CreditChannelEvent(news); }
            RavenHerald.Announce(news);
        }

        // Every message goes everywhere, and each handler decides for itself
        // whether it applies.
        public void DispatchChatMessage(ChatMessage message)
        {
            // An exception in one handler is logged, and the handlers after it still get the
            // message.
            for (int i = 0; i < _chatHandlers.Count; i++)
            {
                try
                {
                    _chatHandlers[i].HandleChatMessage(message);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Chat handler " + _chatHandlers[i].GetType().Name + " threw: " + ex);
                }
            }
        }

        // Called whenever the game's language changes. Forces every name to be
        // re-displayed so the new language takes effect immediately.
        static void OnGameLanguageChanged()
        {
            // Raises the display-changed event, which clears the hover cache and the feed cache
            // subscribed in Awake.
            ModConfig.NotifyDisplayChanged();
        }

        // Reads the game's current language setting for name display. Returns an
        // empty string when the language system is not initialised yet.
        static string ReadGameLanguage()
        {
            Localization loc = Localization.instance;
            return loc == null ? "" : loc.GetSelectedLanguage();
        }

        string DescribeRole()
        {
            // Only used for the load message in Awake; it reflects the settings read at that
            // moment.
            if (!ModConfig.Enabled.Value)
            {
                return "Disabled in the config.";
            }
            string channel = ModConfig.NormalizedChannel;
            return channel.Length > 0
                ? "Reading Twitch channel #" + channel + "."
                : "No channel configured: display only, no Twitch connection.";
        }

        /// <summary>
        /// Filled once in Awake; the insertion order is the dispatch order.
        /// </summary>
        readonly List<IChatHandler> _chatHandlers = new List<IChatHandler>();
        readonly List<Follower> _newFollowers = new List<Follower>();
        readonly ViewerDirectory _viewers = new ViewerDirectory();
        string _lastCatalog = "";
        /// <summary>
        /// MinValue makes the first greeting pass the cooldown.
        /// </summary>
        DateTime _lastAnnounceUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue means the timer is not armed; SendReminderIfDue arms it and OnWorldStateChanged
        /// disarms it.
        /// </summary>
        DateTime _nextReminderUtc = DateTime.MinValue;

        private const float PruneIntervalSeconds = 30f;

        private HarmonyLib.Harmony _harmony;
        private NameAssigner _assigner;
        private TwitchChatClient _client;
        private EventFeed _feed;
        private TwitchAuth _auth;
        private FeedNetwork _network;
        private CommandResponder _commands;
        private PointService _points;
        private RecordService _records;
        private HallBoard _board;
        private VoteService _vote;
        private VotePanel _votePanel;
        /// <summary>
        /// Next unscaled time at which ChronicleStonePiece.Tick may run.
        /// </summary>
        private float _nextStoneCheckAt;
        private ShopService _shop;

        // ---- Overlay ----

        OverlaySync _overlay;

        const float CatalogCheckSeconds = 10f;
        /// <summary>
        /// Zero means the catalog is checked on the next overlay tick.
        /// </summary>
        float _nextCatalogCheckAt;

        /// <summary>
        /// Set by RequestReconnect, channel changes and credential changes; cleared only when a
        /// client is built.
        /// </summary>
        bool _connectionSettingsDirty;
        bool _wasInWorld;
        float _nextPruneAt;

        // A named call-out on a timer, anywhere in the world
        readonly CallOut _callOut = new CallOut();
        /// <summary>
        /// Preallocated so collecting candidates does not need to grow the list in the usual case.
        /// </summary>
        readonly List<Character> _callOutCandidates = new List<Character>(64);

        /// <summary>
        /// Once set, these flags stay set for the lifetime of the plugin.
        /// </summary>
        bool _boardDrawFailed;
        bool _voteDrawFailed;

        /// <summary>
        /// The minimum gap between greetings, measured from the last one that was actually sent.
        /// </summary>
        static readonly TimeSpan AnnounceCooldown = TimeSpan.FromMinutes(10);
    }
}
