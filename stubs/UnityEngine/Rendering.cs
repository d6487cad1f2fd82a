// Stand-in for the Unity engine's rendering side (not a renderer): meshes, materials, shaders,
// textures that hold their pixels on the CPU, cameras and the scene's render settings, with only
// the members that the mod and the example host call. Nothing is drawn.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum FogMode
    {
        Exponential = 2
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private int[] triangleArray = new int[0];

        // The arrays go in and out as copies, as the engine hands them.
        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set { vertexArray = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { normalArray = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvArray.Clone(); }
            set { uvArray = (Vector2[])value.Clone(); }
        }

        public int[] triangles
        {
            get { return (int[])triangleArray.Clone(); }
            set { triangleArray = (int[])value.Clone(); }
        }

        public int subMeshCount { get; set; } = 1;

        public int vertexCount
        {
            get { return vertexArray.Length; }
        }

        // Bounds are not kept: nothing here reads them.
        public void RecalculateBounds()
        {
        }

        // Each vertex normal is the sum of the normals of the triangles around it, made unit length.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexArray.Length];
            for (int t = 0; t + 2 < triangleArray.Length; t += 3)
            {
                Vector3 a = vertexArray[triangleArray[t]];
                Vector3 ab = vertexArray[triangleArray[t + 1]] - a;
                Vector3 ac = vertexArray[triangleArray[t + 2]] - a;
                Vector3 face = new Vector3(ab.y * ac.z - ab.z * ac.y, ab.z * ac.x - ab.x * ac.z, ab.x * ac.y - ab.y * ac.x);
                for (int k = 0; k < 3; k++) sums[triangleArray[t + k]] += face;
            }
            for (int v = 0; v < sums.Length; v++) sums[v] = sums[v].normalized;
            normalArray = sums;
        }

        internal void CopyFrom(Mesh source)
        {
            vertexArray = source.vertices;
            normalArray = source.normals;
            uvArray = source.uv;
            triangleArray = source.triangles;
            subMeshCount = source.subMeshCount;
        }

        internal override Object CloneObject()
        {
            Mesh copy = new Mesh();
            copy.CopyFrom(this);
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Il2CppReferenceArray<Material>(0);

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new Il2CppReferenceArray<Material>(new Material[] { value }); }
        }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; } = true;

        public int sortingOrder { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        // There are no bones here, so the posed mesh is the shared mesh as it stands; with
        // useScale the renderer's world scale is baked into the vertices.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.CopyFrom(sharedMesh);
            if (!useScale) return;
            Vector3 scale = transform.lossyScale;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = Transform.Scale(scale, vertices[i]);
            mesh.vertices = vertices;
        }
    }

    public sealed class Shader : Object
    {
        private readonly HashSet<string> properties;

        // For the host: the game makes its shaders, each with the properties it exposes.
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<string>(propertyNames);
        }

        public static Shader Find(string name)
        {
            foreach (Shader shader in FindAll<Shader>())
            {
                if (shader.name == name) return shader;
            }
            return null;
        }

        internal bool HasProperty(string propertyName)
        {
            return properties.Contains(propertyName);
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
        }

        public Shader shader { get; }

        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.HasProperty(propertyName);
        }

        public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
        public void SetColor(string propertyName, Color value) { colors[propertyName] = value; }
        public void SetTexture(string propertyName, Texture value) { textures[propertyName] = value; }

        // A value that was never set reads as zero, black or no texture.
        public float GetFloat(string propertyName)
        {
            float value;
            return floats.TryGetValue(propertyName, out value) ? value : 0f;
        }

        public Color GetColor(string propertyName)
        {
            Color value;
            return colors.TryGetValue(propertyName, out value) ? value : new Color(0f, 0f, 0f, 0f);
        }

        public Texture GetTexture(string propertyName)
        {
            Texture value;
            return textures.TryGetValue(propertyName, out value) ? value : null;
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public void SetOverrideTag(string tag, string value) { tags[tag] = value; }
    }

    public class Texture : Object
    {
        // The pixels, row by row from the bottom.
        internal Color32[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds a single level of
        /// Color32 pixels. Unity stores the requested format and, with mipChain, its mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }

        /// <summary>
        /// Pixels can always be read back here. Unity refuses to read a texture that is not
        /// readable, such as one applied with makeNoLongerReadable.
        /// </summary>
        public Il2CppStructArray<Color32> GetPixels32()
        {
            Il2CppStructArray<Color32> copy = new Il2CppStructArray<Color32>(pixels.Length);
            for (int i = 0; i < pixels.Length; i++) copy[i] = pixels[i];
            return copy;
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        // Copies a block of the active render texture into this texture at the given place.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }

        // The pixels already live where they are read, so there is nothing to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // The depth and format arguments are ignored, and each call makes a new texture. Unity
            // keeps a pool and can hand back a texture that was released.
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temporary)
        {
            // A released texture is destroyed at once and then compares equal to null, whereas
            // Unity returns it to its pool.
            Destroy(temporary);
        }
    }

    public static class Graphics
    {
        // Scales the source into the target by taking the nearest source pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left as it was, whereas in Unity dest becomes the active
            // render target after Blit. The copy also ignores the source's filterMode.
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }

        public float depth { get; set; }

        public float nearClipPlane { get; set; } = 0.3f;

        public float fieldOfView { get; set; } = 60f;

        public float aspect { get; set; } = 16f / 9f;

        // The enabled cameras on active GameObjects.
        public static Camera[] allCameras
        {
            get { return FindAll<Camera>().FindAll(c => c.enabled && c.gameObject.activeInHierarchy).ToArray(); }
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; }
    }
}
