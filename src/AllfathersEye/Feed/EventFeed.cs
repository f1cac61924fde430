using System;
using System.Collections.Generic;
using AllfathersEye.Ui;
using UnityEngine;

namespace AllfathersEye.Feed
{
    /// <summary>
    /// The lines in a corner of the screen: who got a creature, whose soul moved,
    /// who died and who killed the streamer. Drawn with IMGUI from the plugin's
    /// OnGUI; every look and every filter is a setting in "6 - Feed".
    /// </summary>
    public sealed class EventFeed
    {
        /// <summary>Apart far enough that each test line's own fade can be told from the next.</summary>
        private const float TestStepSeconds = 1.5f;

        /// <summary>The game loads its fonts after the plugin, so a miss is looked for again.</summary>
        private const float FontRetrySeconds = 2f;

        /// <summary>Valheim's own faces, readable first; anything else must be named in GameFontName.</summary>
        private static readonly string[] ReadableFonts = { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular" };
        private static readonly string[] TitleFonts = { "Norsebold", "Norse" };

        /// <summary>For the preview and the test sequence only; never real viewers.</summary>
        private static readonly string[] ExampleViewers = { "Hrafnhildr", "bjorn_plays", "SigurdTheLoud" };
        private static readonly string[] ExampleCreatures = { "$enemy_greydwarf", "$enemy_boar", "$enemy_troll" };
        private const string ExamplePlayer = "Eirik";

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<Entry> _waiting = new List<Entry>();
        private readonly List<Entry> _shown = new List<Entry>();
        private List<Entry> _preview;
        private Entry _counts;
        private int _named = -1;
        private int _wandering = -1;
        private int _queued = -1;

        private GUIStyle _style;
        private GUIStyle _shadow;
        private Font _font;
        private Font _titleFont;
        private bool _fontsFound;
        private float _nextFontLookAt;
        private float _lastTickAt = -1f;

        /// <summary>One line, its viewer's name still to be coloured in.</summary>
        private sealed class Entry
        {
            public string Template = "";
            public string Viewer = "";
            public string Channel = "";
            public string Rich;
            public float BornAt;
            public float DueAt;
            public bool Lasts;
            public float Y = float.NaN;
            public float TargetY;
            public float Height;
        }

        /// <summary>The readable face for the feed and the panels, or null for the built-in one.</summary>
        public Font ChosenFont
        {
            get { FindFonts(); return _font; }
        }

        /// <summary>The game's title face, or null when there is none: callers then use ChosenFont.</summary>
        public Font ChosenTitleFont
        {
            get { FindFonts(); return _titleFont; }
        }

        /// <summary>Every font loaded right now, one per name, sorted. Never null.</summary>
        public static Font[] AvailableFonts()
        {
            var found = new List<Font>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Font[] loaded = Resources.FindObjectsOfTypeAll<Font>();
            if (loaded != null)
            {
                for (int i = 0; i < loaded.Length; i++)
                {
                    Font font = loaded[i];
                    if (font == null || string.IsNullOrEmpty(font.name) || !names.Add(font.name))
                    {
                        continue;
                    }
                    found.Add(font);
                }
            }
            found.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return found.ToArray();
        }

        /// <summary>A creature's token in the player's language; the token itself when there is none.</summary>
        internal static string CreatureName(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            try
            {
                if (Localization.instance != null)
                {
                    return Localization.instance.Localize(token).RemoveRichTextTags();
                }
            }
            catch
            {
                // The token is the fallback.
            }
            return token;
        }

        /// <summary>An event as it arrived from the network, kept if the settings want it.</summary>
        public void Add(FeedEventKind kind, string viewer, string channel, string creature, string other)
        {
            if (!ModConfig.FeedEnabled.Value || !Shows(kind) || !InScope(channel))
            {
                return;
            }
            Entry entry = Compose(kind, viewer, channel, creature, other);
            entry.BornAt = Time.unscaledTime;
            _entries.Add(entry);
            Trim();
        }

        /// <summary>The status line; rebuilt only when a number changes.</summary>
        public void SetCounts(int named, int wandering, int queued)
        {
            if (named == _named && wandering == _wandering && queued == _queued)
            {
                return;
            }
            _named = named;
            _wandering = wandering;
            _queued = queued;

            // Nothing to count is no reason to keep a line in the corner.
            if (named + wandering + queued <= 0)
            {
                _counts = null;
                return;
            }
            _counts = new Entry
            {
                Template = Texts.Get("feed.souls", "named", named.ToString(), "wandering", wandering.ToString(),
                    "queued", queued.ToString()),
                Lasts = true
            };
        }

        /// <summary>Three example events, one after another, each with the normal lifetime. Local only.</summary>
        public void PlayTestSequence()
        {
            _waiting.Clear();
            string channel = ModConfig.NormalizedChannel;
            float now = Time.unscaledTime;
            FeedEventKind[] kinds = { FeedEventKind.NameAssigned, FeedEventKind.DiedToPlayer, FeedEventKind.PlayerKilled };
            for (int i = 0; i < kinds.Length; i++)
            {
                Entry entry = Compose(kinds[i], ExampleViewers[i], channel, ExampleCreatures[i], ExamplePlayer);
                entry.DueAt = now + i * TestStepSeconds;
                _waiting.Add(entry);
            }
        }

        /// <summary>Drops what is cached from the settings: styles, fonts, colours and the preview.</summary>
        public void InvalidateCache()
        {
            _style = null;
            _shadow = null;
            _fontsFound = false;
            _nextFontLookAt = 0f;
            _preview = null;
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].Rich = null;
            }
        }

        /// <summary>On leaving a world: its events and counts mean nothing in the next one.</summary>
        public void ResetWorldState()
        {
            _entries.Clear();
            _waiting.Clear();
            _counts = null;
            _named = -1;
            _wandering = -1;
            _queued = -1;
        }

        /// <summary>Every frame: lets test events arrive, ages lines out and slides the rest into place.</summary>
        public void Tick()
        {
            float now = Time.unscaledTime;
            float step = _lastTickAt < 0f ? 0f : Mathf.Clamp(now - _lastTickAt, 0f, 0.25f);
            _lastTickAt = now;

            for (int i = 0; i < _waiting.Count; i++)
            {
                if (now < _waiting[i].DueAt)
                {
                    continue;
                }
                Entry entry = _waiting[i];
                _waiting.RemoveAt(i--);
                if (ModConfig.FeedEnabled.Value)
                {
                    entry.BornAt = now;
                    _entries.Add(entry);
                }
            }

            float lifetime = ModConfig.FeedLifetimeSeconds.Value;
            _entries.RemoveAll(entry => now - entry.BornAt >= lifetime);
            Trim();

            // A line eases to its place instead of jumping, so the list is seen to move up.
            float speed = Mathf.Max(ModConfig.FeedFontSize.Value * 6f, 1f);
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                if (!float.IsNaN(entry.Y))
                {
                    float gap = Mathf.Abs(entry.TargetY - entry.Y);
                    entry.Y = Mathf.MoveTowards(entry.Y, entry.TargetY, Mathf.Max(speed, gap * 8f) * step);
                }
            }
        }

        /// <summary>From OnGUI.</summary>
        public void Draw()
        {
            if (!ModConfig.FeedEnabled.Value)
            {
                return;
            }

            _shown.Clear();
            if (ModConfig.FeedPreview.Value)
            {
                _shown.AddRange(Preview());
            }
            _shown.AddRange(_entries);
            int max = ModConfig.FeedMaxEntries.Value;
            if (_shown.Count > max)
            {
                _shown.RemoveRange(0, _shown.Count - max);
            }
            if (_shown.Count == 0 && (_counts == null || !ModConfig.FeedShowSoulCount.Value))
            {
                return;
            }

            EnsureStyles();
            FeedAnchor anchor = ModConfig.FeedAnchorPosition.Value;
            bool fromBottom = anchor == FeedAnchor.BottomLeft || anchor == FeedAnchor.BottomRight;
            bool fromRight = anchor == FeedAnchor.TopRight || anchor == FeedAnchor.BottomRight;
            float width = ModConfig.FeedWidth.Value;
            float x = Screen.width * ModConfig.FeedPositionX.Value / 100f;
            if (fromRight)
            {
                x = Screen.width - x - width;
            }
            float edge = Screen.height * ModConfig.FeedPositionY.Value / 100f;
            if (fromBottom)
            {
                edge = Screen.height - edge;
            }
            float spacing = _style.fontSize * 0.25f;

            // The count line sits at the edge nearest the corner; the events stack away from
            // it, oldest first, so new lines always come in at the bottom.
            Entry counts = ModConfig.FeedShowSoulCount.Value ? _counts : null;
            float height = 0f;
            if (counts != null)
            {
                counts.Height = Measure(counts, width);
                height += counts.Height + spacing;
            }
            for (int i = 0; i < _shown.Count; i++)
            {
                _shown[i].Height = Measure(_shown[i], width);
                height += _shown[i].Height + spacing;
            }
            float y = fromBottom ? edge - height : edge;
            if (counts != null && !fromBottom)
            {
                DrawLine(counts, x, y, width, 1f);
                y += counts.Height + spacing;
            }

            float now = Time.unscaledTime;
            for (int i = 0; i < _shown.Count; i++)
            {
                Entry entry = _shown[i];
                entry.TargetY = y;
                if (float.IsNaN(entry.Y) || entry.Lasts)
                {
                    entry.Y = y;
                }
                DrawLine(entry, x, entry.Y, width, Alpha(entry, now));
                y += entry.Height + spacing;
            }

            if (counts != null && fromBottom)
            {
                DrawLine(counts, x, y, width, 1f);
            }
        }

        private void DrawLine(Entry entry, float x, float y, float width, float alpha)
        {
            if (alpha <= 0f)
            {
                return;
            }
            if (entry.Rich == null)
            {
                entry.Rich = Colour(entry);
            }
            float height = entry.Height;
            Color before = GUI.color;
            GUI.color = new Color(before.r, before.g, before.b, before.a * alpha);
            if (ModConfig.FeedShadow.Value)
            {
                float depth = Mathf.Max(1f, _style.fontSize / 16f);
                GUI.Label(new Rect(x + depth, y + depth, width, height), Plain(entry), _shadow);
            }
            GUI.Label(new Rect(x, y, width, height), entry.Rich, _style);
            GUI.color = before;
        }

        private float Measure(Entry entry, float width)
        {
            return _style.CalcHeight(new GUIContent(Plain(entry)), width);
        }

        /// <summary>Full until the last FadeSeconds of the lifetime, then down to nothing.</summary>
        private static float Alpha(Entry entry, float now)
        {
            if (entry.Lasts)
            {
                return 1f;
            }
            float left = ModConfig.FeedLifetimeSeconds.Value - (now - entry.BornAt);
            float fade = ModConfig.FeedFadeSeconds.Value;
            if (fade <= 0f)
            {
                return left > 0f ? 1f : 0f;
            }
            return Mathf.Clamp01(left / fade);
        }

        private static string Plain(Entry entry)
        {
            return entry.Template.Replace("{viewer}", entry.Viewer);
        }

        /// <summary>The viewer's name in their channel's colour; the rest keeps the text colour.</summary>
        private static string Colour(Entry entry)
        {
            string colour = ModConfig.ColorForChannel(entry.Channel);
            string name = colour.Length > 0 ? "<color=" + colour + ">" + entry.Viewer + "</color>" : entry.Viewer;
            return entry.Template.Replace("{viewer}", name);
        }

        private void Trim()
        {
            int max = ModConfig.FeedMaxEntries.Value;
            if (_entries.Count > max)
            {
                _entries.RemoveRange(0, _entries.Count - max);
            }
        }

        private static bool Shows(FeedEventKind kind)
        {
            if (FeedEventKinds.IsAssignment(kind) || kind == FeedEventKind.SoulMoved)
            {
                return ModConfig.FeedShowNameAssigned.Value;
            }
            if (FeedEventKinds.FreesTheName(kind))
            {
                return ModConfig.FeedShowCreatureKilled.Value;
            }
            if (kind == FeedEventKind.Purchase)
            {
                return ModConfig.FeedShowShopActions.Value;
            }
            return true;
        }

        private static bool InScope(string channel)
        {
            if (ModConfig.FeedScopeSetting.Value != FeedScope.OwnOnly)
            {
                return true;
            }
            string own = ModConfig.NormalizedChannel;
            return own.Length > 0 && string.Equals(own, channel, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sentence for an event, filled in once: a text with variants must not
        /// change its wording from one frame to the next. The viewer stays open, to
        /// be coloured when drawn.
        /// </summary>
        private static Entry Compose(FeedEventKind kind, string viewer, string channel, string creature, string other)
        {
            string action = kind == FeedEventKind.Purchase ? Texts.Get(creature) : "";
            return new Entry
            {
                Template = Texts.Get(KeyOf(kind), "creature", CreatureName(creature), "player", other ?? "",
                    "action", action),
                Viewer = viewer ?? "",
                Channel = channel ?? ""
            };
        }

        private static string KeyOf(FeedEventKind kind)
        {
            switch (kind)
            {
                case FeedEventKind.HarmlessAssigned: return "feed.assigned.harmless";
                case FeedEventKind.TamedAssigned: return "feed.assigned.tamed";
                case FeedEventKind.BossAssigned: return "feed.assigned.boss";
                case FeedEventKind.SoulMoved: return "feed.soul_moved";
                case FeedEventKind.Died: return "feed.died";
                case FeedEventKind.DiedToPlayer: return "feed.died_to_player";
                case FeedEventKind.PlayerKilled: return "feed.player_killed";
                case FeedEventKind.PlayerKilledByShopSpawn: return "feed.player_killed.shop";
                case FeedEventKind.Purchase: return "feed.purchased";
                default: return "feed.assigned";
            }
        }

        /// <summary>Example lines that never fade, built once per display change.</summary>
        private List<Entry> Preview()
        {
            if (_preview != null)
            {
                return _preview;
            }
            string channel = ModConfig.NormalizedChannel;
            _preview = new List<Entry>
            {
                Compose(FeedEventKind.NameAssigned, ExampleViewers[0], channel, ExampleCreatures[0], ""),
                Compose(FeedEventKind.DiedToPlayer, ExampleViewers[1], channel, ExampleCreatures[1], ExamplePlayer),
                Compose(FeedEventKind.PlayerKilled, ExampleViewers[2], channel, ExampleCreatures[2], ExamplePlayer)
            };
            for (int i = 0; i < _preview.Count; i++)
            {
                _preview[i].Lasts = true;
            }
            return _preview;
        }

        private void EnsureStyles()
        {
            FindFonts();
            if (_style != null)
            {
                return;
            }

            Color ink;
            if (!ColorUtility.TryParseHtmlString(ColorSpec.Sanitize(ModConfig.FeedTextColor.Value), out ink))
            {
                ink = Color.white;
            }
            FeedAnchor anchor = ModConfig.FeedAnchorPosition.Value;
            bool fromRight = anchor == FeedAnchor.TopRight || anchor == FeedAnchor.BottomRight;

            _style = PanelText.Styled(_font, ModConfig.FeedFontSize.Value, PanelText.Ui(ink));
            _style.richText = true;
            _style.wordWrap = true;
            _style.alignment = fromRight ? TextAnchor.UpperRight : TextAnchor.UpperLeft;

            _shadow = new GUIStyle(_style);
            _shadow.richText = false;
            _shadow.normal.textColor = PanelText.Ui(new Color(0f, 0f, 0f, 0.85f));
        }

        /// <summary>
        /// Picks the faces once they exist: the one named in GameFontName, else
        /// the game's readable one. A font found later makes the styles anew.
        /// </summary>
        private void FindFonts()
        {
            if (_fontsFound || Time.unscaledTime < _nextFontLookAt)
            {
                return;
            }
            _nextFontLookAt = Time.unscaledTime + FontRetrySeconds;
            if (!ModConfig.FeedUseGameFont.Value)
            {
                _font = null;
                _titleFont = null;
                _fontsFound = true;
                return;
            }

            Font[] fonts = AvailableFonts();
            Font font = Named(fonts, ModConfig.FeedGameFontName.Value) ?? FirstOf(fonts, ReadableFonts);
            _titleFont = FirstOf(fonts, TitleFonts);
            if (font != _font)
            {
                _font = font;
                _style = null;
            }
            _fontsFound = _font != null;
        }

        private static Font FirstOf(Font[] fonts, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Font font = Named(fonts, names[i]);
                if (font != null)
                {
                    return font;
                }
            }
            return null;
        }

        private static Font Named(Font[] fonts, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            for (int i = 0; i < fonts.Length; i++)
            {
                if (string.Equals(fonts[i].name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return fonts[i];
                }
            }
            return null;
        }
    }
}
