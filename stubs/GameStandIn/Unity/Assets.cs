// Stands in for Unity's assets: Texture/Texture2D (real pixel arrays), RenderTexture and
// Graphics.Blit (a pixel copy), Sprite, Font, Material/Shader, AudioClip/AudioSource (a play is
// recorded, no sound), Resources.FindObjectsOfTypeAll over the live objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];
        internal int Width;
        internal int Height;

        public virtual int width { get => Width; set => Width = value; }
        public virtual int height { get => Height; set => Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h)
        {
            Width = w;
            Height = h;
            Pixels = new Color32[Math.Max(0, w * h)];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; }
        public bool isReadable { get; set; } = true;

        /// <summary>
        /// Each read builds a new 4x4 white texture in this stub, where Unity hands back one shared
        /// built-in texture.
        /// </summary>
        public static Texture2D whiteTexture
        {
            get
            {
                var t = new Texture2D(4, 4);
                t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return t;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            Pixels[y * Width + x] = color;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here; Unity clamps or repeats them according
        /// to the texture's wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            if (Width == 0 || Height == 0) return Color.clear;
            x = Mathf.Clamp(x, 0, Width - 1);
            y = Mathf.Clamp(y, 0, Height - 1);
            return Pixels[y * Width + x];
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i];
        }

        public Color[] GetPixels() { return Pixels.Select(p => (Color)p).ToArray(); }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }

        /// <summary>
        /// Apply does nothing in this stub because reads come straight from the pixel array; in
        /// Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            return true;
        }

        /// <summary>Copies pixels from RenderTexture.active (rect in its pixels) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.Width || sy >= from.Height || dx >= Width || dy >= Height) continue;
                    Pixels[dy * Width + dx] = from.Pixels[sy * from.Width + sx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a fresh texture in this stub, where Unity draws from a pool of temporary
        /// textures and may return a reused one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
        /// <summary>
        /// Release does nothing here; Unity frees the texture's GPU memory.
        /// </summary>
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Scales the source's pixels onto the target (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity makes dest the active RenderTexture after a Blit; this stub leaves
            // RenderTexture.active as it was, so a following ReadPixels reads whatever was active
            // before.
            if (source == null || dest == null || source.Width == 0 || source.Height == 0) return;
            for (int y = 0; y < dest.Height; y++)
                for (int x = 0; x < dest.Width; x++)
                    dest.Pixels[y * dest.Width + x] = source.Pixels[(y * source.Height / dest.Height) * source.Width + x * source.Width / dest.Width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector4 border { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, 0, Vector4.zero);
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, 0, Vector4.zero);
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, int meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; fontNames = new[] { name }; }

        public string[] fontNames { get; set; } = new string[0];
        public bool dynamic => true;
        public int fontSize { get; set; } = 16;
        public int lineHeight => Mathf.RoundToInt(fontSize * 1.2f);
        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { fontSize = size };
        }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames, fontSize = size };
        }
        /// <summary>
        /// A fixed list of three names in this stub; Unity lists the fonts installed on the
        /// machine.
        /// </summary>
        public static string[] GetOSInstalledFontNames() { return new[] { "Arial", "DejaVu Sans", "Liberation Sans" }; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] materials { get; set; } = new Material[0];
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public sealed class AudioClip : Object
    {
        /// <summary>Seconds.</summary>
        public float length { get; set; }
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 1;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, channels = channels, frequency = frequency, length = lengthSamples / (float)frequency };
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip played so far, by name, oldest first (nothing is heard).</summary>
        public static readonly List<string> Played = new List<string>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop in this stub, since no clip ever ends; in Unity it turns
        /// false once a non-looping clip finishes.
        /// </summary>
        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
            Played.Add(clip.name);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) Played.Add(clip.name);
        }

        public void Stop() { isPlaying = false; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null) Played.Add(clip.name);
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static class Resources
    {
        /// <summary>Every object of the type that exists, assets (prefabs, fonts, textures) included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return StandInRuntime.AllObjectsIncludingAssets().OfType<T>().ToArray();
        }

        /// <summary>
        /// Matches by object name among live objects in this stub; Unity loads the asset at that
        /// path under the project's Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            return StandInRuntime.AllObjectsIncludingAssets().OfType<T>().FirstOrDefault(o => o.name == path);
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return (T)(Object)(Load<Font>(path) ?? new Font(path));
            return Load<T>(path);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
