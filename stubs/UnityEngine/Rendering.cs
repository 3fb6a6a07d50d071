// Stand-in for the Unity engine's meshes, renderers, shaders, materials and textures. Nothing is
// drawn: these hold and check the data the plug-ins build and read. Written from their calls.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0 }
    public enum FilterMode { Bilinear = 1 }
    public enum SkinQuality { Bone2 = 2 }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        readonly List<string> blendShapes = new List<string>();

        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertexArray.Length; } }
        public int blendShapeCount { get { return blendShapes.Count; } }

        /// <summary>Every sub-mesh's triangles in order; setting them leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get { return subMeshes.SelectMany(t => t).ToArray(); }
            set { Check(value); subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.");
            Check(triangles);
            subMeshes[submesh] = (int[])triangles.Clone();
        }

        void Check(int[] indices)
        {
            if (indices.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            int limit = indexFormat == IndexFormat.UInt32 ? vertexArray.Length : Math.Min(vertexArray.Length, 65536);
            if (indices.Any(i => i < 0 || i >= limit)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
        }

        public void RecalculateBounds() { bounds = Bounds.Around(vertexArray); }
        /// <summary>Tangents only matter to a renderer, which this world has none of.</summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// The mesh stays readable in this stub whatever the flag; in Unity, true frees the CPU
        /// copy, so later reads of its data fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // A second frame for an existing name throws in this stub, whereas Unity adds it as a
            // further frame of that shape. Neither frameWeight nor the deltas are stored.
            if (GetBlendShapeIndex(shapeName) >= 0) throw new ArgumentException("Blend shape '" + shapeName + "' already exists.");
            if (deltaVertices == null || deltaVertices.Length != vertexCount || (deltaNormals != null && deltaNormals.Length != vertexCount))
                throw new ArgumentException("Blend shape '" + shapeName + "' deltas must hold one value per vertex.");
            blendShapes.Add(shapeName);
        }

        public int GetBlendShapeIndex(string blendShapeName) { return blendShapes.IndexOf(blendShapeName); }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return materials.Length == 0 ? null : materials[0]; }
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        /// <summary>The getter hands out a copy; a change counts only once assigned back.</summary>
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }

        /// <summary>Nothing in this world sets a property block.</summary>
        public bool HasPropertyBlock() { return false; }

        internal virtual Mesh DrawnMesh { get { MeshFilter filter = GetComponent<MeshFilter>(); return filter == null ? null : filter.sharedMesh; } }

        /// <summary>The world-space box around the drawn mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                Matrix4x4 world = transform.localToWorldMatrix;
                var corners = new List<Vector3>();
                for (int i = 0; i < 8; i++)
                    corners.Add(world.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return Bounds.Around(corners);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// In this stub the bounds come from sharedMesh through this renderer's own transform,
        /// ignoring bones, rootBone and localBounds, which Unity's skinned bounds follow.
        /// </summary>
        internal override Mesh DrawnMesh { get { return sharedMesh; } }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount) throw new ArgumentOutOfRangeException(nameof(index), "Blend shape index out of bounds.");
            weights[index] = value;
        }
        public float GetBlendShapeWeight(int index) { return weights.TryGetValue(index, out float value) ? value : 0f; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        enum Kind { Color, Float, Texture }
        sealed class Property { internal string Name; internal Kind Kind; internal ShaderPropertyFlags Flags; }
        static readonly List<string> ids = new List<string>();
        static Dictionary<string, Shader> known;
        readonly Property[] properties;

        Shader(string name, params (string name, Kind kind)[] list)
        {
            this.name = name;
            properties = list.Select(p => new Property { Name = p.name, Kind = p.kind, Flags = p.name == "_MainTex" ? ShaderPropertyFlags.MainTexture : ShaderPropertyFlags.None }).ToArray();
        }

        /// <summary>
        /// The built-in shaders the plug-ins ask for, as in a built-in render pipeline (no URP), and
        /// the game's enemy shader with its damage overlay.
        /// </summary>
        public static Shader Find(string name)
        {
            if (known == null)
            {
                var color = ("_Color", Kind.Color); var main = ("_MainTex", Kind.Texture); var emission = ("_EmissionColor", Kind.Color);
                known = new[]
                {
                    new Shader("Standard", color, main, ("_Metallic", Kind.Float), ("_Glossiness", Kind.Float), emission),
                    new Shader("Unlit/Texture", main),
                    new Shader("Unlit/Color", color),
                    new Shader("Sprites/Default", main, color),
                    new Shader("Game/Enemy", color, main, emission, ("_ColorOverlay", Kind.Color), ("_ColorOverlayAmount", Kind.Float)),
                }.ToDictionary(s => s.name);
            }
            return known.TryGetValue(name, out Shader shader) ? shader : null;
        }

        public static int PropertyToID(string name)
        {
            int index = ids.IndexOf(name);
            if (index < 0) { ids.Add(name); index = ids.Count - 1; }
            return index + 1;
        }
        internal static string NameOf(int id) { return id > 0 && id <= ids.Count ? ids[id - 1] : null; }

        /// <summary>
        /// Always true in this stub; Unity reports false for a shader the graphics hardware cannot
        /// run.
        /// </summary>
        public bool isSupported { get { return true; } }
        public int GetPropertyCount() { return properties.Length; }
        public string GetPropertyName(int propertyIndex) { return properties[propertyIndex].Name; }
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) { return properties[propertyIndex].Flags; }
        internal bool Has(string property) { return properties.Any(p => p.Name == property); }
        internal string[] TextureNames { get { return properties.Where(p => p.Kind == Kind.Texture).Select(p => p.Name).ToArray(); } }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        /// <summary>A copy of the source's shader, values and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; }

        public bool HasProperty(string name) { return shader != null && shader.Has(name); }
        public bool HasProperty(int nameID) { return HasProperty(Shader.NameOf(nameID)); }

        T Get<T>(string property, T fallback) { return property != null && values.TryGetValue(property, out object value) ? (T)value : fallback; }
        // Unset colours read as white for _Color, as in the built-in shaders, else as black.
        public Color GetColor(string name) { return Get(name, name == "_Color" ? Color.white : Color.black); }
        public Color GetColor(int nameID) { return GetColor(Shader.NameOf(nameID)); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.NameOf(nameID), value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public float GetFloat(int nameID) { return GetFloat(Shader.NameOf(nameID)); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.NameOf(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetTextureScale(string name, Vector2 value) { values[name + "_ST.scale"] = value; }
        public void SetTextureOffset(string name, Vector2 value) { values[name + "_ST.offset"] = value; }
        public string[] GetTexturePropertyNames() { return shader == null ? new string[0] : shader.TextureNames; }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The texture format, mip chain and linear flag are ignored in this stub, whereas Unity
        /// uses them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public void SetPixels(Color[] colors)
        {
            // This stub only checks the count and keeps no colours, while Unity writes them into
            // the texture.
            if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height");
        }
        /// <summary>Uploads to the graphics card, which this world has none of.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes and takes the image's size; false when they are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            // StbImageSharp also decodes formats such as BMP or TGA, which Unity's LoadImage
            // rejects. markNonReadable is ignored in this stub, and on failure the size is left
            // unchanged, while Unity fills the texture with a small placeholder image.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum ShaderPropertyFlags { None = 0, MainTexture = 128 }
}
