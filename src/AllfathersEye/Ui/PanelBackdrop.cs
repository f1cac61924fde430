using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace AllfathersEye.Ui
{
    /// <summary>
    /// The wood the board sits on.
    ///
    /// The game's own panel sprite, borrowed from the inventory, tinted as the
    /// game tints it and nine-sliced to any size. Its colour can be taken out in
    /// part or whole. When no sprite can be borrowed, a plain dark panel is drawn.
    /// </summary>
    public static class PanelBackdrop
    {
        private static Texture2D _plain;
        private static Texture _backdrop;

        /// <summary>The game's panel sprite, when it could be borrowed.</summary>
        private static Sprite _sprite;

        /// <summary>A copy of it, with its colour taken out; null while untouched.</summary>
        private static Texture2D _owned;
        /// <summary>
        /// -1 lies outside the clamped 0 to 1 range, so Prepare rebuilds until ApplySaturation has
        /// run once.
        /// </summary>
        private static float _saturatedFor = -1f;
        private static Color _backdropTint = Color.white;
        private static Rect _backdropCoords;
        /// <summary>
        /// Set once the inventory exists. From then on the search never runs again, even if it
        /// found nothing or the sprite-name setting later changes.
        /// </summary>
        private static bool _backdropSearched;

        /// <summary>The borrowed panel's border.</summary>
        private static Vector4 _backdropBorder;

        /// <summary>Where the borrowed panel sits inside its texture, in pixels.</summary>
        private static Rect _backdropRect;

        private static Texture2D Plain
        {
            get
            {
                if (_plain != null) return _plain;
                _plain = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _plain.SetPixel(0, 0, new Color(0.04f, 0.04f, 0.05f, 0.92f));
                _plain.Apply();
                // Kept through scene changes and never saved with a scene.
                _plain.hideFlags = HideFlags.HideAndDontSave;
                return _plain;
            }
        }

        /// <summary>Finds the backdrop, and rebuilds it when the colour setting has changed.</summary>
        public static void Prepare()
        {
            if (!ModConfig.BoardGameBackground.Value) return;
            FindBackdrop();
            if (_sprite == null) return;
            // Compared approximately, so the copy is rebuilt only when the setting has actually
            // moved.
            if (!Mathf.Approximately(_saturatedFor, Mathf.Clamp01(ModConfig.BoardSaturation.Value)))
                ApplySaturation();
        }

        public static void Draw(Rect panel)
        {
            if (!ModConfig.BoardGameBackground.Value)
            {
                GUI.DrawTexture(panel, Plain);
                return;
            }

            if (_backdrop == null)
            {
                GUI.DrawTexture(panel, Plain);
                return;
            }

            Color before = GUI.color;
            GUI.color = _backdropTint;
            DrawSliced(panel);
            float darkness = Mathf.Clamp01(ModConfig.BoardDarkness.Value);
            if (darkness > 0f)
            {
                GUI.color = new Color(0f, 0f, 0f, darkness);
                // A second pass in black at the darkness alpha dims the wood without touching its
                // texture.
                DrawSliced(panel);
            }
            // GUI.color is shared state for everything drawn after this, so it is put back.
            GUI.color = before;
        }

        /// <summary>Whole pixels both ways, so a border never straddles two of them.</summary>
        public static Rect Snap(Rect rect)
        {
            float x = Mathf.Round(rect.x);
            float y = Mathf.Round(rect.y);
            // Rounds the edges rather than the size, so neighbouring patches meet without gaps.
            // Rect(10.4, 0, 10.4, 5) becomes x 10, width 11, because xMax 20.8 rounds to 21.
            return new Rect(x, y, Mathf.Round(rect.xMax) - x, Mathf.Round(rect.yMax) - y);
        }

        /// <summary>
        /// The game's own nine-slice: the corners keep their size, the edges
        /// stretch one way and the middle both ways.
        /// </summary>
        private static void DrawSliced(Rect panel)
        {
            Vector4 border = _backdropBorder;

            // The border grows with the screen from 1080 lines up, to at most two
            // and a half times its own size.
            float scale = Mathf.Clamp(Screen.height / 1080f, 1f, 2.5f);

            panel = Snap(panel);
            // A sprite border runs left, bottom, right, top, which is why y is the bottom and w
            // the top.
            float borderL = Mathf.Round(border.x * scale);
            float borderB = Mathf.Round(border.y * scale);
            float borderR = Mathf.Round(border.z * scale);
            float borderT = Mathf.Round(border.w * scale);

            // too small for a border, or a side had no size at all: stretch it once
            if (borderL + borderR <= 0 || borderT + borderB <= 0
                || borderL + borderR >= panel.width || borderT + borderB >= panel.height)
            {
                GUI.DrawTextureWithTexCoords(Snap(panel), _backdrop, _backdropCoords);
                return;
            }

            // Source sizes stay in the sprite's own pixels, while destination sizes use the scaled
            // border.
            Rect src = _backdropRect;
            float ol = border.x;
            float ob = border.y;
            float or = border.z;
            float ot = border.w;
            float midDestW = panel.width - borderL - borderR;
            float midDestH = panel.height - borderT - borderB;
            float midSrcW = src.width - ol - or;
            float midSrcH = src.height - ot - ob;

            float dX = panel.x;
            float dMidX = panel.x + borderL;
            float dRightX = panel.xMax - borderR;
            float dTopY = panel.y;
            float dMidY = panel.y + borderT;
            float dBottomY = panel.yMax - borderB;

            // Texture rows count up from the bottom, while GUI rows count down. So the top row of
            // the panel samples from ob + midSrcH, and the bottom row from 0.
            Patch(new Rect(dX, dTopY, borderL, borderT), 0, ob + midSrcH, ol, ot);
            Patch(new Rect(dMidX, dTopY, midDestW, borderT), ol, ob + midSrcH, midSrcW, ot);
            Patch(new Rect(dRightX, dTopY, borderR, borderT), ol + midSrcW, ob + midSrcH, or, ot);
            Patch(new Rect(dX, dMidY, borderL, midDestH), 0, ob, ol, midSrcH);
            Patch(new Rect(dMidX, dMidY, midDestW, midDestH), ol, ob, midSrcW, midSrcH);
            Patch(new Rect(dRightX, dMidY, borderR, midDestH), ol + midSrcW, ob, or, midSrcH);
            Patch(new Rect(dX, dBottomY, borderL, borderB), 0, 0, ol, ob);
            Patch(new Rect(dMidX, dBottomY, midDestW, borderB), ol, 0, midSrcW, ob);
            Patch(new Rect(dRightX, dBottomY, borderR, borderB), ol + midSrcW, 0, or, ob);
        }

        /// <summary>
        /// One region of the sprite, where its pixels are meant to be. The half
        /// pixel off each end is so the sampler never reaches the atlas neighbour.
        /// </summary>
        private static void Patch(Rect dest, float sx, float sy, float sw, float sh)
        {
            if (dest.width <= 0 || dest.height <= 0 || sw <= 0 || sh <= 0) return;

            float w = _backdrop.width;
            float h = _backdrop.height;
            // Capped at a quarter of the slice, so a narrow slice keeps half its width. A 1-pixel
            // slice is inset 0.25 on each side.
            float insetX = Mathf.Min(0.5f, sw * 0.25f);
            float insetY = Mathf.Min(0.5f, sh * 0.25f);
            GUI.DrawTextureWithTexCoords(Snap(dest), _backdrop,
                new Rect((_backdropRect.x + sx + insetX) / w, (_backdropRect.y + sy + insetY) / h,
                    (sw - insetX * 2) / w, (sh - insetY * 2) / h));
        }

        private static void FindBackdrop()
        {
            if (_backdropSearched) return;
            InventoryGui inventory = InventoryGui.instance;
            if (inventory == null) return;
            // Set before the try, so a search that throws is not repeated every frame.
            _backdropSearched = true;
            try
            {
                // Look at every image under the inventory - the backdrop is not always
                // the one on InventoryGui itself.
                List<Image> candidates = Candidates();
                Image chosen = null;
                int bestScore = int.MinValue;
                string named = (ModConfig.BoardBackgroundSprite.Value ?? "").Trim();

                for (int index = 0; index < candidates.Count; index++)
                {
                    Sprite sprite = candidates[index].sprite;

                    // A name takes exactly what it was asked for and stops.
                    if (named.Length > 0)
                    {
                        if (!string.Equals(sprite.name, named, System.StringComparison.OrdinalIgnoreCase)) continue;
                        chosen = candidates[index];
                        break;
                    }

                    int score = Score(sprite);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        chosen = candidates[index];
                    }
                }

                if (chosen == null)
                {
                    AllfathersEyePlugin.Log.LogWarning(named.Length > 0
                        ? "No game sprite named '" + named + "'. Run 'ae records sprites' to see the list."
                        : "Found no usable panel sprite; using a plain one.");
                    return;
                }

                Sprite found = chosen.sprite;
                Rect bounds = found.textureRect;
                _sprite = found;
                // The image's own colour, so the wood is tinted as the game tints it.
                _backdropTint = chosen.color;

                _backdropBorder = found.border;
                // Sets _backdrop. Until then Draw uses the plain panel.
                ApplySaturation();

                AllfathersEyePlugin.Log.LogInfo(
                    "Tablet backdrop: using the game's '" + found.name + "' (" + (int)bounds.width + "x" + (int)bounds.height
                    + ") from " + PathOf(chosen.transform) + ", tinted " + chosen.color + ", border " + found.border
                    + ", drawn in " + QualitySettings.activeColorSpace + " colour. 'ae records panel' lists the alternatives.");
            }
            catch (System.Exception error)
            {
                AllfathersEyePlugin.Log.LogWarning("Could not borrow the game's panel image (" + error.Message + "); using a plain one.");
            }
        }

        /// <summary>
        /// Rebuilds the wood at the desired colourfulness. At FULL colour the
        /// source is used directly, so nothing is duplicated nor disturbed; below
        /// it, a copy is drawn with the colourfulness removed. Re-run whenever the
        /// setting changes.
        /// </summary>
        private static void ApplySaturation()
        {
            float keep = Mathf.Clamp01(ModConfig.BoardSaturation.Value);
            _saturatedFor = keep;
            // The previous copy is destroyed first, so rebuilding on each setting change does not
            // pile up textures.
            if (_owned != null)
            {
                Object.Destroy(_owned);
                _owned = null;
            }
            if (_sprite == null) return;

            // At or near full colour no copy is made, and the game's texture is used as it is.
            if (keep < 0.999f)
            {
                _owned = Grab(_sprite);
                if (_owned != null) Desaturate(_owned, keep);
            }

            // If the copy failed, the game's texture is used even though the saturation was
            // lowered.
            if (_owned != null)
            {
                _backdrop = _owned;
                _backdropRect = new Rect(0, 0, _owned.width, _owned.height);
            }
            else
            {
                _backdrop = _sprite.texture;
                _backdropRect = _sprite.textureRect;
            }

            // The sprite's region as 0 to 1 texture coordinates, used when the panel is stretched
            // in one piece.
            _backdropCoords = new Rect(
                _backdropRect.x / _backdrop.width,
                _backdropRect.y / _backdrop.height,
                _backdropRect.width / _backdrop.width,
                _backdropRect.height / _backdrop.height);
        }

        private static void Desaturate(Texture2D texture, float keep)
        {
            Color32[] pixels = texture.GetPixels32();
            for (int index = 0; index < pixels.Length; index++)
            {
                Color32 c = pixels[index];
                // The weights add up to 256, so >> 8 divides by 256. White stays 255, because (255
                // * 256) >> 8 = 255.
                int grey = (c.r * 77 + c.g * 150 + c.b * 29) >> 8;
                pixels[index] = new Color32(Mix(grey, c.r, keep), Mix(grey, c.g, keep), Mix(grey, c.b, keep), c.a);
            }

            texture.SetPixels32(pixels);
            texture.Apply();
        }

        private static byte Mix(int grey, byte channel, float keep)
        {
            // grey 100, channel 200, keep 0.5 gives 150. keep 0 gives plain grey.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(grey + (channel - grey) * keep), 0, 255);
        }

        /// <summary>
        /// A readable copy of a sprite. Sprites inside an atlas are flagged as
        /// such, so GetPixels is refused - which is why this blits through a
        /// render texture, the one way that works for both kinds.
        /// </summary>
        private static Texture2D Grab(Sprite sprite)
        {
            RenderTexture target = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                Texture texture = sprite.texture;
                Rect bounds = sprite.textureRect;
                // Keeps the read area inside the texture and at least one pixel each way.
                int x = Mathf.Clamp(Mathf.FloorToInt(bounds.x), 0, texture.width - 1);
                int y = Mathf.Clamp(Mathf.FloorToInt(bounds.y), 0, texture.height - 1);
                int width = Mathf.Clamp(Mathf.FloorToInt(bounds.width), 1, texture.width - x);
                int height = Mathf.Clamp(Mathf.FloorToInt(bounds.height), 1, texture.height - y);

                // The whole texture is copied to the temporary target, because the sprite's region
                // is read out of it afterwards.
                target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, target);
                RenderTexture.active = target;

                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
                // ReadPixels reads from RenderTexture.active, which is why the target is made
                // active above and restored below.
                copy.ReadPixels(new Rect(x, y, width, height), 0, 0);
                copy.Apply();
                // Clamp, not tile: the slice ranges run right up to the edge, and a
                // wrapping copy would bleed the opposite edge into each border.
                copy.wrapMode = TextureWrapMode.Clamp;
                copy.filterMode = FilterMode.Bilinear;
                copy.hideFlags = HideFlags.HideAndDontSave;
                return copy;
            }
            catch (System.Exception error)
            {
                AllfathersEyePlugin.Log.LogWarning("Could not copy the panel sprite (" + error.Message + "); using it as it is.");
                return null;
            }
            finally
            {
                // Runs even after a failure, so the previous target is always restored and the
                // temporary one released.
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// How much a sprite looks like a panel, by its name, its border and its
        /// size. Highest wins.
        /// </summary>
        private static int Score(Sprite sprite)
        {
            string name = sprite.name != null ? sprite.name.ToLowerInvariant() : string.Empty;
            int score = 0;

            // Example: "WoodPanel" with a border at 256x256 scores 100000 + 20000 + 3276 = 123276.
            if (name.IndexOf("woodpanel", System.StringComparison.Ordinal) >= 0) score += 100000;
            else if (name.IndexOf("panel", System.StringComparison.Ordinal) >= 0) score += 50000;

            // A mask is a shape without the wood's colour, made to be tinted; it
            // carries no material of its own.
            if (name.IndexOf("mask", System.StringComparison.Ordinal) >= 0) score -= 500000;

            if (name.IndexOf("crafting", System.StringComparison.Ordinal) >= 0) score += 8000;

            // A nine-slice's whole point.
            Vector4 border = sprite.border;
            // Any border at all earns the bonus.
            if (border.x + border.y + border.z + border.w > 0) score += 20000;

            if (name.IndexOf("separator", System.StringComparison.Ordinal) >= 0) score -= 80000;
            if (name.IndexOf("button", System.StringComparison.Ordinal) >= 0) score -= 80000;
            if (name.IndexOf("checkbox", System.StringComparison.Ordinal) >= 0) score -= 80000;

            float w = sprite.textureRect.width;
            float h = sprite.textureRect.height;
            // Under 24 pixels on either side is too small to be a panel.
            if (w < 24f || h < 24f) score -= 60000;

            // The size bonus stops at 30000, which is reached at 600000 square pixels.
            return score + (int)Mathf.Min(w * h / 20f, 30000f);
        }

        private static void Collect(Transform root, List<Image> into)
        {
            if (root == null) return;
            Image[] found = root.GetComponentsInChildren<Image>(true);
            for (int index = 0; index < found.Length; index++)
            {
                if (found[index] == null || found[index].sprite == null || found[index].sprite.texture == null) continue;
                // The roots overlap (the panels sit under the inventory), so each image is added
                // only once.
                if (!into.Contains(found[index])) into.Add(found[index]);
            }
        }

        /// <summary>Which of these the backdrop will use - shown by 'panel' so choosing is not guesswork.</summary>
        private static List<Image> Candidates()
        {
            var found = new List<Image>();
            InventoryGui inventory = InventoryGui.instance;
            if (inventory == null) return found;

            // Rooted at the inventory itself, then its panels, each image once.
            Collect(inventory.transform, found);
            Collect(inventory.m_crafting, found);
            Collect(inventory.m_player, found);
            Collect(inventory.m_container, found);
            Collect(inventory.m_info, found);
            return found;
        }

        private static string PathOf(Transform node)
        {
            if (node == null) return "?";
            string path = node.name;
            Transform parent = node.parent;
            // Names at most six ancestors, to keep the log line short.
            for (int depth = 0; parent != null && depth < 6; parent = parent.parent, depth++)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }

        /// <summary>Names only, best guess first.</summary>
        public static string ListSprites(int limit)
        {
            List<Image> candidates = Candidates();
            if (candidates.Count == 0) return "The inventory does not exist yet - load into a world first.";

            // De-duplicated, then printed best guess first, separated by commas.
            var unique = new List<string>();
            var scores = new List<int>();
            for (int index = 0; index < candidates.Count; index++)
            {
                string name = candidates[index].sprite.name;
                if (unique.Contains(name)) continue;
                unique.Add(name);
                scores.Add(Score(candidates[index].sprite));
            }

            if (unique.Count == 0) return "No sprites found.";

            var builder = new StringBuilder();
            // Each round takes the highest score left, and ties go to the earlier one. A limit of
            // 0 gives an empty string.
            for (int printed = 0; printed < limit && unique.Count > 0; printed++)
            {
                int best = 0;
                for (int index = 1; index < scores.Count; index++)
                {
                    if (scores[index] > scores[best]) best = index;
                }
                if (builder.Length > 0) builder.Append(", ");
                builder.Append(unique[best]);
                unique.RemoveAt(best);
                scores.RemoveAt(best);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Every sprite under the inventory with its size, its pixels measured,
        /// and where it lives - ranked by the same score the backdrop gets, so the
        /// likeliest panel comes first.
        /// </summary>
        public static string DumpPanel(int limit)
        {
            List<Image> candidates = Candidates();
            if (candidates.Count == 0) return "The inventory does not exist yet - load into a world first.";

            var ordered = new List<Image>(candidates);
            // Highest score first.
            ordered.Sort(delegate (Image a, Image b) { return Score(b.sprite).CompareTo(Score(a.sprite)); });

            var builder = new StringBuilder();
            builder.Append(candidates.Count).Append(" image(s) under the inventory, drawn in ")
                .Append(QualitySettings.activeColorSpace).Append(" colour. Best guess first:");
            var seen = new List<string>();
            int printed = 0;
            for (int index = 0; index < ordered.Count && printed < limit; index++)
            {
                Sprite sprite = ordered[index].sprite;
                // One line per sprite name, showing the tint and path of its highest-ranked image.
                if (seen.Contains(sprite.name)) continue;
                seen.Add(sprite.name);
                printed++;

                Rect bounds = sprite.textureRect;
                builder.Append("\n").Append(printed).Append(". ").Append(sprite.name)
                    .Append("  ").Append((int)bounds.width).Append("x").Append((int)bounds.height)
                    .Append("  border ").Append(sprite.border)
                    .Append("  tint ").Append(Hex(ordered[index].color))
                    .Append("  pixels ").Append(Hex(Average(sprite)))
                    .Append("  at ").Append(PathOf(ordered[index].transform));
            }

            return builder.ToString();
        }

        private static string Hex(Color colour)
        {
            return "#" + ColorUtility.ToHtmlStringRGBA(colour);
        }

        /// <summary>Alpha-weighted mean of the sprite's pixels - transparent rim excluded.</summary>
        private static Color Average(Sprite sprite)
        {
            Texture2D copy = Grab(sprite);
            if (copy == null) return new Color(0, 0, 0, 0);
            try
            {
                Color32[] pixels = copy.GetPixels32();
                double red = 0;
                double green = 0;
                double blue = 0;
                double weight = 0;
                for (int index = 0; index < pixels.Length; index++)
                {
                    double a = pixels[index].a / 255d;
                    // Pixels under about 2% alpha are skipped, so the transparent rim does not
                    // pull the mean towards black.
                    if (a <= 0.02) continue;
                    red += pixels[index].r * a;
                    green += pixels[index].g * a;
                    blue += pixels[index].b * a;
                    weight += a;
                }
                if (weight <= 0) return new Color(0, 0, 0, 0);
                return new Color((float)(red / weight / 255d), (float)(green / weight / 255d), (float)(blue / weight / 255d), 1f);
            }
            finally
            {
                // The copy is temporary and is destroyed even if averaging throws.
                Object.Destroy(copy);
            }
        }
    }
}
