// Stand-in for Unity's meshes, materials, textures and renderers: the data is held on the CPU and
// copies and readbacks are carried out for real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true, whereas in Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        // All sub-meshes one after the other, as Unity gives them.
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes = new List<int[]> { (int[])value.Clone() }; }
        }
        public void SetTriangles(int[] indices, int subMesh) => subMeshes[subMesh] = (int[])indices.Clone();
        public uint GetIndexCount(int subMesh) => (uint)subMeshes[subMesh].Length;
        public uint GetIndexStart(int subMesh) => (uint)subMeshes.Take(subMesh).Sum(s => s.Length);

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.SetMinMax(Vector3.Min(b.min, v), Vector3.Max(b.max, v));
            bounds = b;
        }

        internal override Object Clone()
        {
            var m = (Mesh)MemberwiseClone();
            m.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            m.name = name + "(Clone)";
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string property)
        {
            if (!ids.TryGetValue(property, out int id)) ids[property] = id = ids.Count + 1;
            return id;
        }
        /// <summary>
        /// Every call makes a new shader, so two calls never give the same object, and Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string shaderName) => new Shader { name = shaderName };
    }

    // A material has the properties that were set on it.
    public class Material : Object
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public bool HasProperty(int id) => floats.ContainsKey(id) || colors.ContainsKey(id);
        public bool HasProperty(string property) => HasProperty(Shader.PropertyToID(property));
        public float GetFloat(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        public float GetFloat(string property) => GetFloat(Shader.PropertyToID(property));
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string property, float value) => SetFloat(Shader.PropertyToID(property), value);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default(Color);
        public Color GetColor(string property) => GetColor(Shader.PropertyToID(property));
        public void SetColor(int id, Color value) => colors[id] = value;
        public void SetColor(string property, Color value) => SetColor(Shader.PropertyToID(property), value);
    }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        // Nearest texel at uv, clamped to the edges.
        internal Color32 Sample(float u, float v)
        {
            int x = Mathf.Clamp(Mathf.FloorToInt(u * width), 0, width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored and only level 0 exists, whereas Unity
        /// allocates the mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
            : base(width, height) { format = textureFormat; }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            return (Color32[])pixels.Clone();
        }

        // Level 0 of the raw data in this texture's format; the mip levels after it are left out.
        public void LoadRawTextureData(byte[] data)
        {
            int size = format == TextureFormat.R8 ? 1 : format == TextureFormat.RGB24 ? 3 : 4;
            if (data.Length < pixels.Length * size) throw new ArgumentException("LoadRawTextureData: not enough data provided");
            for (int i = 0, o = 0; i < pixels.Length; i++, o += size)
                pixels[i] = size == 1 ? new Color32(data[o], 0, 0, 255)
                    : size == 3 ? new Color32(data[o], data[o + 1], data[o + 2], 255)
                    : format == TextureFormat.ARGB32 ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o])
                    : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// Only makeNoLongerReadable has an effect, whereas Unity also uploads the pixels to the
        /// GPU and, with updateMipmaps, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary destroys it at once, whereas Unity
        /// keeps released temporaries in a pool for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Each destination texel takes the source texel nearest to its uv times scale plus offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Sampling is always nearest and clamped, whatever the source's filterMode and
            // wrapMode; Unity's blit honours them, so bilinear or repeating sources come out
            // differently there.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x,
                        (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, whereas Unity answers for the actual graphics device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];

        // The world box around the mesh of this object's MeshFilter.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(new Bounds(transform.TransformPoint(corner), Vector3.zero));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
}
