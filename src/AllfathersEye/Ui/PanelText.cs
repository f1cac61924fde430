using UnityEngine;

namespace AllfathersEye.Ui
{
    /// <summary>
    /// Text and shapes for painted screens: outlined labels, label styles and
    /// one-colour textures.
    /// </summary>
    public static class PanelText
    {
        /// <summary>
        /// A colour as the UI should be handed it: gamma-corrected when the project
        /// renders in linear colour space, unchanged otherwise.
        /// </summary>
        public static UnityEngine.Color Ui(UnityEngine.Color colour)
        {
            // In linear colour space a colour is converted to gamma, so it appears as it was
            // picked.
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? colour.gamma : colour;
        }

        public static void Label(Rect where, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || style == null) return;

            // Every label drawn over a busy background gets the same soft dark halo,
            // so the text is always legible without changing the designed style.
            float depth = Mathf.Max(1f, style.fontSize / 16f);
            Color ink = style.normal.textColor;
            // The caller's style is changed for the halo and restored below. The same style object
            // may be shared with other labels.
            style.normal.textColor = Ui(new Color(0f, 0f, 0f, ink.a * 0.9f));
            GUI.Label(new Rect(where.x - depth, where.y, where.width, where.height), text, style);
            GUI.Label(new Rect(where.x + depth, where.y, where.width, where.height), text, style);
            GUI.Label(new Rect(where.x, where.y - depth, where.width, where.height), text, style);
            GUI.Label(new Rect(where.x, where.y + depth, where.width, where.height), text, style);
            style.normal.textColor = ink;
            // The real text is drawn last, on top of the four offset copies.
            GUI.Label(where, text, style);
        }

        public static GUIStyle Styled(Font font, int size, Color colour)
        {
            // Rich text is off, so tags in shown text appear literally.
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                richText = false,
                wordWrap = false,
                alignment = TextAnchor.UpperLeft
            };
            style.normal.textColor = colour;
            style.normal.background = null;
            if (font != null) style.font = font;
            return style;
        }

        /// <summary>
        /// A one-pixel texture of a single colour, kept out of Unity's scene
        /// cleanup and never saved.
        /// </summary>
        public static Texture2D Solid(Color colour)
        {
            var texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            texture.SetPixel(0, 0, colour);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
