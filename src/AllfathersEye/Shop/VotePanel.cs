/*
 * Draws a read-only poll box at the right edge of the screen, using Unity's immediate-mode GUI
 * calls, so Draw belongs in an OnGUI pass. The VoteService comes through a delegate on every call,
 * so the panel keeps no poll state of its own. It shows one of three things: an open round with a
 * bar and count per option and a countdown, a decided result as a single full row, or a line
 * saying nobody voted. Panel width follows the screen width and the configured scale. The font
 * size taken from that width decides when EnsureStyles rebuilds the cached styles and bar
 * textures.
 */
using System;
using AllfathersEye.Ui;
using UnityEngine;

namespace AllfathersEye.Shop
{
    // The poll readout: what is being voted on, the three actions with the room's votes behind each, and the countdown. It
    // is read-only by design. The votes arrive as chat commands, so this panel has to be legible but must never pretend
    // to take input that it does not get.
    public sealed class VotePanel
    {
        private const float Margin = 14f;
        private const float RowGap = 8f;

        /// <summary>
        /// These are delegates rather than instances, so each draw sees whatever service and fonts
        /// are current at that moment; any of them may be null.
        /// </summary>
        private readonly Func<VoteService> _vote;
        private readonly Func<Font> _font;
        private readonly Func<Font> _titleFont;

        private GUIStyle _title;
        private GUIStyle _mood;
        private GUIStyle _option;
        private GUIStyle _count;
        private GUIStyle _hint;
        private Texture2D _bar;
        private Texture2D _track;
        private Texture2D _won;
        /// <summary>
        /// The font size the styles were last built for; -1 forces a build on the first draw.
        /// </summary>
        private int _styledFor = -1;

        public VotePanel(Func<VoteService> vote, Func<Font> font, Func<Font> titleFont)
        {
            _vote = vote;
            _font = font;
            _titleFont = titleFont;
        }

        public void Draw()
        {
            VoteService vote = _vote != null ? _vote.Invoke() : null;
            if (vote == null || !vote.HasSomethingToShow) { return; }
            if (Player.m_localPlayer == null) { return; }

            VoteRound round = vote.Round;
            string resultLetter = vote.ResultLetter;
            // No open round and no result letter: this draws the "nobody" heading and the "silent"
            // hint instead of a result row.
            bool silent = round == null && resultLetter.Length == 0;
            if (round == null && !vote.ShowingResult) { return; }

            float scale = Mathf.Clamp(ModConfig.VoteScale.Value, 0.5f, 2f);
            // On a 1920 px screen, 22% is 422.4, which is clamped to 420 before the scale is
            // applied.
            float width = Mathf.Clamp(Screen.width * 0.22f, 220f, 420f) * scale;
            EnsureStyles(width);

            // The rows to reserve height for: one per option while voting, one for a decided
            // result, and none when silent.
            int optionCount = round != null ? round.Options.Count : (silent ? 0 : 1);
            float rowHeight = _option.fontSize * 1.5f + 6f;
            float height = Margin * 2f
                + _title.fontSize * 1.5f
                + _mood.fontSize * 1.6f
                + optionCount * (rowHeight + RowGap)
                + _hint.fontSize * 1.8f;

            // A VoteHeight of 0 puts the panel at the top and 1 sets it flush with the bottom,
            // because the range is the screen height minus the panel's own height.
            float top = Mathf.Clamp01(ModConfig.VoteHeight.Value) * (Screen.height - height);
            Rect frame = PanelBackdrop.Snap(new Rect(Screen.width - width - 24f, top, width, height));
            PanelBackdrop.Draw(frame);

            float x = frame.x + Margin;
            float y = frame.y + Margin;
            float inner = frame.width - Margin * 2f;

            PanelText.Label(new Rect(x, y, inner, _title.fontSize * 1.4f), Texts.Get("vote.title").ToUpperInvariant(), _title);
            y += _title.fontSize * 1.5f;

            if (round != null)
            {
                PanelText.Label(new Rect(x, y, inner, _mood.fontSize * 1.4f), round.Heading, _mood);
            }
            else
            {
                PanelText.Label(new Rect(x, y, inner, _mood.fontSize * 1.4f), Texts.Get(silent ? "vote.nobody" : "vote.decided"), _mood);
            }
            y += _mood.fontSize * 1.6f;

            if (round != null)
            {
                // Leading needs most to be above zero, so no bar is highlighted before the first
                // vote; a tie highlights every tied option.
                int most = MostVotes(round);
                for (int i = 0; i < round.Options.Count; i++)
                {
                    VoteOption option = round.Options[i];
                    int votes = round.CountFor(option.Letter);
                    DrawRow(new Rect(x, y, inner, rowHeight), option.Letter,
                        VoteService.NameOf(Texts.ActiveCode(), option.ActionId),
                        votes, round.Total, most > 0 && votes == most, false);
                    y += rowHeight + RowGap;
                }
                // Rounded up, so 0.3 seconds left still reads 1.
                float remaining = round.Remaining(Time.unscaledTime);
                PanelText.Label(new Rect(x, y, inner, _hint.fontSize * 1.6f),
                    Texts.Get("vote.hint", "seconds", Mathf.CeilToInt(remaining).ToString()), _hint);
                return;
            }

            if (!silent)
            {
                // Zero votes and zero total with final set make DrawRow paint a full highlighted
                // bar and skip the count.
                DrawRow(new Rect(x, y, inner, rowHeight), resultLetter,
                    VoteService.NameOf(Texts.ActiveCode(), vote.ResultActionId), 0, 0, true, true);
                y += rowHeight + RowGap;
                PanelText.Label(new Rect(x, y, inner, _hint.fontSize * 1.6f), Texts.Get("vote.done"), _hint);
            }
            else
            {
                PanelText.Label(new Rect(x, y, inner, _hint.fontSize * 1.6f), Texts.Get("vote.silent"), _hint);
            }
        }

        private void DrawRow(Rect where, string letter, string name, int votes, int total, bool leading, bool final)
        {
            GUI.DrawTexture(where, _track, ScaleMode.StretchToFill);
            // With votes cast, the fill is the option's share, so 2 of 5 votes fills 40% of the
            // row. With no votes cast, only a final row fills.
            float share = total > 0 ? votes / (float)total : (final ? 1f : 0f);
            if (share > 0f)
            {
                Rect filled = new Rect(where.x, where.y, where.width * Mathf.Clamp01(share), where.height);
                GUI.DrawTexture(PanelBackdrop.Snap(filled), leading ? _won : _bar, ScaleMode.StretchToFill);
            }

            float padding = 6f;
            // This space is reserved at the right for the count; the name label stays clear of it
            // even on final rows, which draw no count.
            float countWidth = _count.fontSize * 2.6f;
            PanelText.Label(new Rect(where.x + padding, where.y + 3f, where.width - padding * 2f - countWidth, where.height),
                letter + "  " + name, _option);
            if (final) { return; }

            _count.alignment = TextAnchor.MiddleRight;
            PanelText.Label(new Rect(where.xMax - countWidth - padding, where.y + 3f, countWidth, where.height),
                votes.ToString(), _count);
        }

        private static int MostVotes(VoteRound round)
        {
            int most = 0;
            for (int i = 0; i < round.Options.Count; i++)
            {
                int votes = round.CountFor(round.Options[i].Letter);
                if (votes > most) { most = votes; }
            }
            return most;
        }

        private void EnsureStyles(float panelWidth)
        {
            // One point of font size per 18 px of width, kept between 9 and 30, so a 420 px panel
            // gets size 23. Only a change in that size, or textures not yet built, causes a
            // rebuild.
            int fontSize = Mathf.Clamp(Mathf.RoundToInt(panelWidth / 18f), 9, 30);
            if (_styledFor == fontSize && _bar != null) { return; }
            _styledFor = fontSize;

            Font face = _font != null ? _font.Invoke() : null;
            // Without a title-font delegate, the title uses the body face.
            Font title = _titleFont != null ? _titleFont.Invoke() : face;
            _title = PanelText.Styled(title, Mathf.RoundToInt(fontSize * 1.15f), PanelText.Ui(new Color(1.0f, 0.718f, 0.357f)));
            _mood = PanelText.Styled(face, Mathf.RoundToInt(fontSize * 0.85f), PanelText.Ui(new Color(1.0f, 0.808f, 0.0f)));
            _option = PanelText.Styled(face, fontSize, PanelText.Ui(Color.white));
            _count = PanelText.Styled(face, fontSize, PanelText.Ui(Color.white));
            _hint = PanelText.Styled(face, Mathf.RoundToInt(fontSize * 0.8f), PanelText.Ui(new Color(0.78f, 0.76f, 0.72f)));

            _track = PanelText.Solid(new Color(0f, 0f, 0f, 0.35f));
            _bar = PanelText.Solid(new Color(0.45f, 0.38f, 0.22f, 0.85f));
            _won = PanelText.Solid(new Color(0.75f, 0.55f, 0.18f, 0.9f));
        }
    }
}
