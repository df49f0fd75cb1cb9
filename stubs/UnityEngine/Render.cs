/*
 * Stand-in of the Unity engine's render assets and animation: textures that hold their pixels,
 * render textures and Blit to copy them, materials and renderers that only hold their references,
 * fonts, and the legacy Animation with states whose time advances while they are enabled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public virtual int mipmapCount => 1;

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        readonly bool mips;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) { Resize(width, height); mips = mipmap; }
        /// <summary>
        /// A mipmapped texture reports a fixed 2 here whatever its size, unlike Unity, which counts
        /// every level down to 1x1.
        /// </summary>
        public override int mipmapCount => mips ? 2 : 1;

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        /// <summary>Takes the size from a PNG header; the pixels stay transparent.</summary>
        public bool LoadImage(byte[] data)
        {
            // Anything without the PNG signature fails here, JPG included, while Unity decodes JPG
            // as well.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
        static int BigEndian(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] p) => pixels = (Color32[])p.Clone();
        public void Apply(bool updateMipmaps = true) { }

        public void ReadPixels(Rect r, int x, int y)
        {
            var src = RenderTexture.active;
            if (!src) return;
            for (int j = 0; j < (int)r.height && j < height; j++)
                for (int i = 0; i < (int)r.width && i < width; i++)
                    pixels[(y + j) * width + x + i] = src.pixels[((int)r.y + j) * src.width + (int)r.x + i];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        RenderTexture(int w, int h) { Resize(w, h); }
        /// <summary>
        /// Each call builds a new texture and ReleaseTemporary destroys it, unlike Unity, which
        /// pools temporary textures for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format) => new RenderTexture(w, h);
        public static void ReleaseTemporary(RenderTexture rt) => Object.Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled by nearest pixel.</summary>
        public static void Blit(Texture src, RenderTexture dst)
        {
            for (int j = 0; j < dst.height; j++)
                for (int i = 0; i < dst.width; i++)
                    dst.pixels[j * dst.width + i] = src.pixels.Length == 0 ? default
                        : src.pixels[j * src.height / dst.height * src.width + i * src.width / dst.width];
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; mainTexture = source.mainTexture; color = source.color; }
        /// <summary>
        /// Answers the same two names for every shader, unlike Unity, which asks the material's
        /// shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color" || property == "_MainTex";
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone;
    }

    public class Font : Object
    {
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
        public WrapMode wrapMode = WrapMode.Loop;
    }

    /// <summary>Not an engine object: it reads as false only when missing.</summary>
    public class AnimationState
    {
        public string name;
        public bool enabled;
        public float weight, time, speed = 1f, length;
        public int layer;
        public WrapMode wrapMode;
        public static implicit operator bool(AnimationState s) => s != null;
    }

    public class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> states = new List<AnimationState>();

        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();

        public void AddClip(AnimationClip clip, string newName) =>
            states.Add(new AnimationState { name = newName, length = clip.length, wrapMode = clip.wrapMode });

        /// <summary>Plays one state alone, from its start.</summary>
        public bool Play(string name)
        {
            var s = this[name];
            if (s == null) return false;
            foreach (var o in states) if (o != s && o.layer == s.layer) { o.enabled = false; o.weight = 0; }
            // Time restarts at zero even when the state is already playing, unlike Unity, which
            // leaves a playing animation where it is.
            s.enabled = true; s.weight = 1f; s.time = 0f;
            return true;
        }

        public bool IsPlaying(string name) { var s = this[name]; return s != null && s.enabled; }

        internal override void OnCloned() => states = states.Select(s => (AnimationState)s.MemberwiseCloneState()).ToList();

        void Update()
        {
            foreach (var s in states)
                if (s.enabled)
                {
                    s.time += Time.deltaTime * s.speed;
                    if (s.wrapMode == WrapMode.Once && s.time >= s.length) { s.enabled = false; s.weight = 0; }
                }
        }
    }

    internal static class StateCopy
    {
        internal static object MemberwiseCloneState(this AnimationState s) =>
            new AnimationState { name = s.name, enabled = s.enabled, weight = s.weight, time = s.time, speed = s.speed, length = s.length, layer = s.layer, wrapMode = s.wrapMode };
    }
}
