// Stand-in for Unity's renderer as plain data: textures hold pixels (a PNG's size is read on
// load), render textures and Blit copy them, shaders list their properties, materials and property
// blocks hold values, renderers hold materials and blocks. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21, OpenGLCore = 17 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    [Flags] public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20, RGB9e5Float = 22, BC6H = 24, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static partial class SystemInfo
    {
        /// <summary>
        /// This is fixed to Vulkan here, whereas Unity reports the graphics device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public static partial class QualitySettings
    {
        /// <summary>
        /// This is settable here. Unity's is read-only and follows the project's colour space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static partial class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public partial class Texture : Object
    {
        internal Color[] pixels = Array.Empty<Color>();
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
        public float mipMapBias { get; set; }
        public bool isDataSRGB { get; protected set; } = true;

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            pixels = new Color[w * h];
        }

        /// <summary>Nearest-neighbour sample of this texture at normalised coordinates.</summary>
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            int x = Math.Min(width - 1, (int)(u * width)), y = Math.Min(height - 1, (int)(v * height));
            return pixels[y * width + x];
        }
    }

    public sealed partial class Texture2D : Texture
    {
        bool readable = true;
        public TextureFormat format { get; }
        public int mipmapCount { get; private set; }
        public bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            isDataSRGB = !linear;
            Resize(width, height);
            mipChain_ = mipChain;
            mipmapCount = Mips(width, height);
        }
        readonly bool mipChain_;
        int Mips(int w, int h) => mipChain_ ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h)))) : 1;

        void Readable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public Color32[] GetPixels32() { Readable(); return pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixels(Color[] colors) { Readable(); Fill(colors); }
        public void SetPixels32(Color32[] colors) { Readable(); Fill(colors.Select(c => (Color)c).ToArray()); }
        /// <summary>
        /// The array is indexed directly, so coordinates outside the texture throw or read from
        /// another row. Unity clamps or repeats them according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Readable(); return pixels[y * width + x]; }
        void Fill(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size does not match the texture.");
            pixels = (Color[])colors.Clone();
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }

        /// <summary>Reads from the active render texture into this texture at the destination.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            // With no active render texture this throws. Unity reads from the screen instead.
            var from = RenderTexture.active ?? throw new InvalidOperationException("No active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        /// <summary>Takes the size of a PNG image; anything else is refused.</summary>
        internal bool Load(byte[] data, bool markNonReadable)
        {
            // Only the width and height in the PNG header are read; the pixels are left zeroed and
            // the format is unchanged. Unity decodes the whole image and also accepts JPG, which
            // is refused here.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            Resize(w, h);
            mipmapCount = Mips(w, h);
            readable = !markNonReadable;
            return true;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable) => texture.Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Load(data, false);
    }

    public sealed partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Resize(width, height);
            this.format = format;
            // Default counts as linear here. Unity resolves Default from the project's colour
            // space, which means sRGB in a linear project.
            isDataSRGB = readWrite == RenderTextureReadWrite.sRGB;
        }
        /// <summary>
        /// A new texture is made on every call, the depth argument is ignored, and ReleaseTemporary
        /// destroys the texture. Unity keeps temporaries in a pool and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new(width, height, depthBuffer, format, readWrite);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source into the target, scaling it to the target's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Sampling is nearest-neighbour whatever the source's filterMode is. Unity filters a
            // blit according to that mode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + .5f) / dest.width, (y + .5f) / dest.height);
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed partial class Shader : Object
    {
        internal readonly struct Property
        {
            internal readonly string Name; internal readonly ShaderPropertyType Type; internal readonly ShaderPropertyFlags Flags;
            internal Property(string name, ShaderPropertyType type, ShaderPropertyFlags flags) { Name = name; Type = type; Flags = flags; }
        }
        static readonly Dictionary<string, Shader> Known = new();
        static readonly Dictionary<string, int> Ids = new();
        readonly List<Property> properties = new();

        static Shader()
        {
            new Shader("Sprites/Default").Add("_MainTex", ShaderPropertyType.Texture).Add("_Color", ShaderPropertyType.Color);
        }

        /// <summary>Declares a shader by name, found afterwards by Find; Add lists its properties.</summary>
        public Shader(string name)
        {
            this.name = name;
            Known[name] = this;
        }
        public Shader Add(string property, ShaderPropertyType type, ShaderPropertyFlags flags = ShaderPropertyFlags.None)
        {
            properties.Add(new Property(property, type, flags));
            PropertyToID(property);
            return this;
        }

        /// <summary>
        /// Only shaders built through the constructor are found, including Sprites/Default from the
        /// static constructor. Unity finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => Known.TryGetValue(name, out var shader) && shader ? shader : null;
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        public int GetPropertyCount() => properties.Count;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].Name);
        public string GetPropertyName(int index) => properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].Type;
        public ShaderPropertyFlags GetPropertyFlags(int index) => properties[index].Flags;
    }

    /// <summary>Typed values by property id, shared by materials and property blocks.</summary>
    public partial class PropertyValues
    {
        internal readonly Dictionary<int, Color> colors = new();
        internal readonly Dictionary<int, Vector4> vectors = new();
        internal readonly Dictionary<int, Texture> textures = new();
        internal bool Empty => colors.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        internal void CopyFrom(PropertyValues other)
        {
            Clear();
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
            foreach (var pair in other.vectors) vectors[pair.Key] = pair.Value;
            foreach (var pair in other.textures) textures[pair.Key] = pair.Value;
        }
        internal void Clear() { colors.Clear(); vectors.Clear(); textures.Clear(); }
    }

    public sealed partial class Material : Object
    {
        internal readonly PropertyValues values = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; values.CopyFrom(source.values); name = source.name; }
        /// <summary>
        /// An unset colour gives clear here rather than the default the shader declares, as Unity
        /// would return. Vectors and textures likewise give zero and null.
        /// </summary>
        public Color GetColor(int id) => values.colors.TryGetValue(id, out var c) ? c : Color.clear;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => values.colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => values.vectors.TryGetValue(id, out var v) ? v : default;
        public void SetVector(int id, Vector4 value) => values.vectors[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Texture GetTexture(int id) => values.textures.TryGetValue(id, out var t) ? t : null;
        public void SetTexture(int id, Texture value) => values.textures[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture mainTexture { get => GetTexture(Shader.PropertyToID("_MainTex")); set => SetTexture(Shader.PropertyToID("_MainTex"), value); }
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new();
        public bool isEmpty => values.Empty;
        public void Clear() => values.Clear();
        public bool HasColor(int id) => values.colors.ContainsKey(id);
        public Color GetColor(int id) => values.colors.TryGetValue(id, out var c) ? c : Color.clear;
        public void SetColor(int id, Color value) => values.colors[id] = value;
        public bool HasVector(int id) => values.vectors.ContainsKey(id);
        public Vector4 GetVector(int id) => values.vectors.TryGetValue(id, out var v) ? v : default;
        public void SetVector(int id, Vector4 value) => values.vectors[id] = value;
        public bool HasTexture(int id) => values.textures.ContainsKey(id);
        public Texture GetTexture(int id) => values.textures.TryGetValue(id, out var t) ? t : null;
        public void SetTexture(int id, Texture value) => values.textures[id] = value;
    }

    public partial class Renderer : Component
    {
        PropertyValues whole = new();
        Dictionary<int, PropertyValues> slots = new();
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool enabled { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values.CopyFrom(whole);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (slots.TryGetValue(materialIndex, out var slot)) properties.values.CopyFrom(slot); else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => whole.CopyFrom(properties.values);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (!slots.TryGetValue(materialIndex, out var slot)) slots[materialIndex] = slot = new PropertyValues();
            slot.CopyFrom(properties.values);
        }

        internal override object CloneObject()
        {
            var clone = (Renderer)base.CloneObject();
            clone.whole = new PropertyValues();
            clone.slots = new Dictionary<int, PropertyValues>();
            clone.sharedMaterials = (Material[])sharedMaterials.Clone();
            return clone;
        }
    }

    public sealed partial class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new();
    }

    public sealed partial class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new();
    }

    public sealed partial class MeshRenderer : Renderer { }

    public sealed partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
