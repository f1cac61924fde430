/*
 * Declares every setting of the mod as a static BepInEx entry, binds them all from one ConfigFile
 * and serves derived values to the rest of the code. Bind fills the general, Twitch, trigger,
 * target and display entries itself, then hands off to helpers for feed, points, shop (one switch,
 * price and optional amount per catalog action), chronicle with raven, and vote. After that it
 * strips keys left from earlier layouts, builds the parsed caches and wires change handlers that
 * rebuild those caches or raise DisplayChanged for the feed. IMGUI drawers stand in for plain
 * checkboxes and reach live objects through accessor delegates assigned from outside. Old pixel
 * offsets wait in two fields until MigratePendingPositions can convert them to percentages once
 * the screen size is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using BepInEx.Configuration;
using AllfathersEye.Feed;
using AllfathersEye.Shop;
using AllfathersEye.Twitch;
using AllfathersEye.Overlay;

namespace AllfathersEye
{
    /// <summary>
    /// All user-facing settings. Entries marked as advanced are tuning knobs with a sane default.
    ///
    /// Sections are numbered so that the generic BepInEx configuration manager sorts them in
    /// reading order instead of alphabetically. Do not rename them casually - renaming a section
    /// orphans everything the player has already saved there.
    /// </summary>
    public static class ModConfig
    {
        // ---------- General ADV ----------
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Stops new names while the connection stays up. Unlike Enabled, Bind wires no change
        /// handler to it, so flipping it raises no DisplayChanged.
        /// </summary>
        public static ConfigEntry<bool> Paused;
        /// <summary>
        /// Works as a one-shot button. When it turns true, the handler in BindFeed calls the
        /// plugin's reset and writes false straight back. DrawResetButton replaces its checkbox in
        /// the manager.
        /// </summary>
        public static ConfigEntry<bool> ResetCreatures;

        // ---------- Twitch ----------
        public static ConfigEntry<string> Channel;
        /// <summary>
        /// Only gives DrawTwitchAccount a row to draw into. The drawer reads sign-in state from
        /// AuthAccessor and never looks at this bool.
        /// </summary>
        public static ConfigEntry<bool> TwitchAccount;
        /// <summary>
        /// On change, the handler in Bind copies the value into Texts.Setting before raising
        /// DisplayChanged, so any redraw it triggers already sees the new language.
        /// </summary>
        public static ConfigEntry<ModLanguage> Language;
        public static ConfigEntry<bool> AnnounceOnConnect;
        public static ConfigEntry<bool> AnnounceDeaths;
        public static ConfigEntry<bool> AnnounceWaiting;
        /// <summary>
        /// Per-viewer, per-command answer delay, clamped to 0 to 600 seconds by its range.
        /// </summary>
        public static ConfigEntry<int> CommandCooldownSeconds;
        /// <summary>
        /// Bound near the end of Bind, yet grouped with the Twitch settings because its section is
        /// 2 - Twitch. 0 turns reminders off. The range is 0 to 240 minutes.
        /// </summary>
        public static ConfigEntry<int> ReminderMinutes;

        // ---------- Trigger ADV ----------
        public static ConfigEntry<TriggerMode> Trigger;
        /// <summary>
        /// Checked only while Trigger is set to Command. The default is !viking.
        /// </summary>
        public static ConfigEntry<string> Command;
        public static ConfigEntry<bool> OnlySubsAndVips;
        public static ConfigEntry<int> CooldownSeconds;
        public static ConfigEntry<int> RebirthCooldownSeconds;
        /// <summary>
        /// Raw comma list as typed. Login checks should read IgnoredUserSet, which RebuildCaches
        /// refills whenever this text changes.
        /// </summary>
        public static ConfigEntry<string> IgnoredUsers;

        // ---------- Targets ADV ----------
        public static ConfigEntry<float> Radius;
        /// <summary>
        /// Declared among the targets but bound under 2 - Twitch with the key Overlay. The manager
        /// shows DrawOverlayStatus here, which reports the live overlay state instead of a
        /// checkbox.
        /// </summary>
        public static ConfigEntry<bool> OverlayStatus;
        public static ConfigEntry<float> WanderRadius;  // 0 = souls stay where they were assigned.
        /// <summary>
        /// How long a wandering soul waits for its own species before taking any creature. 0 takes
        /// the first free one. The range is 0 to 60.
        /// </summary>
        public static ConfigEntry<int> SameSpeciesMinutes;
        public static ConfigEntry<bool> IncludeEnemies;
        public static ConfigEntry<bool> IncludeTamed;
        public static ConfigEntry<bool> IncludeBosses;
        /// <summary>
        /// Raw comma list of prefab names. Lookups should go through PrefabBlacklistSet, the
        /// case-insensitive set that RebuildCaches builds from it.
        /// </summary>
        public static ConfigEntry<string> PrefabBlacklist;

        // ---------- Display ----------
        public static ConfigEntry<string> NameFormat;
        public static ConfigEntry<bool> ShowEpithets;
        /// <summary>
        /// Whether a purchased creature shows who sent it. A creature a viewer ordered has no
        /// soul of its own, so without this a troll at the door is anonymous.
        /// </summary>
        public static ConfigEntry<bool> ShowShopSender;
        /// <summary>
        /// Raw hex text. Readers should use SafeViewerColor or ColorForChannel, which hold the
        /// result of ColorSpec.Sanitize rather than this text.
        /// </summary>
        public static ConfigEntry<string> ViewerColor;
        /// <summary>
        /// Raw channel:colour list. RebuildCaches parses it into ChannelColors, which
        /// ColorForChannel consults before falling back to SafeViewerColor.
        /// </summary>
        public static ConfigEntry<string> ColorPerChannel;
        public static ConfigEntry<bool> SoundOnAssign;
        /// <summary>
        /// Minimum spacing between assignment sounds on this machine, 0 to 30 seconds.
        /// </summary>
        public static ConfigEntry<float> SoundMinGapSeconds;

        /// <summary>
        /// How often a viewer's creature calls for attention, voiced by the creature itself so
        /// the sound says where it is - which is the whole point: you are standing here reading
        /// and a name appears on a troll that has been behind a rock for ten minutes.
        /// </summary>
        public static ConfigEntry<int> CallOutMinutes;

        /// <summary>
        /// Switch for map pins on viewer creatures.
        /// </summary>
        public static ConfigEntry<bool> MapPins;
        /// <summary>
        /// Upper bound on simultaneous pins. Its range is 1 to 200, so it can never be zero.
        /// </summary>
        public static ConfigEntry<int> MapPinLimit;

        /// <summary>
        /// What a viewer's creature is marked with on the map. A game constant rather than a
        /// setting.
        /// </summary>
        public const Minimap.PinType MapPinIcon = Minimap.PinType.Icon3;

        // ---------- Points ----------
        public static ConfigEntry<bool> PointsEnabled;
        /// <summary>
        /// Restricts point earning to live broadcasts. Off lets points accrue while testing.
        /// </summary>
        public static ConfigEntry<bool> OnlyWhenLive;
        /// <summary>
        /// Paid per presence interval, 0 to 1000 points. With the defaults of 10 points every 5
        /// minutes, and a first sighting that only starts the clock, an hour of watching earns
        /// twelve payments, 120 points.
        /// </summary>
        public static ConfigEntry<int> PresencePoints;
        public static ConfigEntry<int> PresenceIntervalMinutes;
        /// <summary>
        /// Bonus for writing. It is spaced per viewer by ChatBonusCooldownMinutes.
        /// </summary>
        public static ConfigEntry<int> ChatBonusPoints;
        public static ConfigEntry<int> ChatBonusCooldownMinutes;
        /// <summary>
        /// Off by default, so the channel owner stays out of their own standings.
        /// </summary>
        public static ConfigEntry<bool> BroadcasterEarns;
        /// <summary>
        /// Flat reward per new follow, 0 to 100000.
        /// </summary>
        public static ConfigEntry<int> PointsPerFollow;
        /// <summary>
        /// Tier rewards are separate entries. Tier 2 and tier 3 default to 1000 and 2500, against
        /// 500 for tier 1.
        /// </summary>
        public static ConfigEntry<int> PointsPerSubTier1;
        public static ConfigEntry<int> PointsPerSubTier2;
        public static ConfigEntry<int> PointsPerSubTier3;
        /// <summary>
        /// Multiplier on bits. At the default of 1, a 250-bit cheer is worth 250 points.
        /// </summary>
        public static ConfigEntry<int> PointsPerBit;
        /// <summary>
        /// Per-raider reward, capped by PointsPerRaidCap. At the defaults, a raid of 300 viewers
        /// would come to 3000 and is described as held at 2000.
        /// </summary>
        public static ConfigEntry<int> PointsPerRaider;
        public static ConfigEntry<int> PointsPerRaidCap;
        /// <summary>
        /// Fallback window for counting a viewer as present, used while the sign-in lacks the
        /// lurker permission.
        /// </summary>
        public static ConfigEntry<int> PresenceWindowMinutes;
        /// <summary>
        /// Age in days after which viewers with no points are forgotten. 0 keeps everyone.
        /// </summary>
        public static ConfigEntry<int> ForgetAfterDays;
        /// <summary>
        /// The bounty switch. BountyPoints of 0 has the same effect.
        /// </summary>
        public static ConfigEntry<bool> BountyEnabled;
        public static ConfigEntry<int> BountyPoints;
        /// <summary>
        /// Per-viewer spacing between bounty payouts, 0 to 1440 minutes.
        /// </summary>
        public static ConfigEntry<int> BountyCooldownMinutes;

        // ---------- Vote ----------
        public static ConfigEntry<bool> VoteEnabled;
        /// <summary>
        /// Gap between rounds, 5 to 240 minutes. VoteSeconds is how long each round stays open, 10
        /// to 120 seconds.
        /// </summary>
        public static ConfigEntry<int> VoteIntervalMinutes;
        public static ConfigEntry<int> VoteSeconds;
        /// <summary>
        /// Price ceiling for what a vote may grant. 0 removes the ceiling.
        /// </summary>
        public static ConfigEntry<int> VoteMaxPrice;
        public static ConfigEntry<bool> VotePauseAtBoss;
        public static ConfigEntry<float> VoteScale;
        /// <summary>
        /// Vertical placement of the vote panel, from 0 at the top to 1 at the bottom. VoteScale
        /// sizes it from 0.5 to 2.
        /// </summary>
        public static ConfigEntry<float> VoteHeight;

        // ---------- Shop ----------
        public static ConfigEntry<bool> ShopEnabled;
        /// <summary>
        /// Per-viewer spacing between purchases. ActionCooldownSeconds and MischiefCooldownSeconds
        /// add per-action and shared Mischief spacing on top.
        /// </summary>
        public static ConfigEntry<int> ViewerCooldownSeconds;
        public static ConfigEntry<int> ActionCooldownSeconds;
        public static ConfigEntry<int> MischiefCooldownSeconds;
        /// <summary>
        /// Live caps for bought creatures, counted separately for hostile (1 to 50) and harmless (1
        /// to 100) ones.
        /// </summary>
        public static ConfigEntry<int> MaxHostileSpawns;
        public static ConfigEntry<int> MaxHarmlessSpawns;
        /// <summary>
        /// Minutes before a bought creature is removed. 0 never removes.
        /// </summary>
        public static ConfigEntry<int> SpawnLifetimeMinutes;
        /// <summary>
        /// With WrathMinHealthPercent, decides when Odin's Wrath purchases are held back.
        /// </summary>
        public static ConfigEntry<bool> PauseWrathNearBoss;
        /// <summary>
        /// Below this share of maximum health, Odin's Wrath is withheld even on land, as it
        /// already is while swimming or airborne.
        /// </summary>
        public static ConfigEntry<int> WrathMinHealthPercent;

        /// <summary>
        /// Bound under 8 - Shop with the key ShowInFeed, so the key in the file differs from this
        /// field's name.
        /// </summary>
        public static ConfigEntry<bool> FeedShowShopActions;
        /// <summary>
        /// Whether viewers in *other channels* may start world events here. Only ever matters on
        /// the host, when somebody else in the world also streams.
        /// </summary>
        public static ConfigEntry<bool> AllowOtherChannels;

        /// <summary>
        /// Shortest gap between two world events, counted for the whole world rather than per
        /// channel. Two connected viewers must not be able to stack raids.
        /// </summary>
        public static ConfigEntry<int> WorldEventCooldownSeconds;

        /// <summary>
        /// Bound with the key RaidDifficulty. Default Gentle.
        /// </summary>
        public static ConfigEntry<RaidDifficulty> RaidDifficultySetting;

        /// <summary>
        /// How long a bought raid may run. What stung about one is not its opening five creatures
        /// but that reinforcements keep arriving for two minutes, so this is the one knob that
        /// changes how hard a raid *feels* - the rest of difficulty is simply which raid is drawn.
        /// </summary>
        public static ConfigEntry<int> RaidSeconds;

        // ---------- Chronicle and Hugin ----------
        public static ConfigEntry<bool> RecordsEnabled;

        /// <summary>
        /// Master switch for raven announcements. The OnX entries below select which Twitch events
        /// it reports.
        /// </summary>
        public static ConfigEntry<bool> RavenEnabled;
        public static ConfigEntry<bool> RavenOnSubscription;
        public static ConfigEntry<bool> RavenOnGift;
        public static ConfigEntry<bool> RavenOnRaid;
        public static ConfigEntry<bool> RavenOnCheer;
        public static ConfigEntry<bool> RavenOnFollow;

        /// <summary>
        /// Bound with the key BuildableStone. Adds the chronicle stone to the build menu.
        /// </summary>
        public static ConfigEntry<bool> StoneEnabled;

        /// <summary>Valheim's own object to dress as the stone. Defaults to the guard stone.</summary>
        public static ConfigEntry<string> StoneBasePrefab;
        /// <summary>
        /// Build cost of the stone, 1 to 999.
        /// </summary>
        public static ConfigEntry<int> StoneCost;
        /// <summary>
        /// Default F7. Opens the hall of fame without walking to the stone.
        /// </summary>
        public static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> BoardKey;
        /// <summary>
        /// Font multiplier for the tablet, 0.5 to 2.
        /// </summary>
        public static ConfigEntry<float> BoardFontScale;
        /// <summary>
        /// Names per list, 3 to 25.
        /// </summary>
        public static ConfigEntry<int> BoardRows;
        /// <summary>
        /// Frees the cursor while the tablet is open. Off keeps the game running, and walking away
        /// closes it.
        /// </summary>
        public static ConfigEntry<bool> BoardTakesInput;
        /// <summary>
        /// Auto-close distance, 1 to 20 m, never below the reach the tablet was opened with.
        /// </summary>
        public static ConfigEntry<float> BoardCloseDistance;
        public static ConfigEntry<bool> BoardGameBackground;
        public static ConfigEntry<float> BoardDarkness;
        /// <summary>
        /// Overall tablet size, 0.5 to 1.6.
        /// </summary>
        public static ConfigEntry<float> BoardScale;

        /// <summary>Name of the game sprite to dress the tablet in. Empty picks the crafting window's wooden panel.</summary>
        public static ConfigEntry<string> BoardBackgroundSprite;

        /// <summary>
        /// Share of the plank's own colour kept, from 0 (grey) to 1 (orange). Default 0.25.
        /// </summary>
        public static ConfigEntry<float> BoardSaturation;
        /// <summary>
        /// Bits below this count get no raven announcement.
        /// </summary>
        public static ConfigEntry<int> RavenMinimumBits;
        /// <summary>
        /// Spacing between raven announcements. Events arriving inside the gap are dropped, not
        /// queued.
        /// </summary>
        public static ConfigEntry<int> RavenGapSeconds;

        // ---------- Feed ----------
        public static bool DebugLogging;

        /// <summary>
        /// Whether the feed shows without any event. Nobody wants a box sitting in the corner
        /// permanently, but a blank screen also gives no way to find it. Reset whenever the game
        /// starts or a world is entered, so it can never ride along into a session unnoticed.
        /// </summary>
        public static ConfigEntry<bool> FeedPreview;

        /// <summary>
        /// Plays a short sequence of test events, so the fade-out that only exists for *old*
        /// entries (and the list shifting up behind it) can actually be seen.
        /// </summary>
        public static ConfigEntry<bool> FeedPreviewAnimation;

        // ---------- Feed ADV ----------
        public static ConfigEntry<bool> FeedEnabled;

        /// <summary>A status line with how many spawns are held and how many wait - there was no way to see the queue, so a long wait looked like a broken mod.</summary>
        public static ConfigEntry<bool> FeedShowSoulCount;

        /// <summary>
        /// Feed line switches for assignment and death events.
        /// </summary>
        public static ConfigEntry<bool> FeedShowNameAssigned;
        public static ConfigEntry<bool> FeedShowCreatureKilled;
        /// <summary>
        /// Corner the feed hangs from. FeedPositionX and FeedPositionY are measured from it.
        /// </summary>
        public static ConfigEntry<FeedAnchor> FeedAnchorPosition;

        /// <summary>
        /// Distance from the anchored corner, as a percentage of the screen - sideways for X,
        /// up or down for Y.
        /// </summary>
        public static ConfigEntry<float> FeedPositionX;
        /// <summary>
        /// Vertical offset in percent of screen height. Both offsets may be overwritten once by
        /// MigratePendingPositions from old pixel keys.
        /// </summary>
        public static ConfigEntry<float> FeedPositionY;
        /// <summary>
        /// Wrap width in pixels, 80 to 1600.
        /// </summary>
        public static ConfigEntry<int> FeedWidth;
        /// <summary>
        /// Feed font size, 8 to 72.
        /// </summary>
        public static ConfigEntry<int> FeedFontSize;
        /// <summary>
        /// Hex colour of plain feed text. Viewer names keep their channel colour.
        /// </summary>
        public static ConfigEntry<string> FeedTextColor;
        /// <summary>
        /// Draws a dark shadow behind feed text.
        /// </summary>
        public static ConfigEntry<bool> FeedShadow;
        /// <summary>
        /// All shows every streamer's events. OwnOnly shows only this channel's.
        /// </summary>
        public static ConfigEntry<FeedScope> FeedScopeSetting;

        /// <summary>
        /// Tries to draw the feed with one of the game's own TextMeshPro fonts rather than the
        /// built-in one. Falls back silently to the plain font if the game offers none it can use.
        /// </summary>
        public static ConfigEntry<bool> FeedUseGameFont;

        /// <summary>Which font to use, by the game's own name for it. Empty picks automatically.</summary>
        public static ConfigEntry<string> FeedGameFontName;

        /// <summary>
        /// Visible line count, 1 to 20.
        /// </summary>
        public static ConfigEntry<int> FeedMaxEntries;
        /// <summary>
        /// Line lifetime including the fade. FeedFadeSeconds is the tail portion spent fading, 0 to
        /// 10.
        /// </summary>
        public static ConfigEntry<float> FeedLifetimeSeconds;
        /// <summary>
        /// Fade length at the end of a line's lifetime. 0 makes lines vanish at once.
        /// </summary>
        public static ConfigEntry<float> FeedFadeSeconds;

        // ---------- Kanal ----------
        /// <summary>
        /// Host that serves this mod's Twitch extension. A constant rather than a setting.
        /// </summary>
        public const string OverlayHost = "allfatherseye.example";

        /// <summary>
        /// Key shared with the overlay extension.
        /// </summary>
        public const string OverlayKey = "YOUR_OVERLAY_KEY";

        /// <summary>
        /// Surfaces the live connection for the overlay setting. The binding happens in
        /// Bind, which runs *before* the plugin has created its overlay, so this cannot
        /// be wired the ordinary way round.
        /// </summary>
        internal static Func<OverlaySync> OverlayAccessor;

        /// <summary>Where the AuthAccessor field is surfaced, the same way the plugin wires it.</summary>
        public static Func<TwitchAuth> AuthAccessor;

        /// <summary>Fires whenever the feed must redraw (layout, colours, anchoring).</summary>
        public static event Action DisplayChanged;

        /// <summary>
        /// Tells the feed to redraw, for changes BepInEx cannot see.
        /// </summary>
        public static void NotifyDisplayChanged() { RaiseDisplayChanged(); }

        /// <summary>
        /// The channel to use at runtime: the account's own channel once connected, otherwise whatever the Channel setting says. The setting on disk is untouched, so disconnecting again has nothing to forget.
        /// </summary>
        public static string NormalizedChannel
        {
            // Evaluated on every read, so it follows sign-in and connection changes without any
            // cached value to invalidate.
            get
            {
                // A missing accessor and an accessor returning null both fall through to the
                // configured Channel.
                var auth = AuthAccessor != null ? AuthAccessor() : null;

                // Only once chat is actually connected. Signed in but not connected - a transient network error, a failed handshake - must fall back to the configured channel, otherwise the mod is quietly pointed at a channel that isn't joined at all. Login stays cached across a reconnect, so this recovers by itself.
                if (auth != null && auth.IsConnected) {
                    // The login is run through the same normalizer as the configured channel, so
                    // both branches return text in one form.
                    string own = ColorSpec.NormalizeChannel(auth.Login);
                    // A connected account whose normalized login comes out empty falls through as
                    // well, so the configured channel is used rather than an empty name.
                    if (own.Length > 0) {
                        return own;
                    }
                }

                // Before Bind has assigned Channel, the normalizer is handed an empty text instead
                // of the missing entry's value.
                return ColorSpec.NormalizeChannel(Channel == null ? "" : Channel.Value);
            }
        }

        /// <summary>
        /// Old pixel offsets read from the file, waiting to be converted into percentages once the screen size is known. -1 means none.
        /// </summary>
        private static int _pendingPixelsX = -1;
        /// <summary>
        /// Both stay -1 unless TakePixels found a stored value. MigratePendingPositions treats any
        /// negative value as nothing to convert and sets both back to -1 once done, so conversion
        /// happens at most once per load.
        /// </summary>
        private static int _pendingPixelsY = -1;

        /// <summary>
        /// Keys from earlier versions, as section/key pairs, taken out of the file on load.
        /// </summary>
        private static readonly string[] StaleEntries = new string[]
        {
            "9 - Overlay", "Host",
            "9 - Overlay", "Token",
            "9 - Overlay", "Enabled",
            "5 - Display", "MapPinIcon",
        };

        /// <summary>
        /// Must run before any entry is read, since every ConfigEntry field is null until assigned
        /// here. The order inside matters: helpers first, then DropStaleEntries, then
        /// RebuildCaches, which reads IgnoredUsers, PrefabBlacklist, ViewerColor and
        /// ColorPerChannel. Running Bind a second time would subscribe every change handler again.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Uses the overload that takes a plain description text, so there is no range and
            // there are no manager attributes. A change raises DisplayChanged through the handler
            // wired at the end of Bind.
            Enabled = cfg.Bind(
                "1 - General",
                "Enabled",
                true,
                "Master switch. When off, no names are assigned and none are shown. / "
                    + "Hauptschalter. Aus heisst: keine Namen werden vergeben und keine angezeigt."
            );
            // Plain description text as well. No handler is wired for this entry.
            Paused = cfg.Bind(
                "1 - General",
                "Paused",
                false,
                "Pauses handing out new names without dropping the Twitch connection. Names already on "
                    + "creatures stay visible and the feed keeps working. / "
                    + "Pausiert die Vergabe neuer Namen, ohne die Twitch-Verbindung zu trennen. Bereits "
                    + "vergebene Namen bleiben sichtbar, der Feed laeuft weiter."
            );
            // HideDefaultButton drops the manager's reset-to-default button, which has no meaning
            // on a row drawn as an action button. Order 10 sorts it above Enabled and Paused,
            // which carry no Order.
            ResetCreatures = cfg.Bind(
                "1 - General",
                "ResetCreatures",
                false,
                new ConfigDescription(
                    "Takes every name off every loaded creature and lets all viewers be given a new "
                        + "one. Useful while setting things up, when a named creature has wandered off. "
                        + "Creatures owned by another player are left alone. / Nimmt allen geladenen "
                        + "Kreaturen ihren Namen ab; alle Zuschauer koennen danach wieder einen "
                        + "bekommen. Praktisch beim Einrichten, wenn eine benannte Kreatur davongelaufen "
                        + "ist. Kreaturen, die einem anderen Spieler gehoeren, bleiben unberuehrt.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 10,
                        HideDefaultButton = true,
                        CustomDrawer = DrawResetButton,
                    }
                )
            );

            // Orders in this section run from 95 down. The Twitch group therefore reads account,
            // overlay, channel, language, then the announcements and the command cooldown.
            TwitchAccount = cfg.Bind(
                "2 - Twitch",
                "TwitchAccount",
                false,
                new ConfigDescription(
                    "Sign in to Twitch. Signed in, the mod uses your own channel and "
                        + "can write in your chat; signed out it still reads a channel anonymously "
                        + "and hands out names, it just cannot say anything. Tokens live outside "
                        + "this file and are never logged. / Bei Twitch anmelden. Angemeldet nutzt "
                        + "die Mod deinen eigenen Kanal und darf in deinen Chat schreiben; "
                        + "abgemeldet liest sie einen Kanal weiterhin anonym mit und vergibt "
                        + "Namen, kann aber nichts sagen. Tokens liegen ausserhalb dieser Datei "
                        + "und werden nie geloggt.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 95,
                        HideDefaultButton = true,
                        CustomDrawer = DrawTwitchAccount,
                    }
                )
            );

            // Key Overlay with Order 94, directly under the account row, because DrawOverlayStatus
            // depends on that sign-in.
            OverlayStatus = cfg.Bind(
                "2 - Twitch",
                "Overlay",
                false,
                new ConfigDescription(
                    "The shop as an overlay on your video, through the Twitch extension. Nothing to "
                    + "fill in: activate the extension on your channel, and the mod reports by itself "
                    + "once a viewer opens it. / Der Shop als Overlay ueber deinem Video, ueber die "
                    + "Twitch-Erweiterung. Hier ist nichts einzutragen: Erweiterung auf dem Kanal "
                    + "aktivieren, den Rest macht die Mod von selbst, sobald ein Zuschauer sie oeffnet.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 94,
                        HideDefaultButton = true,
                        CustomDrawer = DrawOverlayStatus,
                    }
                )
            );

            // Read by NormalizedChannel only while no connected account overrides it. Nothing here
            // writes the account's login back into this entry.
            Channel = cfg.Bind(
                "2 - Twitch",
                "Channel",
                "",
                new ConfigDescription(
                    "Which Twitch channel to read, without the leading hash. Only used while you are "
                        + "NOT signed in above - once you sign in, your own channel is filled in here and "
                        + "used instead. Empty and signed out means display-only: no connection is opened "
                        + "and you just see the names other players hand out. / Welcher Twitch-Kanal "
                        + "mitgelesen wird, ohne Raute. Wird nur genutzt, solange du oben NICHT angemeldet "
                        + "bist - nach dem Anmelden wird hier dein eigener Kanal eingetragen und verwendet. "
                        + "Leer und abgemeldet heisst nur anzeigen: es wird keine Verbindung aufgebaut und "
                        + "du siehst nur die Namen, die andere Spieler vergeben.",
                    null,
                    new ConfigurationManagerAttributes { Order = 90 }
                )
            );

            // Default Game. The Language handler in Bind keeps Texts.Setting in step with this
            // value.
            Language = cfg.Bind(
                "2 - Twitch",
                "Language",
                ModLanguage.Game,
                new ConfigDescription(
                    "Language of everything the mod says - the feed and its answers in chat. Game "
                        + "follows Valheim: German gets German, everything else English. Viewers are "
                        + "understood in both languages either way. / Sprache von allem, was die Mod "
                        + "sagt - Feed und Antworten im Chat. Game richtet sich nach Valheim: Deutsch "
                        + "bekommt Deutsch, alles andere Englisch. Zuschauer werden unabhaengig davon in "
                        + "beiden Sprachen verstanden.",
                    null,
                    new ConfigurationManagerAttributes { Order = 85 }
                )
            );

            // IsAdvanced hides this row unless the manager's advanced view is on.
            AnnounceOnConnect = cfg.Bind(
                "2 - Twitch",
                "AnnounceOnConnect",
                true,
                new ConfigDescription(
                    "Say hello in your chat once after connecting, so your viewers know the mod is "
                        + "running and how to take part. Needs you to be signed in. / Nach dem Verbinden "
                        + "einmal in deinem Chat Bescheid sagen, damit deine Zuschauer wissen, dass die "
                        + "Mod laeuft und wie sie mitmachen. Setzt voraus, dass du angemeldet bist.",
                    null,
                    new ConfigurationManagerAttributes { Order = 80, IsAdvanced = true }
                )
            );
            // Chat message to a viewer when their creature dies.
            AnnounceDeaths = cfg.Bind(
                "2 - Twitch",
                "AnnounceDeaths",
                true,
                new ConfigDescription(
                    "Tell a viewer in chat when their creature dies, so they notice without watching "
                        + "the overlay. Only for your own channel, and only while you are signed in. / "
                        + "Einem Zuschauer im Chat Bescheid sagen, wenn seine Kreatur stirbt - damit er es "
                        + "mitbekommt, ohne auf das Overlay zu schauen. Nur fuer deinen eigenen Kanal, und "
                        + "nur solange du angemeldet bist.",
                    null,
                    new ConfigurationManagerAttributes { Order = 75 }
                )
            );
            // Chat messages around waiting for a free creature.
            AnnounceWaiting = cfg.Bind(
                "2 - Twitch",
                "AnnounceWaiting",
                true,
                new ConfigDescription(
                    "Tell a viewer in chat when no creature is free for them, and again once one is. "
                        + "Only said to people who actually had to wait a few seconds - a viewer served "
                        + "right away hears nothing. / Einem Zuschauer im Chat sagen, wenn gerade keine "
                        + "Kreatur frei ist - und noch einmal, sobald eine da ist. Nur an die, die wirklich "
                        + "ein paar Sekunden warten mussten; wer sofort eine bekommt, hoert nichts.",
                    null,
                    new ConfigurationManagerAttributes { Order = 74 }
                )
            );
            // Range 0 to 600. 0 lets a command answer the same viewer every time, subject only to
            // the global budget its description mentions.
            CommandCooldownSeconds = cfg.Bind(
                "2 - Twitch",
                "CommandCooldownSeconds",
                30,
                new ConfigDescription(
                    "How long a viewer waits before the same command answers them again. A global budget "
                        + "limits the total either way, because Twitch does. / Wie lange ein Zuschauer "
                        + "warten muss, bis derselbe Befehl ihm wieder antwortet. Ein globales Budget "
                        + "begrenzt die Gesamtmenge ohnehin, weil Twitch das tut.",
                    new AcceptableValueRange<int>(0, 600),
                    new ConfigurationManagerAttributes { Order = 60, IsAdvanced = true }
                )
            );

            // Default FirstMessage. CooldownSeconds governs AnyMessage, and Command is read only
            // in Command mode.
            Trigger = cfg.Bind(
                "3 - Trigger",
                "TriggerMode",
                TriggerMode.FirstMessage,
                new ConfigDescription(
                    "AnyMessage: every message, rate limited by CooldownSeconds. FirstMessage: only a "
                        + "chatter's first message per game session. Command: only messages starting with "
                        + "the Command below. / AnyMessage: jede Nachricht, begrenzt durch CooldownSeconds. "
                        + "FirstMessage: nur die erste Nachricht pro Chatter und Spielsitzung. Command: nur "
                        + "Nachrichten, die mit dem Befehl unten beginnen.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Compared case-insensitively according to its description. It is separate from the
            // fixed viewer commands.
            Command = cfg.Bind(
                "3 - Trigger",
                "Command",
                "!viking",
                new ConfigDescription(
                    "Chat command for TriggerMode = Command. Case insensitive. Has nothing to do with "
                        + "the viewer commands like !soul, which are fixed. / Chat-Befehl fuer "
                        + "TriggerMode = Command. Gross- und Kleinschreibung egal. Hat nichts mit den "
                        + "Zuschauer-Befehlen wie !seele zu tun, die fest eingebaut sind.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Restricts creatures to privileged chatters.
            OnlySubsAndVips = cfg.Bind(
                "3 - Trigger",
                "OnlySubsAndVips",
                false,
                new ConfigDescription(
                    "Only subscribers, VIPs, moderators, the broadcaster and Twitch staff get a "
                        + "creature. / Nur Subscriber, VIPs, Moderatoren, der Broadcaster und Twitch-Staff "
                        + "bekommen eine Kreatur.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Per-chatter gap between assignment attempts, 0 to 3600 seconds.
            CooldownSeconds = cfg.Bind(
                "3 - Trigger",
                "CooldownSeconds",
                60,
                new ConfigDescription(
                    "Per-chatter cooldown between two assignment attempts. / Wartezeit pro Chatter "
                        + "zwischen zwei Vergabeversuchen.",
                    new AcceptableValueRange<int>(0, 3600),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Delay after a creature's death before its viewer can get a new one, 0 to 3600
            // seconds. It applies under FirstMessage too.
            RebirthCooldownSeconds = cfg.Bind(
                "3 - Trigger",
                "RebirthCooldownSeconds",
                60,
                new ConfigDescription(
                    "After a viewer's creature dies, how long before they can be given a new one. Their "
                        + "next message after that wins them a body again, even under FirstMessage - the "
                        + "rule is one creature at a time, not one per stream. / Nachdem die Kreatur eines "
                        + "Zuschauers gestorben ist: wie lange, bis er eine neue bekommen kann. Seine "
                        + "naechste Nachricht danach verschafft ihm wieder einen Koerper, auch bei "
                        + "FirstMessage - die Regel ist eine Kreatur gleichzeitig, nicht eine pro Stream.",
                    new AcceptableValueRange<int>(0, 3600),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // The default lists common chat bot logins. The comparison against it is
            // case-insensitive through IgnoredUserSet.
            IgnoredUsers = cfg.Bind(
                "3 - Trigger",
                "IgnoredUsers",
                "nightbot,streamelements,streamlabs,moobot,fossabot",
                new ConfigDescription(
                    "Comma separated logins that are ignored completely. / Kommagetrennte Loginnamen, "
                        + "die komplett ignoriert werden.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );

            // Search radius around the local player, clamped to 5 to 200 m. No manager attributes
            // are given, so it is always visible.
            Radius = cfg.Bind(
                "4 - Targets",
                "Radius",
                30f,
                new ConfigDescription(
                    "Search radius around the local player, in meters. / Suchradius um den lokalen "
                        + "Spieler, in Metern.",
                    new AcceptableValueRange<float>(5f, 200f)
                )
            );
            // 0 to 400 m against Radius's 5 to 200. With both equal, a soul at the edge would keep
            // switching creatures.
            WanderRadius = cfg.Bind(
                "4 - Targets",
                "WanderRadius",
                100f,
                new ConfigDescription(
                    "Distance at which a soul leaves its creature behind and moves into one near you, so "
                        + "viewers stay where the stream is. 0 turns wandering off. Keep it well above "
                        + "Radius - with both the same, souls would flip back and forth at the edge. / "
                        + "Entfernung, ab der eine Seele ihre Kreatur zuruecklaesst und in eine in deiner "
                        + "Naehe zieht, damit Zuschauer dort sind, wo der Stream ist. 0 schaltet das "
                        + "Wandern ab. Deutlich groesser als Radius lassen - bei gleichen Werten wuerden "
                        + "Seelen am Rand hin und her springen.",
                    new AcceptableValueRange<float>(0f, 400f)
                )
            );
            // Range 0 to 60 minutes.
            SameSpeciesMinutes = cfg.Bind(
                "4 - Targets",
                "SameSpeciesMinutes",
                5,
                new ConfigDescription(
                    "How long a wandering soul holds out for its own kind of creature before it takes any. 0 means "
                        + "it takes the first one available. / Wie lange eine wandernde Seele auf ihre eigene "
                        + "Kreaturenart wartet, bevor sie jede nimmt. 0 bedeutet, sie nimmt die erstbeste.",
                    new AcceptableValueRange<int>(0, 60)
                )
            );
            // Target filters, each a plain switch with a text description. Bosses are off by
            // default.
            IncludeEnemies = cfg.Bind(
                "4 - Targets",
                "IncludeEnemies",
                true,
                "Name wild and hostile creatures. / Wilde und feindliche Kreaturen benennen."
            );
            IncludeTamed = cfg.Bind(
                "4 - Targets",
                "IncludeTamed",
                true,
                "Name tamed animals. Their player-given name is kept and the viewer name is "
                    + "appended. / Gezaehmte Tiere benennen. Ihr selbst vergebener Name bleibt, der "
                    + "Zuschauername kommt dazu."
            );
            IncludeBosses = cfg.Bind(
                "4 - Targets",
                "IncludeBosses",
                false,
                "Name bosses. / Bosse benennen."
            );
            // Empty by default, so no prefab is excluded. The console command named in its text
            // lists nearby prefab names.
            PrefabBlacklist = cfg.Bind(
                "4 - Targets",
                "PrefabBlacklist",
                "",
                "Creatures that never get a name, by prefab name, comma separated - for example "
                    + "Crow,Seagull,Fish1. The console command 'ae nearby' lists the names around "
                    + "you. / Kreaturen, die nie einen Namen bekommen, als Prefab-Namen, "
                    + "kommagetrennt - z. B. Crow,Seagull,Fish1. Der Konsolenbefehl 'ae nearby' "
                    + "listet die Namen in deiner Naehe auf."
            );

            // The default puts the viewer name in brackets after the creature's own name.
            NameFormat = cfg.Bind(
                "5 - Display",
                "NameFormat",
                "{creature} ({viewer})",
                "Placeholders: {creature} = the normal name, {viewer} = the Twitch name. / Platzhalter: "
                    + "{creature} = der normale Name, {viewer} = der Twitch-Name."
            );
            // Bound under 5 - Display. A change raises DisplayChanged.
            ShowShopSender = cfg.Bind(
                "5 - Display",
                "ShowShopSender",
                true,
                "Write who sent it over a creature somebody bought from the shop, so a troll at your door is never "
                    + "anonymous. A creature carrying a viewer's own name keeps that instead - a soul in the body "
                    + "beats a receipt. / Ueber eine Kreatur, die jemand im Shop gekauft hat, schreiben, wer sie "
                    + "geschickt hat - damit ein Troll vor der Tuer nie anonym ist. Traegt die Kreatur den Namen "
                    + "eines Zuschauers, bleibt dieser stehen: eine Seele im Koerper schlaegt eine Quittung."
            );
            // Also raises DisplayChanged on change, through the handler at the end of Bind.
            ShowEpithets = cfg.Bind(
                "5 - Display",
                "ShowEpithets",
                true,
                "Add the epithet a viewer has earned to their name, the way a Norseman got one: Rabenbart "
                    + "Trollgeboren. Earned from the hall of fame - surviving, hunting, coming back - and it only "
                    + "changes when they die. / Den verdienten Beinamen an den Namen haengen, so wie ein Nordmann "
                    + "zu einem kam: Rabenbart Trollgeboren. Verdient wird er in der Ruhmeshalle - Ueberleben, "
                    + "Jagen, Wiederkommen - und er aendert sich nur beim Tod."
            );
            // Empty text means no colouring. A malformed value is sanitized to empty by
            // RebuildCaches.
            ViewerColor = cfg.Bind(
                "5 - Display",
                "ViewerColor",
                "#FFCB52",
                "Hex colour for the viewer name. The default is a warm yellow, which stays "
                    + "readable against grass and stone and sits next to the orange the game uses "
                    + "elsewhere. Twitch purple (#9146FF) is on brand but hard to read on Valheim's "
                    + "backgrounds. Empty means no colouring. Used for every channel ColorPerChannel "
                    + "does not mention. / Hex-Farbe fuer den Zuschauernamen. Standard ist ein warmes "
                    + "Gelb - lesbar auf Gras und Stein und passend zum Orange, das das Spiel ohnehin "
                    + "verwendet. Twitch-Lila (#9146FF) passt zur Marke, ist auf Valheims Hintergruenden "
                    + "aber schlecht zu lesen. Leer heisst keine Faerbung. Gilt fuer jeden Kanal, der in "
                    + "ColorPerChannel nicht vorkommt."
            );
            // Parsed by ColorSpec.ParseMap into ChannelColors. Channels it does not name get
            // SafeViewerColor.
            ColorPerChannel = cfg.Bind(
                    "5 - Display",
                    "ColorPerChannel",
                    "",
                    "Per-channel colours, so you can tell at a glance which stream a name came from. "
                    + "Format: channel:#colour, comma separated, e.g. meinkanal:#9146FF,frauskanal:#FF69B4. "
                    + "/ Farben pro Kanal, damit man auf einen Blick sieht, aus welchem Stream ein Name "
                    + "stammt. Format: kanal:#farbe, kommagetrennt, z. B. meinkanal:#9146FF,frauskanal:#FF69B4."
                );
            // Plays the creature's alerted sound when a soul moves in.
            SoundOnAssign = cfg.Bind(
                "5 - Display",
                "SoundOnAssign",
                true,
                "Let a creature announce itself when a soul moves in, using its own alerted sound - the growl or "
                    + "snort it makes when it notices you. Played at the creature, so it also tells you where to "
                    + "look. Every player with this mod who has that creature loaded hears it, which means everyone "
                    + "close enough to see what happened. / Eine Kreatur sich melden lassen, wenn eine Seele "
                    + "einzieht - mit ihrem eigenen Alarmlaut, also dem, den sie macht, wenn sie dich bemerkt. "
                    + "Erklingt bei der Kreatur, verraet also auch die Richtung. Jeder Spieler mit dieser Mod, der "
                    + "die Kreatur geladen hat, hoert ihn - also alle, die nah genug sind, um zuzusehen."
            );
            // Range 0 to 30 seconds. Sounds arriving inside the gap are skipped, not queued.
            SoundMinGapSeconds = cfg.Bind(
                "5 - Display",
                "SoundMinGapSeconds",
                1.5f,
                new ConfigDescription(
                    "Shortest gap between two assignment sounds on this machine. Events arriving inside the gap are "
                        + "skipped, not queued up - a burst of souls should not turn into a burst of growls seconds "
                        + "later. / Mindestabstand zwischen zwei Uebernahme-Geraeuschen auf diesem Rechner. Ereignisse "
                        + "innerhalb des Abstands werden uebersprungen, nicht nachgeholt - aus mehreren Seelen auf "
                        + "einmal soll nicht Sekunden spaeter ein Knurr-Gewitter werden.",
                    new AcceptableValueRange<float>(0f, 30f),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Range 0 to 60. 0 turns call-outs off.
            CallOutMinutes = cfg.Bind(
                "5 - Display",
                "CallOutMinutes",
                2,
                new ConfigDescription(
                    "How often one of your viewers calls out, using the same voice a creature uses when it notices you. It comes "
                        + "from the creature, so it tells you which way to look - handy when somebody has been standing behind a "
                        + "rock for ten minutes. 0 turns it off, and nothing is heard while no viewer is nearby. / Wie oft sich "
                        + "einer deiner Zuschauer meldet, mit demselben Laut, den eine Kreatur macht, wenn sie dich bemerkt. Er "
                        + "kommt aus der Kreatur, verraet also die Richtung - praktisch, wenn jemand seit zehn Minuten hinter einem "
                        + "Felsen steht. 0 schaltet es ab, und solange kein Zuschauer in der Naehe ist, bleibt es still.",
                    new AcceptableValueRange<int>(0, 60)
                )
            );
            // Order 30. Pins are not written to the save.
            MapPins = cfg.Bind(
                "5 - Display",
                "MapPins",
                true,
                new ConfigDescription(
                    "Mark viewer creatures on the map, with the name at the pin. The pin follows the creature, "
                        + "and nothing is written to your save - the pins are gone when the creature dies, wanders "
                        + "off or unloads. / Zuschauer-Kreaturen auf der Karte markieren, mit dem Namen am Marker. "
                        + "Der Marker folgt der Kreatur, und in deinen Spielstand wird nichts geschrieben - die "
                        + "Marker verschwinden, wenn die Kreatur stirbt, davonzieht oder entladen wird.",
                    null,
                    new ConfigurationManagerAttributes { Order = 30 }
                )
            );
            // Range 1 to 200. Advanced only.
            MapPinLimit = cfg.Bind(
                "5 - Display",
                "MapPinLimit",
                20,
                new ConfigDescription(
                    "At most this many pins at once. A busy stream would otherwise bury the map under its own "
                        + "audience. / Hoechstens so viele Marker gleichzeitig. Ein voller Stream wuerde die Karte "
                        + "sonst unter seinem eigenen Publikum begraben.",
                    new AcceptableValueRange<int>(1, 200),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );

            // Bound last among the directly declared entries but filed under 2 - Twitch by its
            // section name.
            ReminderMinutes = cfg.Bind(
                "2 - Twitch",
                "ReminderMinutes",
                15,
                new ConfigDescription(
                    "How often to remind chat that the mod is running and which commands exist. Most viewers arrive "
                        + "in the middle of a stream and never saw the message from when it connected. 0 turns it off. "
                        + "/ Wie oft der Chat daran erinnert wird, dass die Mod laeuft und welche Befehle es gibt. Die "
                        + "meisten Zuschauer kommen mitten im Stream dazu und haben die Meldung von der Verbindung nie "
                        + "gesehen. 0 schaltet es ab.",
                    new AcceptableValueRange<int>(0, 240)
                )
            );

            // BindFeed also wires the ResetCreatures handler, so it must come after ResetCreatures
            // is bound above. BindShop depends on ShopCatalog.Actions for its per-action keys.
            BindFeed(cfg);
            BindPoints(cfg);
            // BindShop ends by calling BindWorldEvents and BindShopActions. It fills sections 8
            // through 11.
            BindShop(cfg);
            BindRaven(cfg);
            BindVote(cfg);

            // Last, after everything that is still in use has been bound.
            DropStaleEntries(cfg);

            // Builds the parsed sets and colour map from the values just loaded, then raises
            // DisplayChanged once for any listeners already attached.
            RebuildCaches();
            // The four text entries behind the caches rebuild everything on change. Each rebuild
            // also raises DisplayChanged.
            IgnoredUsers.SettingChanged += (s, e) => RebuildCaches();
            PrefabBlacklist.SettingChanged += (s, e) => RebuildCaches();
            ViewerColor.SettingChanged += (s, e) => RebuildCaches();
            ColorPerChannel.SettingChanged += (s, e) => RebuildCaches();
            // Display-only entries have nothing to parse, so they only trigger a redraw.
            NameFormat.SettingChanged += (s, e) => RaiseDisplayChanged();
            ShowEpithets.SettingChanged += (s, e) => RaiseDisplayChanged();
            ShowShopSender.SettingChanged += (s, e) => RaiseDisplayChanged();
            // Texts.Setting is assigned before the redraw event, so listeners rendering text
            // already pick up the new language.
            Language.SettingChanged += (s, e) => {
                Texts.Setting = Language.Value;
                RaiseDisplayChanged();
            };
            // Enabled only redraws here. Other consumers read its Value directly.
            Enabled.SettingChanged += (s, e) => RaiseDisplayChanged();
        }

        /// <summary>
        /// Every entry here lives in section 7 - Points. Its key Enabled does not collide with
        /// other Enabled keys, because BepInEx identifies entries by section and key together.
        /// </summary>
        private static void BindPoints(ConfigFile cfg)
        {
            // Plain description text, so no range and no Order.
            PointsEnabled = cfg.Bind(
                "7 - Points",
                "Enabled",
                true,
                "Let viewers earn Valheim Points for watching and writing. Needs a Twitch sign-in, because "
                    + "the mod has to be able to answer in chat. / Zuschauer Valheim-Punkte fuer Zuschauen und "
                    + "Schreiben verdienen lassen. Braucht eine Twitch-Anmeldung, weil die Mod im Chat antworten muss."
            );
            OnlyWhenLive = cfg.Bind(
                "7 - Points",
                "OnlyWhenLive",
                true,
                "Only earn points while the channel is actually live. Off means points also accumulate during "
                    + "testing, which is handy but rewards nobody for being an audience. / Punkte nur verdienen, "
                    + "solange der Kanal wirklich live ist. Aus heisst, dass auch beim Testen Punkte anfallen - "
                    + "praktisch, belohnt aber niemanden fuers Zuschauen."
            );
            // Range 0 to 1000 per interval.
            PresencePoints = cfg.Bind(
                "7 - Points",
                "PresencePoints",
                10,
                new ConfigDescription(
                    "Points for being present, paid once per PresenceIntervalMinutes. This is the main way to "
                        + "earn: it rewards watching rather than talking. / Punkte fuers Dabeisein, einmal pro "
                        + "PresenceIntervalMinutes. Das ist der Hauptweg: belohnt wird Zuschauen, nicht Reden.",
                    new AcceptableValueRange<int>(0, 1000)
                )
            );
            // Range 1 to 120, so the interval can never be zero.
            PresenceIntervalMinutes = cfg.Bind(
                "7 - Points",
                "PresenceIntervalMinutes",
                5,
                new ConfigDescription(
                    "How often presence is paid. The first sighting pays nothing - it starts the clock, so "
                        + "nobody earns by appearing for a second. / Wie oft Anwesenheit bezahlt wird. Die erste "
                        + "Sichtung zahlt nichts, sie startet nur die Uhr - damit niemand durch kurzes Auftauchen verdient.",
                    new AcceptableValueRange<int>(1, 120)
                )
            );
            // Range 0 to 1000. Mod commands do not count, per its description.
            ChatBonusPoints = cfg.Bind(
                "7 - Points",
                "ChatBonusPoints",
                5,
                new ConfigDescription(
                    "Extra points for writing something. Mod commands do not count, otherwise asking for your "
                        + "balance would be the cheapest way to raise it. / Zusatzpunkte fuers Schreiben. "
                        + "Mod-Befehle zaehlen nicht - sonst waere die Frage nach dem Punktestand der "
                        + "billigste Weg, ihn zu erhoehen.",
                    new AcceptableValueRange<int>(0, 1000)
                )
            );
            // Per-viewer gap between chat bonuses, 0 to 240 minutes.
            ChatBonusCooldownMinutes = cfg.Bind(
                "7 - Points",
                "ChatBonusCooldownMinutes",
                10,
                new ConfigDescription(
                    "Shortest gap between two chat bonuses for the same viewer, so a wall of messages is "
                        + "worth no more than one. / Mindestabstand zwischen zwei Chat-Boni desselben Zuschauers, "
                        + "damit eine Textwand nicht mehr wert ist als eine Nachricht.",
                    new AcceptableValueRange<int>(0, 240)
                )
            );
            // Range 0 to 100000.
            PointsPerFollow = cfg.Bind(
                "7 - Points",
                "PointsPerFollow",
                150,
                new ConfigDescription(
                    "Points for a new follower. Roughly an hour of watching. / Punkte fuer einen neuen Follower. "
                        + "Etwa eine Stunde Zuschauen.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            // Prime is paid as tier 1. Each tier has its own 0 to 100000 range.
            PointsPerSubTier1 = cfg.Bind(
                "7 - Points",
                "PointsPerSubTier1",
                500,
                new ConfigDescription(
                    "Points for a subscription or renewal at tier 1. Prime counts as tier 1. / Punkte fuer ein "
                        + "Abo oder eine Verlaengerung auf Stufe 1. Prime zaehlt als Stufe 1.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            PointsPerSubTier2 = cfg.Bind(
                "7 - Points",
                "PointsPerSubTier2",
                1000,
                new ConfigDescription(
                    "Points for a tier 2 subscription. / Punkte fuer ein Abo auf Stufe 2.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            PointsPerSubTier3 = cfg.Bind(
                "7 - Points",
                "PointsPerSubTier3",
                2500,
                new ConfigDescription(
                    "Points for a tier 3 subscription. / Punkte fuer ein Abo auf Stufe 3.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            // Range 0 to 1000 points per bit.
            PointsPerBit = cfg.Bind(
                "7 - Points",
                "PointsPerBit",
                1,
                new ConfigDescription(
                    "Points per bit, so 100 bits are 100 points. / Punkte pro Bit, 100 Bits sind also 100 "
                        + "Punkte.",
                    new AcceptableValueRange<int>(0, 1000)
                )
            );
            // Range 0 to 10000 per raider.
            PointsPerRaider = cfg.Bind(
                "7 - Points",
                "PointsPerRaider",
                10,
                new ConfigDescription(
                    "Points the raiding streamer gets per viewer they brought. / Punkte, die der raidende "
                        + "Streamer pro mitgebrachtem Zuschauer bekommt.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            // Range 0 to 1000000.
            PointsPerRaidCap = cfg.Bind(
                "7 - Points",
                "PointsPerRaidCap",
                2000,
                new ConfigDescription(
                    "The most a single raid can be worth, however large it was. / Hoechstwert eines einzelnen "
                        + "Raids, egal wie gross er war.",
                    new AcceptableValueRange<int>(0, 1000000)
                )
            );
            // Default off.
            BroadcasterEarns = cfg.Bind(
                "7 - Points",
                "BroadcasterEarns",
                false,
                "Let the channel owner earn points too. Off by default - there is nobody to cheat, but a streamer "
                    + "at the top of their own list is noise. / Den Kanalinhaber ebenfalls Punkte verdienen lassen. "
                    + "Standardmaessig aus - es gibt niemanden zu betruegen, aber ein Streamer an der Spitze seiner "
                    + "eigenen Liste ist nur Rauschen."
            );
            // Range 1 to 240 minutes. Advanced only.
            PresenceWindowMinutes = cfg.Bind(
                "7 - Points",
                "PresenceWindowMinutes",
                15,
                new ConfigDescription(
                    "Fallback definition of 'present' when the mod cannot see lurkers: wrote within this many "
                        + "minutes. Used only while the Twitch sign-in lacks the lurker permission - reconnect once "
                        + "under 2 - Twitch to grant it. / Ersatzdefinition von 'anwesend', wenn die Mod keine "
                        + "stillen Zuschauer sehen kann: hat innerhalb dieser Minuten geschrieben. Gilt nur, solange "
                        + "der Twitch-Anmeldung die Berechtigung dafuer fehlt - dafuer einmal unter 2 - Twitch neu verbinden.",
                    new AcceptableValueRange<int>(1, 240),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
            // Bounty switch, a plain bool.
            BountyEnabled = cfg.Bind(
                "7 - Points",
                "BountyEnabled",
                true,
                "Put a standing bounty on your own head. Whoever is behind the creature that kills you collects "
                    + "it - the viewer whose name it carries, or the viewer who bought it. / Ein stehendes "
                    + "Kopfgeld auf deinen eigenen Kopf. Wer hinter der Kreatur steckt, die dich erledigt, "
                    + "kassiert es - der Zuschauer, dessen Name sie traegt, oder wer sie gekauft hat."
            );
            // Range 0 to 100000. 0 disables payouts just as the switch does.
            BountyPoints = cfg.Bind(
                "7 - Points",
                "BountyPoints",
                100,
                new ConfigDescription(
                    "What the bounty pays. 0 switches it off as surely as the toggle does. / Was das Kopfgeld "
                        + "zahlt. 0 schaltet es genauso sicher aus wie der Schalter.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            // Range 0 to 1440 minutes. 0 lets every kill pay.
            BountyCooldownMinutes = cfg.Bind(
                "7 - Points",
                "BountyCooldownMinutes",
                5,
                new ConfigDescription(
                    "Shortest gap between two bounties for the same viewer. Stops a bought troll camping your "
                        + "gravestone from paying out three times. 0 allows every kill. / Mindestabstand zwischen "
                        + "zwei Kopfgeldern desselben Zuschauers. Verhindert, dass ein gekaufter Troll auf deinem "
                        + "Grabstein dreimal kassiert. 0 erlaubt jeden Tod.",
                    new AcceptableValueRange<int>(0, 1440)
                )
            );
            // Range 0 to 3650 days. Viewers holding points are always kept. Advanced only.
            ForgetAfterDays = cfg.Bind(
                "7 - Points",
                "ForgetAfterDays",
                30,
                new ConfigDescription(
                    "Forget viewers who have no points and have not been seen for this many days. Anyone "
                        + "holding points is kept forever - those were earned. 0 forgets nobody. / Zuschauer "
                        + "vergessen, die keine Punkte haben und so lange nicht gesehen wurden. Wer Punkte hat, "
                        + "bleibt fuer immer - die sind verdient. 0 vergisst niemanden.",
                    new AcceptableValueRange<int>(0, 3650),
                    new ConfigurationManagerAttributes { IsAdvanced = true }
                )
            );
        }

        /// <summary>
        /// Fills 8 - Shop with its global switches and cooldowns, then the world-event entries,
        /// then per-category and per-action entries in sections 9 to 11.
        /// </summary>
        private static void BindShop(ConfigFile cfg)
        {
            // Section 8 - Shop, key Enabled.
            ShopEnabled = cfg.Bind(
                "8 - Shop",
                "Enabled",
                true,
                "Let viewers spend their points on things that happen in your game. Needs Points to be on and a "
                    + "Twitch sign-in, because every purchase is answered in chat. / Zuschauer ihre Punkte fuer "
                    + "Dinge ausgeben lassen, die in deinem Spiel passieren. Braucht aktive Punkte und eine "
                    + "Twitch-Anmeldung, weil jeder Kauf im Chat beantwortet wird."
            );
            // Per-viewer purchase gap, 0 to 3600 seconds.
            ViewerCooldownSeconds = cfg.Bind(
                "8 - Shop",
                "ViewerCooldownSeconds",
                30,
                new ConfigDescription(
                    "How long one viewer must wait between purchases, so a single person cannot drive the whole "
                        + "stream. / Wie lange ein Zuschauer zwischen zwei Kaeufen warten muss, damit nicht eine "
                        + "Person den ganzen Stream steuert.",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );
            // Per-action gap across all buyers, 0 to 3600 seconds.
            ActionCooldownSeconds = cfg.Bind(
                "8 - Shop",
                "ActionCooldownSeconds",
                60,
                new ConfigDescription(
                    "How long before the same action can be bought again by anyone. / Wie lange es dauert, bis "
                        + "dieselbe Aktion wieder gekauft werden kann - von irgendwem.",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );
            // Shared gap for the whole Mischief category, on top of the per-action gap.
            MischiefCooldownSeconds = cfg.Bind(
                "8 - Shop",
                "MischiefCooldownSeconds",
                120,
                new ConfigDescription(
                    "Extra shared cooldown across all of Loki's Mischief. It is the cheapest category and would "
                        + "otherwise crowd everything else out. / Zusaetzliche gemeinsame Wartezeit fuer ganz "
                        + "Lokis Schabernack. Das ist die billigste Kategorie und wuerde sonst alles andere "
                        + "verdraengen.",
                    new AcceptableValueRange<int>(0, 3600)
                )
            );
            // Range 1 to 50, so at least one bought enemy may always exist.
            MaxHostileSpawns = cfg.Bind(
                "8 - Shop",
                "MaxHostileSpawns",
                8,
                new ConfigDescription(
                    "How many bought enemies may be alive at once. / Wie viele gekaufte Gegner gleichzeitig leben duerfen.",
                    new AcceptableValueRange<int>(1, 50)
                )
            );
            // Range 1 to 100, counted apart from hostile spawns.
            MaxHarmlessSpawns = cfg.Bind(
                "8 - Shop",
                "MaxHarmlessSpawns",
                20,
                new ConfigDescription(
                    "How many bought harmless creatures may be alive at once. Counted separately from the "
                        + "hostile ones on purpose: a flock of chickens must not block a boar. / Wie viele "
                        + "gekaufte harmlose Kreaturen gleichzeitig leben duerfen. Absichtlich getrennt gezaehlt: "
                        + "ein Huehnerschwarm darf kein Wildschwein blockieren.",
                    new AcceptableValueRange<int>(1, 100)
                )
            );
            // Range 0 to 240 minutes. 0 never removes a bought creature.
            SpawnLifetimeMinutes = cfg.Bind(
                "8 - Shop",
                "SpawnLifetimeMinutes",
                10,
                new ConfigDescription(
                    "How long a bought creature stays before it is removed again. Creatures still fighting are left "
                        + "alone, and tamed ones are kept for good - if you tamed it, you earned it. 0 never removes "
                        + "anything. / Wie lange eine gekaufte Kreatur bleibt, bevor sie wieder verschwindet. Wer "
                        + "gerade kaempft, wird in Ruhe gelassen, und Gezaehmte bleiben fuer immer - wer zaehmt, hat "
                        + "sie sich verdient. 0 entfernt nie etwas.",
                    new AcceptableValueRange<int>(0, 240)
                )
            );
            // Holds Odin's Wrath back while a boss is alive nearby.
            PauseWrathNearBoss = cfg.Bind(
                "8 - Shop",
                "PauseWrathNearBoss",
                true,
                "Hold back Odin's Wrath while a boss is alive near you. A boss fight is hard enough. / "
                    + "Odins Zorn zurueckhalten, solange ein Boss in deiner Naehe lebt. Ein Bosskampf ist "
                    + "schwer genug."
            );
            // Range 0 to 100 percent. 0 switches the health guard off.
            WrathMinHealthPercent = cfg.Bind(
                "8 - Shop",
                "WrathMinHealthPercent",
                35,
                new ConfigDescription(
                    "Below this much health, Odin's Wrath is held back - as it is while swimming or in the "
                        + "air. Chat buying three boars at 20 percent health is not a joke, it is a tombstone in "
                        + "the mountains. 0 switches the guard off. / Unter so viel Leben wird Odins Zorn "
                        + "zurueckgehalten - ebenso beim Schwimmen und in der Luft. Drei Wildschweine bei 20 "
                        + "Prozent Leben sind kein Witz, sondern ein Grabstein im Gebirge. 0 schaltet die "
                        + "Sperre ab.",
                    new AcceptableValueRange<int>(0, 100)
                )
            );
            // Key ShowInFeed, see FeedShowShopActions.
            FeedShowShopActions = cfg.Bind(
                "8 - Shop",
                "ShowInFeed",
                true,
                "Report purchases in the on-screen feed, the same way names and deaths are reported. / "
                    + "Kaeufe im Feed melden, genau wie Namen und Todesfaelle."
            );

            // World-event entries go into the same 8 - Shop section before the per-action ones are
            // created.
            BindWorldEvents(cfg);
            // Builds the category and per-action entries from ShopCatalog.
            BindShopActions(cfg);
        }

        /// <summary>
        /// Binds both 13 - Chronicle and 12 - Hugin. Within Chronicle, the Orders place the stone
        /// settings first (100 to 70), then key, input, size and text (60 to 54), then distance and
        /// look (50 to 43).
        /// </summary>
        private static void BindRaven(ConfigFile cfg)
        {
            // Order 100 keeps the hall of fame switch at the top of its section.
            RecordsEnabled = cfg.Bind("13 - Chronicle", "Enabled", true,
                new ConfigDescription(
                    "Keep a hall of fame: who survived longest, who killed you most often, who has "
                        + "spent the most time as a creature. Saved per channel. / Eine Ruhmeshalle fuehren: "
                        + "wer am laengsten ueberlebt hat, wer dich am oefsten erwischt hat, wer die meiste "
                        + "Zeit Kreatur war. Pro Kanal gespeichert.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));
            // Key BuildableStone.
            StoneEnabled = cfg.Bind("13 - Chronicle", "BuildableStone", true,
                new ConfigDescription(
                    "Add a chronicle stone to the hammer's build menu. Walk up to it and read. / "
                        + "Einen Chronik-Stein ins Baumenue des Hammers legen. Hingehen und lesen.",
                    null, new ConfigurationManagerAttributes { Order = 90 }));
            // Range 1 to 999 stones.
            StoneCost = cfg.Bind("13 - Chronicle", "StoneCost", 10,
                new ConfigDescription(
                    "How many stones it costs to build. / Wie viele Steine der Bau kostet.",
                    new AcceptableValueRange<int>(1, 999),
                    new ConfigurationManagerAttributes { Order = 80 }));
            // The default is guard_stone. The description says a change applies on the next world
            // load. Advanced only.
            StoneBasePrefab = cfg.Bind("13 - Chronicle", "BasePrefab", "guard_stone",
                new ConfigDescription(
                    "Which of Valheim's own objects the stone looks like. The mod has no model of its own, so "
                        + "this is the whole of its appearance. guard_stone is the warding rune stone, sign a "
                        + "wooden board, itemstand a small pedestal. Takes effect on the next world load. / "
                        + "Wie welchem Objekt aus Valheim der Stein aussieht. Die Mod bringt kein eigenes "
                        + "Modell mit, das hier ist also sein ganzes Aussehen. guard_stone ist der "
                        + "Schutzwall-Runenstein, sign ein Holzschild, itemstand ein kleiner Sockel. Wirkt "
                        + "beim naechsten Laden der Welt.",
                    null, new ConfigurationManagerAttributes { Order = 70, IsAdvanced = true }));
            // Range 0.5 to 2.
            BoardFontScale = cfg.Bind("13 - Chronicle", "BoardFontScale", 1f,
                new ConfigDescription(
                    "Text size on the tablet, as a multiple. The base size follows the screen height, so this is "
                        + "for taste rather than for resolution. / Textgroesse auf der Tafel, als Vielfaches. Die "
                        + "Grundgroesse richtet sich nach der Bildhoehe - das hier ist Geschmack, nicht Aufloesung.",
                    new AcceptableValueRange<float>(0.5f, 2f),
                    new ConfigurationManagerAttributes { Order = 55 }));
            // Order 58, just under BoardKey at 60.
            BoardTakesInput = cfg.Bind("13 - Chronicle", "TakesInput", true,
                new ConfigDescription(
                    "Free the cursor while the tablet is open, the way the inventory does, so it can be scrolled with "
                        + "the mouse. Your character stands still meanwhile. Off means no cursor and the game keeps "
                        + "running - then walking away closes the tablet. / Den Mauszeiger freigeben, solange die "
                        + "Tafel offen ist, wie beim Inventar - dann laesst sie sich mit der Maus scrollen. Deine "
                        + "Figur steht so lange still. Aus heisst kein Zeiger und das Spiel laeuft weiter; dann "
                        + "schliesst Weggehen die Tafel.",
                    null, new ConfigurationManagerAttributes { Order = 58 }));
            // Range 3 to 25 names per list.
            BoardRows = cfg.Bind("13 - Chronicle", "Rows", 5,
                new ConfigDescription(
                    "How many names each list shows. Five fits on screen without scrolling at most "
                        + "resolutions; more is more to read and more to scroll. / Wie viele Namen jede "
                        + "Liste zeigt. Fuenf passen bei den meisten Aufloesungen ohne Blaettern aufs "
                        + "Bild, mehr heisst mehr lesen und mehr blaettern.",
                    new AcceptableValueRange<int>(3, 25),
                    new ConfigurationManagerAttributes { Order = 54 }));
            // Range 1 to 20 m.
            BoardCloseDistance = cfg.Bind("13 - Chronicle", "CloseDistance", 4.5f,
                new ConfigDescription(
                    "How far you may step from the tablet before it closes itself. Never less than the reach you "
                        + "opened it with, whatever is set here. / Wie weit du dich von der Tafel entfernen darfst, "
                        + "bevor sie sich schliesst. Nie weniger als die Reichweite, mit der du sie geoeffnet hast, "
                        + "egal was hier steht.",
                    new AcceptableValueRange<float>(1f, 20f),
                    new ConfigurationManagerAttributes { Order = 50 }));
            // Falls back to a plain dark panel when the game image cannot be found.
            BoardGameBackground = cfg.Bind("13 - Chronicle", "GameBackground", true,
                new ConfigDescription(
                    "Use Valheim's own panel image behind the tablet, so it looks like part of the game. Falls back "
                        + "to a plain dark panel if it cannot be found. / Valheims eigenes Fensterbild hinter der "
                        + "Tafel verwenden, damit sie wie ein Teil des Spiels aussieht. Faellt auf eine schlichte "
                        + "dunkle Flaeche zurueck, wenn es nicht gefunden wird.",
                    null, new ConfigurationManagerAttributes { Order = 45 }));
            // Range 0 to 1, default 0.25.
            BoardSaturation = cfg.Bind("13 - Chronicle", "Saturation", 0.25f,
                new ConfigDescription(
                    "How much of the plank's own colour is kept. Measured side by side on one screen, the bare "
                        + "sprite sits at a red-to-blue ratio of 2.2 while the crafting window is at 1.1 - all but "
                        + "neutral. 1 leaves the wood orange, 0 makes it grey. / Wie viel von der Eigenfarbe der "
                        + "Bohle bleibt. Nebeneinander auf einem Bildschirm gemessen liegt das nackte Bild bei einem "
                        + "Rot-zu-Blau von 2,2, das Herstellungsfenster bei 1,1 - also fast neutral. 1 laesst das "
                        + "Holz orange, 0 macht es grau.",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { Order = 44 }));
            // Range 0 to 1, default 0.63. 0 leaves the bare plank.
            BoardDarkness = cfg.Bind("13 - Chronicle", "Darkness", 0.63f,
                new ConfigDescription(
                    "How far the panel is darkened, the way Valheim darkens its own windows: a second black copy of "
                        + "the same image over the first. In the inventory those layers sit at roughly half. 0 "
                        + "leaves the bare plank. / Wie stark die Tafel abgedunkelt wird, so wie Valheim seine eigenen "
                        + "Fenster abdunkelt: eine zweite, schwarze Kopie desselben Bildes darueber. Im Inventar "
                        + "liegen diese Schichten bei etwa der Haelfte. 0 laesst die nackte Bohle.",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { Order = 43 }));
            // Range 0.5 to 1.6. Order 57 places it between TakesInput and BoardFontScale.
            BoardScale = cfg.Bind("13 - Chronicle", "Scale", 1f,
                new ConfigDescription(
                    "Overall size of the tablet, as a multiple. / Gesamtgroesse der Tafel, als Vielfaches.",
                    new AcceptableValueRange<float>(0.5f, 1.6f),
                    new ConfigurationManagerAttributes { Order = 57 }));
            // Empty text picks the crafting window's panel. Shares Order 44 with Saturation.
            // Advanced only.
            BoardBackgroundSprite = cfg.Bind("13 - Chronicle", "BackgroundSprite", "",
                new ConfigDescription(
                    "Name of the game sprite to use behind the tablet. Empty picks the crafting window's wooden "
                        + "panel. Run 'ae records sprites' in the console (F5) to see what is available. / Name "
                        + "des Spiel-Sprites hinter der Tafel. Leer nimmt das Holzfenster des Herstellungsmenues. "
                        + "'ae records sprites' in der Konsole (F5) zeigt, was es gibt.",
                    null, new ConfigurationManagerAttributes { Order = 44, IsAdvanced = true }));
            // Default F7. The fully qualified name avoids clashing with another KeyboardShortcut
            // type.
            BoardKey = cfg.Bind("13 - Chronicle", "BoardKey",
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.F7),
                new ConfigDescription(
                    "Opens the hall of fame without walking to the stone. / Oeffnet die Ruhmeshalle, ohne zum Stein zu laufen.",
                    null, new ConfigurationManagerAttributes { Order = 60 }));
            // Hugin section. Enabled at Order 100, then one switch per event type in descending
            // Order.
            RavenEnabled = cfg.Bind("12 - Hugin", "Enabled", true,
                new ConfigDescription(
                    "Let Hugin fly in and announce what happens on Twitch. Works even with the game's tutorials switched off. / "
                        + "Hugin heranfliegen lassen und melden, was auf Twitch passiert. Funktioniert auch bei abgeschalteten Tutorials.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));
            RavenOnSubscription = cfg.Bind("12 - Hugin", "OnSubscription", true,
                new ConfigDescription("Announce subscriptions and renewals. / Abos und Verlaengerungen melden.",
                    null, new ConfigurationManagerAttributes { Order = 90 }));
            // Gift batches are announced once with their total.
            RavenOnGift = cfg.Bind("12 - Hugin", "OnGift", true,
                new ConfigDescription("Announce gifted subscriptions. A batch is announced once, with its total, rather than once per gift. / "
                    + "Verschenkte Abos melden. Ein Schwung wird einmal mit seiner Gesamtzahl gemeldet und nicht einmal pro Geschenk.",
                    null, new ConfigurationManagerAttributes { Order = 80 }));
            RavenOnRaid = cfg.Bind("12 - Hugin", "OnRaid", true,
                new ConfigDescription("Announce incoming raids. / Eingehende Raids melden.",
                    null, new ConfigurationManagerAttributes { Order = 70 }));
            RavenOnCheer = cfg.Bind("12 - Hugin", "OnCheer", true,
                new ConfigDescription("Announce bits. / Bits melden.",
                    null, new ConfigurationManagerAttributes { Order = 60 }));
            // Follows are polled about every half minute, not pushed over chat.
            RavenOnFollow = cfg.Bind("12 - Hugin", "OnFollow", true,
                new ConfigDescription("Announce new followers. Checked every half minute rather than reported the instant it happens - "
                    + "Twitch does not put follows on the chat connection. / Neue Follower melden. Wird halbminuetlich nachgesehen "
                    + "statt sofort gemeldet - Twitch schickt Follows nicht ueber die Chat-Verbindung.",
                    null, new ConfigurationManagerAttributes { Order = 55 }));
            // Range 1 to 100000. The default of 100 keeps single-bit cheers quiet.
            RavenMinimumBits = cfg.Bind("12 - Hugin", "MinimumBits", 100,
                new ConfigDescription("Bits below this go unannounced. One bit is a thank-you, a thousand is an event, and where the line falls is yours. / "
                    + "Weniger Bits als das werden nicht gemeldet. Ein Bit ist ein Dankeschoen, tausend sind ein Ereignis - "
                    + "wo die Grenze liegt, entscheidest du.",
                    new AcceptableValueRange<int>(1, 100000),
                    new ConfigurationManagerAttributes { Order = 50 }));
            // Range 0 to 300 seconds. Advanced only.
            RavenGapSeconds = cfg.Bind("12 - Hugin", "GapSeconds", 15,
                new ConfigDescription("Shortest time between two announcements. What arrives inside it is dropped, not queued: a raven still working through a gift "
                    + "bomb from five minutes ago is worse than having missed it. / Kuerzester Abstand zwischen zwei "
                    + "Meldungen. Was dazwischen ankommt, faellt weg statt sich anzustauen - ein Rabe, der noch den Abo-Regen von "
                    + "vor fuenf Minuten abarbeitet, ist schlimmer als eine verpasste Meldung.",
                    new AcceptableValueRange<int>(0, 300),
                    new ConfigurationManagerAttributes { Order = 40, IsAdvanced = true }));
        }

        /// <summary>
        /// 14 - Vote with no manager attributes, so the manager's default ordering applies.
        /// </summary>
        private static void BindVote(ConfigFile cfg)
        {
            // Plain description text.
            VoteEnabled = cfg.Bind("14 - Vote", "Enabled", true,
                "Ask the chat to choose. Every so often three things appear on screen and everybody has half a minute to write A, B "
                    + "or C. Voting is free - that is the point. / Den Chat entscheiden lassen. Ab und zu erscheinen drei Dinge auf "
                    + "dem Bildschirm und alle haben eine halbe Minute, um A, B oder C zu schreiben. Abstimmen kostet nichts - das ist "
                    + "der Sinn der Sache.");
            // Range 5 to 240 minutes.
            VoteIntervalMinutes = cfg.Bind("14 - Vote", "IntervalMinutes", 30,
                new ConfigDescription("How long between two rounds. Long enough that it stays an event. / Wie lange zwischen zwei Runden. Lang genug, dass es ein Ereignis bleibt.",
                    new AcceptableValueRange<int>(5, 240)));
            // Range 10 to 120 seconds.
            VoteSeconds = cfg.Bind("14 - Vote", "Seconds", 30,
                new ConfigDescription("How long a round stays open. / Wie lange eine Runde offen bleibt.",
                    new AcceptableValueRange<int>(10, 120)));
            // Range 0 to 100000. 0 lifts the ceiling.
            VoteMaxPrice = cfg.Bind("14 - Vote", "MaxPrice", 250,
                new ConfigDescription("The most expensive thing a vote may hand out. Anything dearer stays in the shop, where somebody has to pay for it. 0 lifts the ceiling entirely. / "
                    + "Das Teuerste, das eine Abstimmung verschenken darf. Alles daruber bleibt im Shop, wo jemand dafuer bezahlen muss. 0 hebt die Grenze ganz auf.",
                    new AcceptableValueRange<int>(0, 100000)));
            // The round is held back rather than dropped.
            VotePauseAtBoss = cfg.Bind("14 - Vote", "PauseAtBoss", true,
                "Hold rounds back during a boss fight, and while you are dead. The round is not lost, it waits. / Runden "
                    + "waehrend eines Bosskampfes zurueckhalten, und solange du tot bist. Die Runde ist nicht verloren, sie wartet.");
            // Range 0.5 to 2.
            VoteScale = cfg.Bind("14 - Vote", "Scale", 1f,
                new ConfigDescription("Size of the panel on the right. / Groesse des Panels am rechten Rand.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            // Range 0 to 1, default 0.5, roughly mid-screen.
            VoteHeight = cfg.Bind("14 - Vote", "Height", 0.5f,
                new ConfigDescription("Where the panel sits vertically: 0 is the top of the screen, 1 the bottom. / Wo das Panel senkrecht sitzt: 0 ist oben, 1 unten.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Writes into 8 - Shop alongside the shop settings bound just before it.
        /// </summary>
        private static void BindWorldEvents(ConfigFile cfg)
        {
            // Matters only on the host when another streamer is in the world.
            AllowOtherChannels = cfg.Bind(
                "8 - Shop",
                "AllowOtherChannels",
                true,
                "Only matters when you host and somebody else in your world also streams: whether their viewers may "
                    + "start world events here. A raid hits everyone, including you. / Zaehlt nur, wenn du hostest und "
                    + "jemand anderes in deiner Welt ebenfalls streamt: ob dessen Zuschauer hier Welt-Ereignisse "
                    + "ausloesen duerfen. Ein Ueberfall trifft alle, auch dich."
            );
            // Range 0 to 7200 seconds, counted world-wide by the host.
            WorldEventCooldownSeconds = cfg.Bind(
                "8 - Shop",
                "WorldEventCooldownSeconds",
                600,
                new ConfigDescription(
                    "Shortest gap between two world events, counted by the host for the whole world rather than "
                        + "per channel - two streamers must not be able to stack raids. / Mindestabstand zwischen "
                        + "zwei Welt-Ereignissen. Der Host zaehlt ihn fuer die ganze Welt statt pro Kanal - zwei "
                        + "Streamer sollen Ueberfaelle nicht stapeln koennen.",
                    new AcceptableValueRange<int>(0, 7200)
                )
            );
            // Default Gentle. Plain description text.
            RaidDifficultySetting = cfg.Bind(
                "8 - Shop",
                "RaidDifficulty",
                RaidDifficulty.Gentle,
                "Which raid a purchase starts. Gentle picks one boss tier below what your world has beaten, Matched "
                    + "picks at your level, Anything picks freely from everything unlocked. The list itself is read from "
                    + "the game, so a Valheim update brings new raids along by itself. / Welchen Ueberfall ein Kauf "
                    + "startet. Gentle waehlt eine Boss-Stufe unter dem Stand deiner Welt, Matched auf deiner Hoehe, "
                    + "Anything frei aus allem Freigeschalteten. Die Liste selbst liest die Mod aus dem Spiel, ein "
                    + "Valheim-Update bringt neue Ueberfaelle also von allein mit."
            );
            // Range 0 to 600. 0 runs the raid to its full length. Already spawned creatures stay.
            RaidSeconds = cfg.Bind(
                "8 - Shop",
                "RaidSeconds",
                60,
                new ConfigDescription(
                    "End a bought raid after this long. What a raid really costs you is not the single creature but "
                        + "that reinforcements keep arriving for two minutes, so this is the main difficulty dial. What "
                        + "has already spawned stays. 0 lets it run its full length. / Einen gekauften Ueberfall nach "
                        + "dieser Zeit beenden. Hart macht einen Ueberfall nicht der einzelne Gegner, sondern dass zwei "
                        + "Minuten lang nachgeschoben wird - das ist also der eigentliche Schwierigkeitsregler. Was schon "
                        + "da ist, bleibt. 0 laesst ihn vollstaendig durchlaufen.",
                    new AcceptableValueRange<int>(0, 600)
                )
            );
        }

        /// <summary>
        /// Rebuilds the three lookup tables from ShopCategory and ShopCatalog.Actions. Category
        /// switches go in first under prefixed keys, then each action's Enabled, Price and, where
        /// it has one, Amount entry.
        /// </summary>
        private static void BindShopActions(ConfigFile cfg)
        {
            // Clearing first keeps keys from a previous run from surviving into this one.
            ShopEnabledEntries.Clear();
            ShopPriceEntries.Clear();
            ShopAmountEntries.Clear();

            // Each category gets an Enabled key in its section. Any category other than Wrath or
            // Mischief lands in 9 - Odins Blessing.
            foreach (ShopCategory category in Enum.GetValues(typeof(ShopCategory)))
            {
                // Stored under a prefixed key, so it cannot clash with an action id in the same
                // dictionary unless an id starts with that prefix.
                ShopEnabledEntries[CategoryKey(category)] = cfg.Bind(
                    SectionFor(category),
                    "Enabled",
                    true,
                    "Offer this whole category. Off hides every action in it from the shop listing. / "
                        + "Diese ganze Kategorie anbieten. Aus versteckt jede Aktion darin auch aus der Liste."
                );
            }

            // One pass per catalog action. Keys are the action id plus a suffix, so ids must be
            // unique within a section to get separate entries.
            foreach (ActionDefinition action in ShopCatalog.Actions)
            {
                string section = SectionFor(action.Category);
                // Joins all command aliases for the descriptions. For example, an action answering
                // to two commands yields both separated by " / ".
                string commandsText = string.Join(" / ", action.Commands);
                // BossTier.None means no boss gate. Any other tier is inserted by its enum name
                // into both language halves.
                string unlockText = action.UnlockedAt == BossTier.None
                    ? " Available from the start. / Von Anfang an verfuegbar."
                    : " Unlocked once the world has beaten " + action.UnlockedAt + ". / "
                        + "Freigeschaltet, sobald die Welt " + action.UnlockedAt + " besiegt hat.";

                // Per-action switch, default true. ShopActionEnabled reads it by action.Id.
                ShopEnabledEntries[action.Id] = cfg.Bind(
                    section,
                    action.Id + ".Enabled",
                    true,
                    "Offer " + commandsText + " in the shop. / " + commandsText
                        + " im Laden anbieten." + unlockText
                );
                // The default comes from the catalog, clamped to 0 to 100000.
                ShopPriceEntries[action.Id] = cfg.Bind(
                    section,
                    action.Id + ".Price",
                    action.DefaultPrice,
                    new ConfigDescription(
                        "What " + commandsText + " costs in Valheim Points. / Was " + commandsText
                            + " in Valheim-Punkten kostet.",
                        new AcceptableValueRange<int>(0, 100000)
                    )
                );
                // Only actions flagged HasAmount get an Amount entry. ShopAmount falls back to
                // DefaultAmount for the rest.
                if (action.HasAmount)
                {
                    // Range 1 to 100, so an amount entry never asks for zero.
                    ShopAmountEntries[action.Id] = cfg.Bind(
                        section,
                        action.Id + ".Amount",
                        action.DefaultAmount,
                        new ConfigDescription(
                            "How many " + commandsText + " delivers. / Wie viele " + commandsText
                                + " liefert.",
                            new AcceptableValueRange<int>(1, 100)
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Maps a category to its numbered section. Wrath gives 10 - Odins Wrath, Mischief gives 11
        /// - Lokis Mischief, and every other value gives 9 - Odins Blessing.
        /// </summary>
        private static string SectionFor(ShopCategory category)
        {
            switch (category)
            {
                case ShopCategory.Wrath:
                    return "10 - Odins Wrath";
                case ShopCategory.Mischief:
                    return "11 - Lokis Mischief";
                default:
                    return "9 - Odins Blessing";
            }
        }

        /// <summary>
        /// Prefixes the enum name. Mischief, for example, becomes CATEGORY:Mischief.
        /// </summary>
        private static string CategoryKey(ShopCategory category)
        {
            return "CATEGORY:" + category.ToString();
        }

        /// <summary>
        /// Returns true when no entry exists yet, so categories count as offered before
        /// BindShopActions has run. Otherwise it returns the switch's value.
        /// </summary>
        public static bool ShopCategoryEnabled(ShopCategory category)
        {
            ConfigEntry<bool> entry;
            return !ShopEnabledEntries.TryGetValue(CategoryKey(category), out entry) || entry.Value;
        }

        /// <summary>
        /// Consults only the action's own switch. The category switch is read separately through
        /// ShopCategoryEnabled.
        /// </summary>
        public static bool ShopActionEnabled(ActionDefinition action)
        {
            // A null action counts as not offered.
            if (action == null)
            {
                return false;
            }
            ConfigEntry<bool> entry;
            // Like the category check, a missing entry counts as enabled.
            return !ShopEnabledEntries.TryGetValue(action.Id, out entry) || entry.Value;
        }

        /// <summary>
        /// Price lookup by action id.
        /// </summary>
        public static int ShopPrice(ActionDefinition action)
        {
            if (action == null)
            {
                // 0 for a null action.
                return 0;
            }
            ConfigEntry<int> entry;
            // Falls back to the catalog default when the action has no bound entry.
            return ShopPriceEntries.TryGetValue(action.Id, out entry) ? entry.Value : action.DefaultPrice;
        }

        /// <summary>
        /// Amount lookup by action id.
        /// </summary>
        public static int ShopAmount(ActionDefinition action)
        {
            if (action == null)
            {
                // 0 for a null action.
                return 0;
            }
            ConfigEntry<int> entry;
            // Actions without HasAmount never get an entry, so they always return DefaultAmount.
            return ShopAmountEntries.TryGetValue(action.Id, out entry) ? entry.Value : action.DefaultAmount;
        }

        /// <summary>
        /// Binds all 6 - Feed entries, lifts the old pixel offsets out of the file, then wires
        /// redraw handlers and the two one-shot toggles, Preview animation and ResetCreatures.
        /// </summary>
        private static void BindFeed(ConfigFile cfg)
        {
            // Order 100 puts Preview first in the feed section. A change raises DisplayChanged.
            FeedPreview = cfg.Bind(
                "6 - Feed",
                "Preview",
                false,
                new ConfigDescription(
                    "Shows example lines so you can adjust position and look. They do not fade out and are "
                        + "never sent to other players. Resets to off when you start the game or enter a "
                        + "world. / Zeigt Beispielzeilen an, damit du Position und Aussehen einstellen "
                        + "kannst. Sie blenden nicht aus und werden nie an andere Spieler gesendet. Wird "
                        + "beim Spielstart und beim Betreten einer Welt automatisch abgeschaltet.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100 }
                )
            );

            // One-shot: DrawPreviewAnimationButton replaces the checkbox, and the handler below
            // resets the value if it is set any other way.
            FeedPreviewAnimation = cfg.Bind(
                "6 - Feed",
                "PreviewAnimation",
                false,
                new ConfigDescription(
                    "Plays three test events one after another with their normal lifetime, so you "
                    + "can see the fade out and the lines sliding up. Switches itself off again. / "
                    + "Spielt drei Testereignisse nacheinander mit normaler Lebensdauer ab, damit du "
                    + "das Ausblenden und das Nachrutschen siehst. Schaltet sich danach von selbst wieder aus.",
                    null,
                    new ConfigurationManagerAttributes { Order = 99, HideDefaultButton = true,
                        CustomDrawer = DrawPreviewAnimationButton }
                )
            );

            // Order 88.
            FeedShowSoulCount = cfg.Bind(
                "6 - Feed",
                "ShowSoulCount",
                true,
                new ConfigDescription(
                    "Shows a line with how many souls are in creatures and how many are waiting for "
                        + "one. Sits at the outer edge of the feed and stays put while the event lines "
                        + "come and go. / Zeigt eine Zeile mit der Anzahl der Seelen in Kreaturen und "
                        + "der Wartenden. Sitzt an der Aussenkante des Feeds und bleibt stehen, "
                        + "waehrend die Ereigniszeilen kommen und gehen.",
                    null,
                    new ConfigurationManagerAttributes { Order = 88 }
                )
            );

            // Order 90, just under Preview and PreviewAnimation.
            FeedEnabled = cfg.Bind(
                "6 - Feed",
                "Enabled",
                true,
                new ConfigDescription(
                    "Shows the event feed on screen. / Zeigt den Ereignis-Feed auf dem Bildschirm an.",
                    null,
                    new ConfigurationManagerAttributes { Order = 90 }
                )
            );
            // Orders 80 and 79 keep the two event-line switches together.
            FeedShowNameAssigned = cfg.Bind(
                "6 - Feed",
                "ShowNameAssigned",
                true,
                new ConfigDescription(
                    "Add a line when a chatter gets a creature. / Zeile anzeigen, wenn ein Chatter "
                        + "eine Kreatur bekommt.",
                    null,
                    new ConfigurationManagerAttributes { Order = 80 }
                )
            );
            FeedShowCreatureKilled = cfg.Bind(
                "6 - Feed",
                "ShowCreatureKilled",
                true,
                new ConfigDescription(
                    "Add a line when a named creature dies. / Zeile anzeigen, wenn eine benannte "
                        + "Kreatur stirbt.",
                    null,
                    new ConfigurationManagerAttributes { Order = 79 }
                )
            );
            // Default All. Advanced only.
            FeedScopeSetting = cfg.Bind(
                "6 - Feed",
                "Scope",
                FeedScope.All,
                new ConfigDescription(
                    "All: show events from every streamer in the group. OwnOnly: show only events from "
                        + "your own channel - if you have no channel set, that means none at all. / All: "
                        + "Ereignisse aller Streamer in der Gruppe anzeigen. OwnOnly: nur Ereignisse aus "
                        + "dem eigenen Kanal - ohne eingetragenen Kanal also gar keine.",
                    null,
                    new ConfigurationManagerAttributes { Order = 85, IsAdvanced = true }
                )
            );
            // Default TopRight.
            FeedAnchorPosition = cfg.Bind(
                "6 - Feed",
                "Anchor",
                FeedAnchor.TopRight,
                new ConfigDescription(
                    "Screen corner the feed is attached to. / Bildschirmecke, an der der Feed haengt.",
                    null,
                    new ConfigurationManagerAttributes { Order = 60 }
                )
            );
            // The old pixel offsets (OffsetX/OffsetY) are read and taken out of the file here. They are
            // kept rather than discarded and converted to percentages once the screen size is known -
            // see MigratePendingPositions.
            _pendingPixelsX = TakePixels(cfg, "6 - Feed", "OffsetX");
            // Old keys are read before the new ones are bound, and each read removes its key, so
            // the file ends up carrying only PositionX and PositionY.
            _pendingPixelsY = TakePixels(cfg, "6 - Feed", "OffsetY");
            // Default 4 percent sideways. DrawPercent shows it as a slider with its value.
            FeedPositionX = cfg.Bind(
                "6 - Feed",
                "PositionX",
                4f,
                new ConfigDescription(
                    "Distance from that corner, sideways, as a percentage of the screen. 0 sits flush "
                        + "against the edge. / Abstand von dieser Ecke zur Seite, in Prozent der "
                        + "Bildschirmbreite. 0 heisst buendig am Rand.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 59, CustomDrawer = DrawPercent }
                )
            );
            // Default 60 percent down or up from the anchored corner.
            FeedPositionY = cfg.Bind(
                "6 - Feed",
                "PositionY",
                60f,
                new ConfigDescription(
                    "Distance from that corner, up or down, as a percentage of the screen height. / "
                        + "Abstand von dieser Ecke nach oben oder unten, in Prozent der Bildschirmhoehe.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 58, CustomDrawer = DrawPercent }
                )
            );
            // Range 80 to 1600 pixels.
            FeedWidth = cfg.Bind(
                "6 - Feed",
                "Width",
                520,
                new ConfigDescription(
                    "Width of a line before it wraps, in pixels. / Breite einer Zeile bis zum Umbruch, in "
                        + "Pixeln.",
                    new AcceptableValueRange<int>(80, 1600),
                    new ConfigurationManagerAttributes { Order = 57 }
                )
            );
            // Range 8 to 72.
            FeedFontSize = cfg.Bind(
                "6 - Feed",
                "FontSize",
                22,
                new ConfigDescription(
                    "Font size of the feed. / Schriftgroesse des Feeds.",
                    new AcceptableValueRange<int>(8, 72),
                    new ConfigurationManagerAttributes { Order = 50 }
                )
            );
            // Viewer names keep their channel colour.
            FeedTextColor = cfg.Bind(
                "6 - Feed",
                "TextColor",
                "#FFFFFF",
                new ConfigDescription(
                    "Colour of the normal text. The viewer name keeps its channel colour. / Farbe des "
                        + "normalen Texts. Der Zuschauername behaelt seine Kanalfarbe.",
                    null,
                    new ConfigurationManagerAttributes { Order = 49 }
                )
            );
            // Order 48.
            FeedShadow = cfg.Bind(
                "6 - Feed",
                "Shadow",
                true,
                new ConfigDescription(
                    "Draws a dark shadow behind the text so it stays readable on bright scenery. / "
                        + "Zeichnet einen dunklen Schatten hinter den Text, damit er auf hellem Hintergrund "
                        + "lesbar bleibt.",
                    null,
                    new ConfigurationManagerAttributes { Order = 48 }
                )
            );
            // Falls back to the built-in font when no game font is usable. Advanced only.
            FeedUseGameFont = cfg.Bind(
                "6 - Feed",
                "UseGameFont",
                true,
                new ConfigDescription(
                    "Try to draw the feed with one of the game's own fonts instead of the plain "
                        + "built-in one. Falls back silently if none is usable - Valheim's UI is "
                        + "TextMeshPro, which does not always expose a font this can use. Run the console "
                        + "command 'ae fonts' to see what was found. / Versucht, den Feed mit einer "
                        + "Schrift des Spiels zu zeichnen statt mit der schlichten Standardschrift. "
                        + "Faellt stillschweigend zurueck, wenn keine brauchbar ist - Valheims UI ist "
                        + "TextMeshPro und gibt nicht immer eine passende Schrift her. Der Konsolenbefehl "
                        + "'ae fonts' zeigt, was gefunden wurde.",
                    null,
                    new ConfigurationManagerAttributes { Order = 47, IsAdvanced = true }
                )
            );
            // Empty text picks a font automatically. Advanced only.
            FeedGameFontName = cfg.Bind(
                "6 - Feed",
                "GameFontName",
                "",
                new ConfigDescription(
                    "Name of the font to use, from 'ae fonts'. Empty picks automatically. / Name der "
                        + "gewuenschten Schrift, siehe 'ae fonts'. Leer waehlt automatisch.",
                    null,
                    new ConfigurationManagerAttributes { Order = 46, IsAdvanced = true }
                )
            );
            // Range 1 to 20 lines.
            FeedMaxEntries = cfg.Bind(
                "6 - Feed",
                "MaxEntries",
                5,
                new ConfigDescription(
                    "How many lines are shown at once. / Wie viele Zeilen gleichzeitig angezeigt werden.",
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { Order = 40 }
                )
            );
            // Range 1 to 120 seconds, fade included.
            FeedLifetimeSeconds = cfg.Bind(
                "6 - Feed",
                "LifetimeSeconds",
                20f,
                new ConfigDescription(
                    "How long a line stays on screen, including the fade. / Wie lange eine Zeile stehen "
                        + "bleibt, samt Ausblenden.",
                    new AcceptableValueRange<float>(1f, 120f),
                    new ConfigurationManagerAttributes { Order = 39 }
                )
            );
            // Range 0 to 10 seconds.
            FeedFadeSeconds = cfg.Bind(
                "6 - Feed",
                "FadeSeconds",
                1.5f,
                new ConfigDescription(
                    "Length of the fade out at the end of the lifetime. 0 makes lines vanish instantly. "
                        + "/ Dauer des Ausblendens am Ende der Lebensdauer. 0 laesst Zeilen sofort verschwinden.",
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes { Order = 38 }
                )
            );

            // These entries redraw the feed on change. Nothing has to be re-parsed for them.
            FeedTextColor.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedFontSize.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedAnchorPosition.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedWidth.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedPreview.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedUseGameFont.SettingChanged += (s, e) => RaiseDisplayChanged();
            FeedGameFontName.SettingChanged += (s, e) => RaiseDisplayChanged();
            // Turns the bool into a button press. Setting it true fires the request, then writes
            // false.
            FeedPreviewAnimation.SettingChanged += (s, e) =>
            {
                // Also absorbs the event raised by the false write below, so the request is fired
                // once per press.
                if (!FeedPreviewAnimation.Value)
                {
                    return;
                }
                // A bound entry knows nothing about the feed, so this is the only way to reach it: the setting acts as the button, so no extra row and no extra widget.
                RaisePreviewAnimationRequested();
                // Writing false re-enters this handler, which returns at the check above.
                FeedPreviewAnimation.Value = false;
            };
            // Same one-shot pattern: act on true, then write false.
            ResetCreatures.SettingChanged += (s, e) =>
            {
                // Ignores the event caused by writing false below.
                if (!ResetCreatures.Value)
                {
                    return;
                }
                // Handed to the plugin, then reset - a one shot button nobody has to come back and turn off.
                var plugin = AllfathersEyePlugin.Instance;
                // Without a plugin instance nothing is reset, but the switch is still cleared.
                if (plugin != null)
                {
                    int refused;
                    // The skipped count is not reported from this path. DrawResetButton is the
                    // path that shows a result.
                    plugin.ResetCreatures(out refused);
                }
                // Re-enters the handler, which returns at the false check.
                ResetCreatures.Value = false;
            };
        }

        /// <summary>
        /// Draws the Twitch sign-in state and its buttons in place of a checkbox.
        /// </summary>
        private static void DrawTwitchAccount(ConfigEntryBase entry)
        {
            // Called by the manager on every GUI pass, so the auth object is fetched fresh each
            // time.
            var auth = AuthAccessor != null ? AuthAccessor() : null;
            if (auth == null)
            {
                // Bound before the plugin has reached its own Awake - see AuthAccessor.
                GUILayout.Label("Starting... / Startet...");
                return;
            }

            // State and detail are read once per pass, so the branches below draw one consistent
            // snapshot.
            AuthState state = auth.State;
            string detail = auth.StatusDetail;

            // Everything below stacks vertically inside the row.
            GUILayout.BeginVertical();

            switch (state)
            {
                // An empty login falls back to labels without a name.
                case AuthState.Connected:
                    GUILayout.Label(
                        auth.Login.Length > 0
                            ? "Connected as " + auth.Login + " / Verbunden als " + auth.Login
                            : "Connected / Verbunden"
                    );
                    GUILayout.Label(
                        auth.Login.Length > 0
                            ? "Reading #" + auth.Login + ", and allowed to write there. / Liest #" + auth.Login
                                + " mit und darf dort schreiben."
                            : "Reading chat, and allowed to write. / Liest den Chat mit und darf schreiben."
                    );
                    // A token saved before points existed is silently missing the lurker permission, and the server then refuses the call with a reason nobody reads. Saying so beside the account status is the only place a viewer looks.
                    if (!auth.HasScope(TwitchAuth.ChattersScope))
                    {
                        // Shown only while the sign-in lacks ChattersScope. Reconnecting requests
                        // a new token.
                        GUILayout.Label(
                            "This sign-in is older than the viewer-points feature, so silent viewers cannot be "
                                + "seen and earn nothing. Disconnect and connect again to fix it. / Diese "
                                + "Anmeldung ist aelter als die Zuschauerpunkte - stille Zuschauer koennen nicht "
                                + "erkannt werden und verdienen nichts. Einmal trennen und neu verbinden behebt das."
                        );
                    }
                    // The button reacts only on the pass where it is clicked.
                    if (GUILayout.Button("Disconnect / Trennen"))
                    {
                        auth.Disconnect();
                    }
                    break;

                // Device-code flow: the page address and the code come from auth.
                case AuthState.WaitingForUser:
                    GUILayout.Label("Waiting for confirmation... / Warte auf Bestaetigung...");
                    GUILayout.Label("1) Open / oeffne: " + auth.VerificationUri);
                    // The code follows in a text field whose returned text is dropped, so every
                    // pass re-shows auth.UserCode whatever is typed into it.
                    GUILayout.Label("2) Enter this code / diesen Code eingeben:");
                    // A text field rather than a Label, so the code can be selected and copied; a Label cannot be.
                    GUILayout.TextField(auth.UserCode);
                    GUILayout.Label(
                        "Do not show this code or that page on stream - the address bar contains the code too! /"
                            + " Diesen Code und diese Seite nicht im Stream zeigen - die Adresszeile enthaelt den Code ebenfalls!"
                    );
                    // Reopens the verification page in the system's default handler.
                    if (GUILayout.Button("Open page again / Seite erneut oeffnen"))
                    {
                        Application.OpenURL(auth.VerificationUri);
                    }
                    // Cancel hands control back to auth, which chooses the next state.
                    if (GUILayout.Button("Cancel / Abbrechen"))
                    {
                        auth.CancelPending();
                    }
                    break;

                // Shows auth's detail text if there is any, otherwise a generic label.
                case AuthState.Requesting:
                    GUILayout.Label(detail.Length > 0 ? detail : "Contacting Twitch... / Kontaktiere Twitch...");
                    break;

                // Unknown states are drawn like NotConnected, with a Connect button.
                case AuthState.NotConnected:
                default:
                    if (detail.Length > 0)
                    {
                        GUILayout.Label(detail);
                    }
                    else
                    {
                        GUILayout.Label("Not connected / Nicht verbunden");
                    }
                    GUILayout.Label(
                        "Names are still handed out - the Channel below is read anonymously. Signing in "
                            + "only adds writing in your own chat. / Namen werden trotzdem vergeben - der "
                            + "Kanal unten wird anonym mitgelesen. Das Anmelden erlaubt zusaetzlich das "
                            + "Schreiben im eigenen Chat."
                    );
                    // BeginConnect starts the sign-in. Later passes then draw whichever state auth
                    // reports.
                    if (GUILayout.Button("Connect Twitch / Mit Twitch verbinden"))
                    {
                        auth.BeginConnect();
                    }
                    break;
            }

            // Closes the vertical group opened above.
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Reports the overlay as the first matching case: shop off, not signed in, no connection,
        /// watched, or ready.
        /// </summary>
        private static void DrawOverlayStatus(ConfigEntryBase entry)
        {
            // Both accessors may be missing or return null. The checks below treat either case as
            // absent.
            OverlaySync sync = OverlayAccessor != null ? OverlayAccessor() : null;
            TwitchAuth auth = AuthAccessor != null ? AuthAccessor() : null;

            GUILayout.BeginVertical();
            // The shop precondition is checked first, so with Points or Shop off the sign-in state
            // is never mentioned.
            if (!PointsEnabled.Value || !ShopEnabled.Value)
            {
                GUILayout.Label("Off: there is no shop to show. Switch Points and Shop on. / Aus: es "
                    + "gibt keinen Shop zu zeigen. Punkte und Shop einschalten.");
            }
            else if (auth == null || auth.UserId.Length == 0)
            {
                // An empty UserId counts as signed out, even with an auth object present.
                GUILayout.Label("Off: sign in above first - the overlay belongs to your own channel. / "
                    + "Aus: erst oben anmelden - das Overlay gehoert zu deinem eigenen Kanal.");
            }
            else if (sync == null || !sync.IsConnected)
            {
                // A missing sync object and a disconnected one get the same message.
                GUILayout.Label("Cannot be reached. Without the extension on your channel this stays "
                    + "so, and that is fine - nothing else depends on it. / Nicht erreichbar. Ohne die "
                    + "Erweiterung auf deinem Kanal bleibt das so, und das ist in Ordnung - nichts "
                    + "anderes haengt daran.");
            }
            else if (sync.IsWatched)
            {
                // Active means a viewer currently has the shop open.
                GUILayout.Label("Active: somebody has the shop open on your stream. / Aktiv: jemand "
                    + "hat den Shop in deinem Stream offen.");
            }
            else
            {
                // Connected but unwatched: nothing is sent.
                GUILayout.Label("Ready: nobody is looking at the shop, so nothing is being sent. / "
                    + "Bereit: niemand schaut auf den Shop, also wird nichts gesendet.");
            }
            // Links out to the page that explains the overlay.
            if (GUILayout.Button("How it works / Wie es funktioniert"))
            {
                // Application.OpenURL hands the address to the system. The game keeps running.
                Application.OpenURL("https://allfatherseye.example");
            }
            // Pairs with the BeginVertical above.
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Binds each stale key once so its stored value is taken up, then removes it, and saves the file only if something was removed.
        /// </summary>
        public static void DropStaleEntries(ConfigFile cfg)
        {
            // Set if any removal succeeds. It decides whether the file is saved at the end.
            bool changed = false;
            // StaleEntries is a flat list of section/key pairs, so it is read two items at a time
            // and must keep an even length.
            for (int i = 0; i < StaleEntries.Length; i += 2)
            {
                var definition = new ConfigDefinition(StaleEntries[i], StaleEntries[i + 1]);
                // Binding as a string accepts whatever text is stored. This turns the leftover
                // value into a live entry, which Remove can then take out so it is not written
                // back on save.
                cfg.Bind(definition, "", null);
                // Remove reports whether the definition was present. Any true sets changed.
                changed |= cfg.Remove(definition);
            }
            if (changed)
            {
                // Saves once, after all removals, rather than once per key.
                cfg.Save();
            }
        }

        /// <summary>
        /// Reads one old pixel key and takes it out of the file at once. Returns -1 when it was not there.
        /// </summary>
        private static int TakePixels(ConfigFile cfg, string section, string key)
        {
            // Section and key of one old pixel offset.
            var definition = new ConfigDefinition(section, key);
            // Default -1, so a missing key yields -1, the same marker the pending fields use for
            // none.
            ConfigEntry<int> entry = cfg.Bind(definition, -1, null);
            int value = entry.Value;
            // Removed right after reading. The removal reaches disk on the next save of the file.
            cfg.Remove(definition);
            return value;
        }

        /// <summary>
        /// Converts the old pixel offsets to percentages. Separate from Bind because it needs the screen size; waits until the screen is at least 640x480.
        /// </summary>
        public static void MigratePendingPositions()
        {
            // Nothing pending: both markers are negative.
            if (_pendingPixelsX < 0 && _pendingPixelsY < 0)
            {
                return;
            }
            int width = Screen.width;
            int height = Screen.height;
            // Below 640x480 the method returns without clearing the markers, so a later call can
            // try again once the screen is larger.
            if (width < 640 || height < 480)
            {
                return;
            }
            if (_pendingPixelsX >= 0)
            {
                // Converts only the axes that were found. If only OffsetY existed, PositionX keeps
                // its current value.
                FeedPositionX.Value = FeedLayout.PercentOf(_pendingPixelsX, width);
            }
            if (_pendingPixelsY >= 0)
            {
                FeedPositionY.Value = FeedLayout.PercentOf(_pendingPixelsY, height);
            }
            // Cleared only after conversion, so the migration runs at most once.
            _pendingPixelsX = -1;
            _pendingPixelsY = -1;
        }

        /// <summary>
        /// A slider with its value shown beside it in percent.
        /// </summary>
        private static void DrawPercent(ConfigEntryBase entry)
        {
            // Skips drawing for any entry that is not a float.
            var value = entry as ConfigEntry<float>;
            if (value == null)
            {
                return;
            }
            // The slider is fixed to 0 to 100, matching the range the position entries are bound
            // with.
            float next = GUILayout.HorizontalSlider(value.Value, 0f, 100f, GUILayout.ExpandWidth(true));
            // Rounds through FeedLayout.Round, so the value stored is the value shown.
            next = FeedLayout.Round(next);
            // Invariant culture keeps a dot as separator on every system. 60 shows as 60 %, and
            // 12.5 as 12.5 %.
            GUILayout.Label(next.ToString("0.#", CultureInfo.InvariantCulture) + " %", GUILayout.Width(52f));
            // Writes only on passes where the rounded value differs, so an untouched slider does
            // not set the entry every frame.
            if (next != value.Value)
            {
                value.Value = next;
            }
        }

        /// <summary>
        /// Last reset outcome, kept between GUI passes so the message stays under the button after
        /// the click.
        /// </summary>
        private static string _lastResetResult = "";

        /// <summary>
        /// Runs the reset directly, rather than through the ResetCreatures bool, and shows how many
        /// names were cleared and how many were skipped.
        /// </summary>
        private static void DrawResetButton(ConfigEntryBase entry)
        {
            GUILayout.BeginVertical();
            if (GUILayout.Button("Reset all creatures / Alle Kreaturen zuruecksetzen",
                GUILayout.ExpandWidth(true)))
            {
                var plugin = AllfathersEyePlugin.Instance;
                // Before the plugin exists, the click only records a not-ready message.
                if (plugin == null)
                {
                    _lastResetResult = "Not ready. / Noch nicht bereit.";
                }
                else
                {
                    int skipped;
                    // For example, cleared 3 and skipped 1 gives "3 name(s) cleared, 1 belong to
                    // another player", followed by the German half. With skipped 0, the
                    // other-player clause is left out of both halves.
                    int cleared = plugin.ResetCreatures(out skipped);
                    _lastResetResult = cleared + " name(s) cleared"
                        + (skipped > 0 ? ", " + skipped + " belong to another player" : "")
                        + " / " + cleared + " Name(n) entfernt"
                        + (skipped > 0 ? ", " + skipped + " gehoeren einem anderen Spieler" : "");
                }
            }
            // Nothing is shown until the first click.
            if (_lastResetResult.Length > 0)
            {
                GUILayout.Label(_lastResetResult);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Fires the request directly. The entry's value is never touched.
        /// </summary>
        private static void DrawPreviewAnimationButton(ConfigEntryBase entry)
        {
            if (GUILayout.Button("Play test sequence / Testsequenz abspielen", GUILayout.ExpandWidth(true)))
            {
                RaisePreviewAnimationRequested();
            }
        }

        /// <summary>Fired from a bound entry, which knows nothing about the feed - the feed subscribes on its own.</summary>
        public static event Action PreviewAnimationRequested;

        /// <summary>
        /// Shared raise path for the button and for the bool handler in BindFeed.
        /// </summary>
        private static void RaisePreviewAnimationRequested()
        {
            // Copying the delegate first means a listener removed between the check and the call
            // cannot cause a null call.
            Action handler = PreviewAnimationRequested;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Replaces every cache with a new object instead of editing in place. A caller still
        /// holding an old set or map keeps a consistent snapshot.
        /// </summary>
        private static void RebuildCaches()
        {
            // Both lists split the same way: comma separated, trimmed, empty parts dropped,
            // case-insensitive.
            IgnoredUserSet = SplitToSet(IgnoredUsers.Value);
            PrefabBlacklistSet = SplitToSet(PrefabBlacklist.Value);
            // A value that ColorSpec.Sanitize rejects becomes empty, which readers treat as the
            // default.
            SafeViewerColor = ColorSpec.Sanitize(ViewerColor.Value);
            // The channel map is rebuilt from scratch, so channels removed from the text lose
            // their colour.
            ChannelColors = ColorSpec.ParseMap(ColorPerChannel.Value);
            // One redraw after all four caches are current.
            RaiseDisplayChanged();
        }

        /// <summary>Colour to use for one channel: its own entry if there is one, otherwise the default. Never the raw text.</summary>
        public static string ColorForChannel(string channel)
        {
            // Holds the looked-up colour when the channel is in the map.
            string colour;
            // A null or empty channel skips the lookup. An unknown channel also falls back to
            // SafeViewerColor.
            return !string.IsNullOrEmpty(channel) && ChannelColors.TryGetValue(channel, out colour)
                ? colour
                : SafeViewerColor;
        }

        /// <summary>
        /// Same copy-then-call pattern as the preview request, for the display event.
        /// </summary>
        private static void RaiseDisplayChanged()
        {
            Action handler = DisplayChanged;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Builds a case-insensitive set from comma-separated text.
        /// </summary>
        private static HashSet<string> SplitToSet(string csv)
        {
            // Ignoring case means StreamElements and streamelements count as one entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null or empty input returns an empty set, never null.
            if (string.IsNullOrEmpty(csv))
            {
                return set;
            }
            // For example, "a, ,B,b" splits into four parts. The blank part is dropped and B and b
            // collapse, leaving {a, B}.
            foreach (string part in csv.Split(','))
            {
                // Trimming makes "a, b" and "a,b" equal.
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    set.Add(trimmed);
                }
            }
            return set;
        }

        /// <summary>
        /// Starts empty, so reads before Bind find nothing rather than null. RebuildCaches swaps in
        /// the real set.
        /// </summary>
        public static HashSet<string> IgnoredUserSet { get; private set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same empty start for the prefab blacklist.
        /// </summary>
        public static HashSet<string> PrefabBlacklistSet { get; private set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>ViewerColor after ColorSpec.Sanitize - the one copy the feed reads. Empty for a bad value, which means default.</summary>
        public static string SafeViewerColor { get; private set; } = "";

        /// <summary>ColorPerChannel parsed into a lookup table once per change rather than once per entry. Empty when nothing is set, which means every channel uses SafeViewerColor.</summary>
        public static Dictionary<string, string> ChannelColors { get; private set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by action id or category key, compared case-sensitively. BindShopActions clears
        /// and refills all three tables.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> ShopEnabledEntries =
            new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<int>> ShopPriceEntries =
            new Dictionary<string, ConfigEntry<int>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<int>> ShopAmountEntries =
            new Dictionary<string, ConfigEntry<int>>(StringComparer.Ordinal);
    }
}
