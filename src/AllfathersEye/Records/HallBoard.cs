#nullable disable
using System.Collections.Generic;
using AllfathersEye.Ui;
using UnityEngine;

namespace AllfathersEye.Records
{
    /// <summary>
    /// The hall of fame billboard. Opened by a toggle or at an anchor in the world;
    /// an anchored board closes once the player walks out of reach.
    /// </summary>
    public sealed class HallBoard
    {
        /// <summary>
        /// Padding inside the card on every side; the inner width is the card width less twice
        /// this, and the 56 in the fixed height is this margin top and bottom.
        /// </summary>
        private const float Margin = 28f;

        private readonly System.Func<HallOfFame> _hall;
        private readonly System.Func<string> _channel;
        private readonly System.Func<Font> _font;
        private readonly System.Func<Font> _titleFont;
        /// <summary>
        /// Shared by measuring and drawing: every call to Top refills it, so its contents only hold
        /// for the column asked for last.
        /// </summary>
        private readonly List<ViewerRecord> _scratch = new List<ViewerRecord>();
        /// <summary>
        /// Keys are stored localisation tokens, so they are matched exactly.
        /// </summary>
        private readonly Dictionary<string, string> _creatureNames =
            new Dictionary<string, string>(System.StringComparer.Ordinal);

        private Texture2D _rule;
        private Texture2D _rail;
        private GUIStyle _rowRight;
        private GUIStyle _title;
        private GUIStyle _heading;
        private GUIStyle _row;
        private GUIStyle _hint;
        private GUIStyle _footer;
        /// <summary>
        /// Starts at -1, which no clamped font size (9 to 40) can equal, so the first EnsureStyles
        /// always builds the styles.
        /// </summary>
        private int _styledFor = -1;
        /// <summary>
        /// Made-up standings shown instead of the real hall while a demo is open.
        /// </summary>
        private HallOfFame _demo;
        private float _scroll;
        private bool _scrollable;

        private Vector3 _anchor;
        private bool _anchored;
        /// <summary>
        /// Static, so the static HoldsInput can answer without a board instance.
        /// </summary>
        private static bool _holds;

        /// <summary>
        /// After a board that held input closes, input stays held for this short
        /// while, so the keypress that closed it does not also reach the game.
        /// </summary>
        private const float ReleaseGraceSeconds = 0.25f;

        /// <summary>
        /// Unscaled time, so the grace still runs out while game time is paused or slowed.
        /// </summary>
        private static float _holdsUntil;

        private static int Rows => Mathf.Clamp(ModConfig.BoardRows.Value, 3, 25);

        public HallBoard(System.Func<HallOfFame> hall, System.Func<string> channel, System.Func<Font> font, System.Func<Font> titleFont)
        {
            _hall = hall;
            _channel = channel;
            _font = font;
            _titleFont = titleFont;
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Whether an open board, or one closed a moment ago, should still have the
        /// mouse and keys.
        /// </summary>
        public static bool HoldsInput => _holds || Time.unscaledTime < _holdsUntil;

        /// <summary>
        /// Clearing the grace here keeps a leftover release delay from holding input for a board
        /// that takes none.
        /// </summary>
        public void Open(Vector3 anchor, bool anchored)
        {
            IsOpen = true;
            _scroll = 0f;
            _anchor = anchor;
            _anchored = anchored;
            _holds = ModConfig.BoardTakesInput.Value;
            _holdsUntil = 0f;
        }

        public void Close()
        {
            IsOpen = false;
            // Must come before _holds is cleared; the grace applies only when this board actually
            // held input.
            if (_holds) _holdsUntil = Time.unscaledTime + ReleaseGraceSeconds;
            _holds = false;
            _anchored = false;
            // Dropping the demo makes the next toggle show the real hall.
            _demo = null;
        }

        /// <summary>Opens an unanchored board, or closes the open one.</summary>
        public void Toggle()
        {
            if (IsOpen) Close();
            else Open(Vector3.zero, false);
        }

        /// <summary>Opens the board on made-up standings, for judging the layout from the chair.</summary>
        public void ShowDemo(int viewers)
        {
            // Set before Open, which leaves _demo alone, so the new board shows the demo.
            _demo = BuildDemo(viewers);
            Open(Vector3.zero, false);
        }

        public bool IsDemo => _demo != null;

        /// <summary>
        /// Closes a board that has wandered out of reach, called every frame from the UI.
        /// Also prepares the panel backdrop, which must be measured before any panel draws.
        /// </summary>
        public void Tick()
        {
            // The backdrop is prepared once per frame, whether or not the board is open.
            PanelBackdrop.Prepare();
            // The backdrop is prepared before this check so it is ready even on frames where the
            // board is shut.
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            // With no local player, for instance at the main menu, any board closes.
            if (player == null) { Close(); return; }
            // An unanchored board is never closed by distance.
            if (!_anchored) return;

            // Never closer than the interact range, so the board stays open wherever
            // interacting still works.
            float range = Mathf.Max(Mathf.Max(1f, ModConfig.BoardCloseDistance.Value), player.m_maxInteractDistance + 1f);
            // Squared lengths, so no square root. With a close distance of 5 and an interact range
            // of 5 the range is max(5, 6) = 6, and the board closes past a squared distance of 36.
            if ((player.transform.position - _anchor).sqrMagnitude > range * range) Close();
        }

        public void Draw()
        {
            if (!IsOpen) return;
            // The demo takes precedence over the real hall; with neither, nothing is drawn.
            HallOfFame hall = _demo ?? (_hall != null ? _hall() : null);
            if (hall == null) return;

            float scale = Mathf.Clamp(ModConfig.BoardScale.Value, 0.5f, 1.6f);
            // On a 1920-wide screen 45% is 864, capped to 700, then scaled; at 1280 wide it is
            // 576.
            float width = Mathf.Min(Screen.width * 0.45f, 700f) * scale;
            // Styles must exist before the height below, which reads their font sizes.
            EnsureStyles(width);

            // Both standings, so height and scrolling are measured rather than
            // guessed at; on a short screen the list scrolls instead of the panel
            // running off the edge.
            float fixedHeight = 56f + _title.fontSize * 1.9f + 14f + 16f + FooterHeight() + 14f;
            float contentHeight = fixedHeight + MeasureSections(hall);
            float floor = Mathf.Min(240f, Screen.height * 0.28f);
            // Never shorter than the floor, never taller than 80% of the screen times the scale,
            // and never taller than the screen itself.
            float height = Mathf.Clamp(contentHeight, floor, Mathf.Min(Screen.height * 0.8f * scale, Screen.height));

            Rect card = new Rect(
                (Screen.width - width) * 0.5f,
                (Screen.height - height) * 0.5f,
                width,
                height);

            // While the board holds input, a stray click outside it must not reach the
            // world either; releasing it outside the board closes the board.
            Event current = Event.current;
            // Only while holding input: a press outside the card is swallowed, and the release
            // that follows closes the board.
            if (_holds && current != null && !card.Contains(current.mousePosition))
            {
                if (current.type == EventType.MouseDown) current.Use();
                else if (current.type == EventType.MouseUp) { current.Use(); Close(); return; }
            }

            PanelBackdrop.Draw(card);

            float x = card.x + Margin;
            float innerWidth = card.width - Margin * 2f;
            float y = card.y + Margin;

            string channel = _channel != null ? _channel() : "";
            // An empty channel adds no suffix to the title.
            string heading = Texts.Get("board.title") + (channel.Length > 0 ? "  -  #" + channel : "");
            PanelText.Label(new Rect(x, y, innerWidth, _title.fontSize * 1.6f), heading.ToUpperInvariant(), _title);
            y += _title.fontSize * 1.9f;

            GUI.DrawTexture(new Rect(x, y, innerWidth, 2f), _rule, ScaleMode.StretchToFill);
            y += 14f;

            float footerHeight = FooterHeight();
            float footerTop = card.yMax - Margin - footerHeight;
            // The list area stops 16 above the footer, leaving room for the rule drawn 14 above
            // it.
            Rect sections = new Rect(x, y, innerWidth, footerTop - 16f - y);

            DrawSections(hall, sections);

            GUI.DrawTexture(new Rect(x, footerTop - 14f, innerWidth, 2f), _rule, ScaleMode.StretchToFill);
            string footer = Texts.Get("board.footer", "souls", hall.Count.ToString(), "living", hall.Living.ToString());
            if (_demo != null) footer = Texts.Get("board.demo") + "  -  " + footer;
            if (_scrollable) footer += "  -  " + Texts.Get("board.scroll");
            // HoldsInput also covers the grace period, so the close hint follows the input hold
            // rather than IsOpen.
            if (HoldsInput) footer += "  -  " + Texts.Get("board.close", "key", ModConfig.BoardKey.Value.ToString());
            PanelText.Label(new Rect(x, footerTop, innerWidth, footerHeight), footer, _footer);
        }

        /// <summary>
        /// Room for nearly three lines, since the footer word-wraps.
        /// </summary>
        private float FooterHeight() => _footer.fontSize * 2.9f;

        private void DrawSections(HallOfFame hall, Rect viewport)
        {
            float content = MeasureSections(hall);
            float maxScroll = Mathf.Max(0f, content - viewport.height);
            HandleScroll(viewport, maxScroll);
            // Draw reads this right after this call, so the scroll hint always matches the current
            // frame.
            _scrollable = maxScroll > 0f;

            // Clipped, so a long list scrolls inside its own panel instead of over
            // the artwork and the footer.
            GUI.BeginGroup(viewport);
            // Coordinates inside the group start at the viewport's corner; a negative start moves
            // the content up by the scroll.
            float y = -_scroll;
            y = DrawSection(hall, RecordColumn.LongestLife, "board.column.longest", y, viewport.width);
            DrawSection(hall, RecordColumn.StreamerKills, "board.column.kills", y, viewport.width);
            GUI.EndGroup();

            if (maxScroll <= 0f) return;

            // A rail down the right edge, thick enough to see.
            const float railWidth = 3f;
            float railX = viewport.xMax - railWidth;
            GUI.DrawTexture(new Rect(railX, viewport.y, railWidth, viewport.height), _rail, ScaleMode.StretchToFill);

            // The thumb shows what share of the content is visible, at least 24 tall. A 300-tall
            // viewport over 600 of content gives 150.
            float thumbHeight = Mathf.Max(24f, viewport.height * (viewport.height / content));
            // maxScroll is above zero here, so the division is defined; the thumb sits at the top
            // at scroll 0 and at the bottom at maxScroll.
            float thumbY = (viewport.height - thumbHeight) * (_scroll / maxScroll);
            GUI.DrawTexture(new Rect(railX, viewport.y + thumbY, railWidth, thumbHeight), _rule, ScaleMode.StretchToFill);
        }

        private void HandleScroll(Rect viewport, float maxScroll)
        {
            // Content that fits resets the offset, so a list that shrank does not stay scrolled.
            if (maxScroll <= 0f) { _scroll = 0f; return; }

            // A page moves 80% of the view, so a few rows stay visible across the jump.
            float step = viewport.height * 0.8f;
            Event current = Event.current;
            if (current != null)
            {
                if (current.type == EventType.KeyDown)
                {
                    if (current.keyCode == KeyCode.PageDown) _scroll += step;
                    else if (current.keyCode == KeyCode.PageUp) _scroll -= step;
                }
                else if (current.type == EventType.ScrollWheel && viewport.Contains(current.mousePosition))
                {
                    // The wheel only scrolls while the pointer is over the list; each wheel unit
                    // moves one row font size.
                    _scroll += current.delta.y * _row.fontSize;
                }
            }
            // Keys and wheel may overshoot; the clamp keeps the offset within 0 to maxScroll.
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
        }

        private float MeasureSections(HallOfFame hall)
        {
            float total = 0f;
            total += SectionHeight(hall, RecordColumn.LongestLife);
            total += SectionHeight(hall, RecordColumn.StreamerKills);
            return total;
        }

        private float SectionHeight(HallOfFame hall, RecordColumn column)
        {
            hall.Top(column, Rows, _scratch);
            int rows = Mathf.Max(1, _scratch.Count);
            // Must match DrawSection's steps exactly: heading, hint, one row height per entry,
            // then a trailing gap. An empty section counts one row for its "empty" line.
            return _heading.fontSize * 1.5f + _hint.fontSize * 2f + rows * (_row.fontSize * 1.75f) + _row.fontSize * 1.2f;
        }

        /// <summary>
        /// A viewer's epithet, drawn from their record. Empty when epithets are off or
        /// nothing about them stands out yet.
        /// </summary>
        private static string EpithetOf(ViewerRecord record)
        {
            if (!ModConfig.ShowEpithets.Value) return "";
            string id = Epithets.Best(record);
            if (id.Length == 0) return "";
            string text = Texts.Get(Epithets.KeyOf(id));
            // A leading space lets the epithet be appended straight onto the name; an empty
            // translation adds nothing.
            return text.Length > 0 ? " " + text : "";
        }

        private float DrawSection(HallOfFame hall, RecordColumn column, string headingKey, float y, float width)
        {
            PanelText.Label(new Rect(0f, y, width, _heading.fontSize * 1.6f), Texts.Get(headingKey), _heading);
            y += _heading.fontSize * 1.5f;
            PanelText.Label(new Rect(0f, y, width, _hint.fontSize * 1.6f), Texts.Get(headingKey + ".hint"), _hint);
            y += _hint.fontSize * 2f;

            hall.Top(column, Rows, _scratch);
            float rowHeight = _row.fontSize * 1.75f;

            if (_scratch.Count == 0)
            {
                PanelText.Label(new Rect(0f, y, width, rowHeight), Texts.Get("board.empty"), _row);
                return y + rowHeight + _row.fontSize * 1.2f;
            }

            // The widest value sets the value column, and names get what is left.
            float valueWidth = 0f;
            for (int i = 0; i < _scratch.Count; i++)
            {
                string text = HallOfFame.Format(column, HallOfFame.Value(_scratch[i], column));
                float measured = _row.CalcSize(new GUIContent(text)).x;
                if (measured > valueWidth) valueWidth = measured;
            }
            // Ten units at the right edge stay free, clear of the scroll rail.
            float usable = width - 10f;
            float gap = _row.fontSize * 0.8f;
            // Names keep at least 35% of the usable width however wide the values are. At width
            // 400 (usable 390), values 100 wide and a gap of 16, names get max(136.5, 274) = 274.
            float nameWidth = Mathf.Max(usable * 0.35f, usable - valueWidth - gap);

            for (int rank = 0; rank < _scratch.Count; rank++)
            {
                ViewerRecord record = _scratch[rank];
                string name = (rank + 1) + ".  " + record.Viewer + EpithetOf(record);
                // The longest life is only interesting for knowing what they were.
                if (column == RecordColumn.LongestLife && !string.IsNullOrEmpty(record.LongestLifeCreature))
                {
                    name += "  ·  " + CreatureName(record.LongestLifeCreature);
                }
                // Names are cut to fit beside the right-aligned value.
                PanelText.Label(new Rect(0f, y, nameWidth, rowHeight), Fit(name, nameWidth), _row);
                PanelText.Label(new Rect(usable - valueWidth, y, valueWidth, rowHeight), HallOfFame.Format(column, HallOfFame.Value(record, column)), _rowRight);
                y += rowHeight;
            }
            return y + _row.fontSize * 1.2f;
        }

        /// <summary>
        /// A stored creature is a localisation token; it is shown localised, or as stored
        /// when that fails. Cached, since this runs every frame.
        /// </summary>
        private string CreatureName(string stored)
        {
            // Only strings starting with '$' are looked up; anything else is shown as stored.
            if (string.IsNullOrEmpty(stored) || stored[0] != '$') return stored;

            string resolved;
            if (_creatureNames.TryGetValue(stored, out resolved)) return resolved;

            // A failed lookup is cached as the stored text too, so it is not retried every frame.
            resolved = stored;
            try
            {
                if (Localization.instance != null)
                    resolved = Localization.instance.Localize(stored).RemoveRichTextTags();
            }
            catch { }
            _creatureNames[stored] = resolved;
            return resolved;
        }

        private string Fit(string text, float width)
        {
            if (_row.CalcSize(new GUIContent(text)).x <= width) return text;
            // Trims one character at a time down to four plus the ellipsis; if even that is too
            // wide, the full text goes back unchanged.
            for (int length = text.Length - 1; length > 3; length--)
            {
                string shortened = text.Substring(0, length) + "…";
                if (_row.CalcSize(new GUIContent(shortened)).x <= width) return shortened;
            }
            return text;
        }

        private void EnsureStyles(float panelWidth)
        {
            float boost = Mathf.Clamp(ModConfig.BoardFontScale.Value, 0.5f, 2f);
            // A 700-wide panel at boost 1 gives 700 / 30 = 23.3, so a size of 23.
            int size = Mathf.Clamp(Mathf.RoundToInt(panelWidth / 30f * boost), 9, 40);
            // A null rule texture means the styles were never built.
            if (_styledFor == size && _rule != null) return;
            _styledFor = size;

            _rule = PanelText.Solid(new Color(0.75f, 0.63f, 0.36f, 0.55f));
            _rail = PanelText.Solid(new Color(0.04f, 0.04f, 0.05f, 0.92f));

            Font readable = _font != null ? _font() : null;
            // Without a title font source, the title uses the row font; it falls back again when
            // the source returns null.
            Font titled = _titleFont != null ? _titleFont() : readable;

            // The headings carry the panel's own gold; the rows stay neutral white,
            // so the standings read as data against the gold frame, not part of it.
            Color brightGold = new Color(1f, 0.808f, 0f);
            Color rowColor = new Color(1f, 1f, 1f);

            // Warmed past plain amber so the title does not wash out against the
            // artwork's own gold.
            _title = PanelText.Styled(titled ?? readable, Mathf.RoundToInt(size * 1.5f), PanelText.Ui(new Color(1f, 0.718f, 0.357f)));
            _heading = PanelText.Styled(readable, Mathf.RoundToInt(size * 1.05f), PanelText.Ui(brightGold));
            _row = PanelText.Styled(readable, size, PanelText.Ui(rowColor));
            // The values are aligned by this style, not by spaces: those can reach
            // anywhere and push a long name behind the value column.
            _rowRight = PanelText.Styled(readable, size, PanelText.Ui(rowColor));
            _rowRight.alignment = TextAnchor.UpperRight;
            _hint = PanelText.Styled(readable, Mathf.RoundToInt(size * 0.8f), PanelText.Ui(new Color(0.76f, 0.73f, 0.68f)));
            _footer = PanelText.Styled(readable, Mathf.RoundToInt(size * 0.85f), PanelText.Ui(new Color(0.78f, 0.76f, 0.72f)));
            _footer.wordWrap = true;
        }

        /// <summary>
        /// A scratch set of standings, for judging the board without waiting for it to
        /// collect any. Names and values are made up; nothing here is written to disk.
        /// </summary>
        private static HallOfFame BuildDemo(int viewers)
        {
            string[] names =
            {
                "RavenWatcher", "MistWalkerTV", "oakheart7777", "Fjordling", "emberfallgirl",
                "stonefoot9021", "frostpawlet", "tidecaller", "Ragnar_Lodbrok", "Skogsra",
                "BjornEisenseite", "Hildr", "Ulfhednar", "Valathor", "Freydis",
                "Grimnir", "Sigrun", "Halvard", "Thrud", "Eivor",
            };

            string[] creatures =
            {
                "$enemy_wolf", "$enemy_boar", "$enemy_greydwarfshaman", "$enemy_troll",
                "$enemy_skeleton", "$enemy_draugr", "$enemy_wraith", "$enemy_surtling",
                "$enemy_stonegolem", "$enemy_blob", "$enemy_deathsquito", "$enemy_goblin",
                "$enemy_goblinbrute", "$enemy_serpent", "$enemy_drake", "$enemy_lox",
                "$enemy_leech", "$enemy_ghost", "$enemy_greydwarf", "$enemy_neck",
            };

            // Zero or less means 12 viewers; there are never more than the 20 names.
            if (viewers <= 0) viewers = 12;
            if (viewers > names.Length) viewers = names.Length;

            HallOfFame hall = new HallOfFame();
            for (int i = 0; i < viewers; i++)
            {
                // For i = 1 this is 240 + 4 * 600 + 180 = 2820 seconds.
                int longest = 240 + ((i * 37) % 11) * 600 + (i % 3) * 180;
                // Between 2 and 10 lives.
                int lives = 2 + (i * 5) % 9;
                // Only every fifth viewer has streamer kills: i = 0 gives 1, i = 5 gives 1 + 35 %
                // 6 = 6.
                hall.Put(new ViewerRecord
                {
                    Viewer = names[i],
                    LongestLifeSeconds = longest,
                    LongestLifeCreature = creatures[i],
                    TotalSeconds = longest + ((i * 13) % 7) * 900 + lives * 120,
                    StreamerKills = ((i * 3) % 5 == 0) ? 1 + (i * 7) % 6 : 0,
                    Incarnations = lives,
                    ShortestLifeSeconds = (i % 4 == 0) ? 8 + i : 300 + i * 40,
                    PlayerKills = (i % 3 == 0) ? 11 + i : (i % 3),
                    LastSeenUtc = System.DateTime.UtcNow,
                });
            }
            return hall;
        }
    }
}
