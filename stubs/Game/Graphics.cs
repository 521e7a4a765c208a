// Stand-in for Unity's rendering types (UnityEngine.CoreModule and ImageConversionModule): renderers,
// meshes, materials, shaders, textures and sprites hold what is set on them; PNGs are decoded and
// encoded for real through StbImageSharp and StbImageWriteSharp. Nothing is drawn: a screen capture
// is a blank image of the screen's size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>The built-in shaders and the properties each one has.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new()
        {
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_EmissionColor" },
        };

        private static readonly Dictionary<string, Shader> Found = new();

        internal readonly HashSet<int> Properties = new();

        public static Shader Find(string name)
        {
            if (Found.TryGetValue(name, out var s) && s) return s;
            // Only these three names are found in this stub, and any other name gives null.
            // Unity's Shader.Find also finds every other shader included in the build.
            if (!BuiltIn.TryGetValue(name, out var props)) return null;
            s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            foreach (var p in props) s.Properties.Add(PropertyToID(p));
            return Found[name] = s;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new();
        private readonly Dictionary<int, Texture> _textures = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(int id) => shader != null && shader.Properties.Contains(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) { if (HasProperty(id)) _colors[id] = c; }
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : Color.white;
        public void SetTexture(int id, Texture t) { if (HasProperty(id)) _textures[id] = t; }
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var t) ? t : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        /// <summary>Row by row from the bottom, as Unity keeps them.</summary>
        internal Color32[] Pixels = Array.Empty<Color32>();

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip-chain arguments are ignored in this stub; every texture holds
            // 32-bit colours.
            Resize(width, height);
        }

        /// <summary>Copies from the active render target (the screen when none is set).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx >= width || dy >= height) continue;
                    Pixels[dy * width + dx] = from != null && sx < from.width && sy < from.height ? from.Pixels[sy * from.width + sx] : default;
                }
        }

        /// <summary>
        /// Apply does nothing here because pixels are only kept in memory; Unity uploads them to
        /// the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture in this stub, whereas Unity hands out pooled ones that
        /// ReleaseTemporary returns to the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn here, so the screen is blank (black, opaque).</summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture target)
        {
            for (var i = 0; i < target.Pixels.Length; i++) target.Pixels[i] = new Color32(0, 0, 0, 255);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render target, scaled to fit (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.width == 0 || source.height == 0
                        ? default
                        : source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, which takes its size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (var y = 0; y < image.Height; y++)
                for (var x = 0; x < image.Width; x++)
                {
                    var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.Pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            var rgba = new byte[tex.width * tex.height * 4];
            for (var y = 0; y < tex.height; y++)
                for (var x = 0; x < tex.width; x++)
                {
                    var p = tex.Pixels[y * tex.width + x];
                    var i = ((tex.height - 1 - y) * tex.width + x) * 4;
                    rgba[i] = p.r; rgba[i + 1] = p.g; rgba[i + 2] = p.b; rgba[i + 3] = p.a;
                }
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private int[] _triangles = Array.Empty<int>();

        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; private set; }

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value; }
        /// <summary>
        /// The uv and colors arrays accept any length here. Unity rejects arrays whose length
        /// differs from the vertex count.
        /// </summary>
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<Color> colors { get; set; }

        /// <summary>Checked against the vertices already set, as Unity does.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => _triangles;
            set
            {
                int[] t = value;
                if (t.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Mesh.triangles: some indices reference out of bounds vertices");
                _triangles = t;
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>The world box of what it draws.</summary>
        public Bounds bounds => WorldBounds(LocalBounds());

        protected virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBounds(Bounds local)
        {
            var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (var i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        protected override Bounds LocalBounds() => sprite == null
            ? base.LocalBounds()
            : new Bounds(Vector3.zero, new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit, 0f));
    }
}
