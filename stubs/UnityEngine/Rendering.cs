// Stand-in for Unity's rendering data (Mesh, Texture2D with ImageConversion.LoadImage, Sprite, Shader,
// Material) and renderer components: data holders only, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4
}

public enum TextureWrapMode
{
    Repeat,
    Clamp
}

public enum FilterMode
{
    Point,
    Bilinear
}

public enum SpriteMeshType
{
    FullRect,
    Tight
}

public sealed class Mesh : Object
{
    private Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
    private Vector2[] m_UV = Array.Empty<Vector2>();
    private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
    private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
    private int[][] m_SubMeshes = { Array.Empty<int>() };
    private IndexFormat m_IndexFormat;

    public bool isReadable { get; private set; } = true;
    public Bounds bounds { get; set; }
    public int vertexCount => m_Vertices.Length;

    public IndexFormat indexFormat
    {
        get => m_IndexFormat;
        set
        {
            CheckCount(m_Vertices.Length, value);
            m_IndexFormat = value;
        }
    }

    public int subMeshCount
    {
        get => m_SubMeshes.Length;
        set
        {
            int old = m_SubMeshes.Length;
            Array.Resize(ref m_SubMeshes, Math.Max(value, 0));
            for (int i = old; i < value; i++)
            {
                m_SubMeshes[i] = Array.Empty<int>();
            }
        }
    }

    public Vector3[] vertices
    {
        get => Read(m_Vertices);
        set
        {
            CheckCount(value.Length, m_IndexFormat);
            m_Vertices = (Vector3[])value.Clone();
            RecalculateBounds();
        }
    }

    public Vector3[] normals
    {
        get => Read(m_Normals);
        set => m_Normals = Channel(value);
    }

    public Vector2[] uv
    {
        get => Read(m_UV);
        set => m_UV = Channel(value);
    }

    public BoneWeight[] boneWeights
    {
        get => Read(m_BoneWeights);
        set => m_BoneWeights = Channel(value);
    }

    public Matrix4x4[] bindposes
    {
        get => (Matrix4x4[])m_Bindposes.Clone();
        set => m_Bindposes = (Matrix4x4[])value.Clone();
    }

    public int[] triangles
    {
        get => Read(m_SubMeshes.SelectMany(sub => sub).ToArray());
        set
        {
            subMeshCount = 1;
            SetTriangles(new List<int>(value), 0, true);
        }
    }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

    public void SetUVs(int channel, List<Vector2> uvs)
    {
        if (channel != 0)
        {
            // Any channel but 0 throws here, while Unity accepts UV channels 0 to 7.
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
        uv = uvs.ToArray();
    }

    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
    {
        if (submesh < 0 || submesh >= m_SubMeshes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(submesh));
        }
        if (triangles.Count % 3 != 0 || triangles.Exists(i => i < 0 || i >= m_Vertices.Length))
        {
            throw new ArgumentException("Triangle indices reference out of bounds vertices.");
        }
        m_SubMeshes[submesh] = triangles.ToArray();
        if (calculateBounds)
        {
            RecalculateBounds();
        }
    }

    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0)
        {
            bounds = default;
            return;
        }
        Vector3 min = m_Vertices[0], max = m_Vertices[0];
        foreach (Vector3 v in m_Vertices)
        {
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        Bounds b = default;
        b.SetMinMax(min, max);
        bounds = b;
    }

    public void UploadMeshData(bool markNoLongerReadable)
    {
        if (markNoLongerReadable)
        {
            isReadable = false;
        }
    }

    private T[] Read<T>(T[] data) => isReadable
        ? (T[])data.Clone()
        : throw new InvalidOperationException("Mesh '" + name + "' is not readable.");

    private T[] Channel<T>(T[] data) => data.Length == 0 || data.Length == m_Vertices.Length
        ? (T[])data.Clone()
        : throw new ArgumentException("The array needs the size of Mesh.vertices.");

    private static void CheckCount(int count, IndexFormat format)
    {
        if (format == IndexFormat.UInt16 && count > 65535)
        {
            throw new ArgumentException("More than 65535 vertices need IndexFormat.UInt32.");
        }
    }
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
}

public sealed class Texture2D : Texture
{
    private Color32[] m_Pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        format = textureFormat;
        // mipChain is ignored and no mip levels exist, while in Unity it decides whether the
        // texture gets a mipmap chain.
        Resize(width, height);
    }

    public TextureFormat format { get; }
    public bool isReadable { get; private set; } = true;

    internal void Resize(int width, int height)
    {
        this.width = width;
        this.height = height;
        m_Pixels = new Color32[width * height];
    }

    internal void MakeNoLongerReadable()
    {
        isReadable = false;
        m_Pixels = null;
    }

    public void SetPixels32(Color32[] colors)
    {
        if (!isReadable)
        {
            throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
        if (colors.Length != m_Pixels.Length)
        {
            throw new ArgumentException("Array size must be at least width*height.");
        }
        m_Pixels = (Color32[])colors.Clone();
    }

    public Color32[] GetPixels32() => isReadable
        ? (Color32[])m_Pixels.Clone()
        : throw new InvalidOperationException("Texture '" + name + "' is not readable.");

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        // Only the readable flag changes and updateMipmaps is ignored. Unity also uploads the
        // pixels to the GPU.
        if (makeNoLongerReadable)
        {
            MakeNoLongerReadable();
        }
    }
}

public static class ImageConversion
{
    private static readonly byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        // Only the fixed signature and a checked IHDR chunk are read, and only for the size. The
        // pixels stay as Resize leaves them. Unity decodes the whole PNG or JPG image into the
        // texture and accepts JPG data, which fails here.
        if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(signature)
            || BigEndian(data, 8) != 13 || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            || Crc(data.AsSpan(12, 17)) != (uint)BigEndian(data, 29))
        {
            return false;
        }
        int width = BigEndian(data, 16), height = BigEndian(data, 20);
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        tex.Resize(width, height);
        if (markNonReadable)
        {
            tex.MakeNoLongerReadable();
        }
        return true;
    }

    private static int BigEndian(byte[] data, int offset) => data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
            }
        }
        return ~crc;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
        SpriteMeshType meshType = SpriteMeshType.Tight)
    {
        if (!texture)
        {
            throw new ArgumentNullException(nameof(texture));
        }
        if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
        {
            Debug.LogError("Could not create sprite: the rectangle lies outside the texture.");
            return null;
        }
        // pivot, pixelsPerUnit, extrude and meshType are ignored and not stored, though Unity's
        // sprite keeps its pivot and pixels per unit.
        return new Sprite { texture = texture, rect = rect };
    }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

    public List<string> propertyNames { get; set; } = new List<string>();

    public static Shader Find(string name)
    {
        // An unknown name gives a new empty shader here, never null. Unity's Shader.Find returns
        // null when no shader of that name exists.
        if (!found.TryGetValue(name, out Shader shader) || !shader)
        {
            found[name] = shader = new Shader { name = name };
        }
        return shader;
    }
}

public class Material : Object
{
    private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    private Dictionary<string, Color> colors = new Dictionary<string, Color>();
    private Dictionary<string, float> floats = new Dictionary<string, float>();

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Shader shader { get; set; }

    /// <summary>
    /// With this stub's Find the property list starts empty, so HasProperty is false until
    /// propertyNames is filled. Unity reads the properties from the real shader.
    /// </summary>
    public bool HasProperty(string name) => shader && shader.propertyNames.Contains(name);
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public void SetColor(string name, Color value) => colors[name] = value;
    public void SetFloat(string name, float value) => floats[name] = value;
}

public class Renderer : Component
{
    [SerializeField]
    private Material[] m_Materials = Array.Empty<Material>();

    [field: SerializeField]
    public bool enabled { get; set; } = true;

    public Material[] sharedMaterials
    {
        get => (Material[])m_Materials.Clone();
        set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
    }

    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set => sharedMaterials = new[] { value };
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    [SerializeField]
    private Transform[] m_Bones = Array.Empty<Transform>();

    [field: SerializeField]
    public Transform rootBone { get; set; }

    [field: SerializeField]
    public Mesh sharedMesh { get; set; }

    [field: SerializeField]
    public Bounds localBounds { get; set; }

    [field: SerializeField]
    public bool updateWhenOffscreen { get; set; }

    public Transform[] bones
    {
        get => (Transform[])m_Bones.Clone();
        set => m_Bones = (Transform[])(value ?? Array.Empty<Transform>()).Clone();
    }
}

public class MeshFilter : Component
{
    [SerializeField]
    private Mesh m_Mesh;

    public Mesh sharedMesh
    {
        get => m_Mesh;
        set => m_Mesh = value;
    }
}
