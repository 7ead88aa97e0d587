// Stand-in for the Unity engine's textures, sprites, materials, meshes and renderers: they hold values, nothing is drawn.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Holds texture, sprite, material, mesh and renderer values without drawing anything. Textures
    /// keep a flat Color array that the pixel methods, Blit, GL.Clear and LoadImage edit directly.
    /// RenderTexture.active is the shared target that ReadPixels and GL.Clear both use.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        // Row-major pixels, row 0 at the bottom.
        internal Color[] pixels = new Color[0];

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored, whereas Unity keeps the format and builds
        /// mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public Color GetPixel(int x, int y)
        {
            // Coordinates are always clamped here, whatever wrapMode says; Unity clamps or repeats
            // them according to the wrap mode.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void Apply()
        {
        }

        // Copies the source rect of RenderTexture.active to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y;
                    if (rx < 0 || ry < 0 || rx >= src.width || ry >= src.height) continue;
                    SetPixel(destX + x, destY + y, src.pixels[ry * src.width + rx]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        internal RenderTexture(int width, int height)
        {
            Resize(width, height);
        }

        /// <summary>
        /// The last three arguments are ignored and a new texture is always allocated, whereas
        /// Unity reuses pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) DestroyImmediate(temp);
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null)
            {
                for (int i = 0; i < rt.pixels.Length; i++) rt.pixels[i] = backgroundColor;
            }
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into dest, scaled to dest's size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            // The source's filterMode is ignored here, whereas Unity filters by it.
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG data into the texture, resized to the image; false if it can't be decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null) return false;

            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                // stb's first row is the top one; the texture's row 0 is the bottom one.
                int row = (img.Height - 1 - y) * img.Width;
                for (int x = 0; x < img.Width; x++)
                {
                    int i = (row + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get; private set; }
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        }

        // pivot is a fraction of rect and may lie outside 0..1.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            Sprite s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.textureRect = rect;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.pixelsPerUnit = pixelsPerUnit;
            return s;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>
        /// Any name yields a shader, made and cached on first request, whereas Unity returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!shaders.TryGetValue(name, out s) || s == null)
            {
                s = new Shader();
                s.name = name;
                shaders[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        /// <summary>
        /// Only values set on this material count here, whereas Unity's HasProperty asks the
        /// shader.
        /// </summary>
        public bool HasProperty(string name)
        {
            return floats.ContainsKey(name) || colors.ContainsKey(name);
        }

        public bool HasFloat(string name)
        {
            return floats.ContainsKey(name);
        }

        public bool HasColor(string name)
        {
            return colors.ContainsKey(name);
        }

        public float GetFloat(string name)
        {
            float v;
            floats.TryGetValue(name, out v);
            return v;
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public Color GetColor(string name)
        {
            Color c;
            colors.TryGetValue(name, out c);
            return c;
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; private set; }

        /// <summary>
        /// Bounds change only through this call, whereas Unity also recalculates them when
        /// triangles are assigned.
        /// </summary>
        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            for (int i = 1; i < vertices.Length; i++)
            {
                min = Vector3.Min(min, vertices[i]);
                max = Vector3.Max(max, vertices[i]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        // No per-renderer copy is made: material is the shared material.
        public Material material
        {
            // Unity instead clones the shared material on the first read of material.
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
