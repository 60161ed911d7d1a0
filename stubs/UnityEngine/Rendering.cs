// Stand-in for Unity's rendering objects (renderers, meshes, materials, shaders, textures, lights, cameras,
// render settings, gizmos): values are kept, nothing is drawn. Cameras project and unproject for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine {
  public class Renderer : Component {
    Material[] materials = Array.Empty<Material>();
    MaterialPropertyBlock block;
    public bool enabled = true;
    public bool forceRenderingOff, receiveShadows = true, allowOcclusionWhenDynamic = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
    public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
    public Material sharedMaterial {
      get => materials.Length > 0 ? materials[0] : null;
      set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
    }
    public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (block != null) properties.CopyFrom(block); }
    public void SetPropertyBlock(MaterialPropertyBlock properties) {
      if (properties == null || properties.isEmpty) { block = null; return; }
      block ??= new MaterialPropertyBlock(); block.Clear(); block.CopyFrom(properties);
    }
    internal virtual Transform BoundsSpace => transform;
    public virtual Bounds localBounds { get => new Bounds(Vector3.zero, Vector3.zero); set { } }
    public Bounds bounds => ToWorld(BoundsSpace, localBounds);
    /// <summary>The world-space box around a box given in the space of a transform.</summary>
    internal static Bounds ToWorld(Transform space, Bounds local) {
      Vector3 e = local.extents;
      var world = new Bounds(space.TransformPoint(local.center), Vector3.zero);
      for (int i = 0; i < 8; i++)
        world.Encapsulate(space.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
      return world;
    }
  }

  public class MeshRenderer : Renderer {
    public override Bounds localBounds {
      get { var mesh = GetComponent<MeshFilter>()?.sharedMesh; return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
      set { }
    }
  }

  public class SkinnedMeshRenderer : Renderer {
    Transform[] boneArray = Array.Empty<Transform>();
    Bounds? local;
    public Mesh sharedMesh;
    public Transform rootBone;
    public bool updateWhenOffscreen, forceMatrixRecalculationPerRender;
    public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
    internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    public override Bounds localBounds {
      get => local ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
      set => local = value;
    }
  }

  public class MeshFilter : Component {
    public Mesh sharedMesh;
  }

  public struct BoneWeight {
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
  }

  public sealed class Mesh : Object {
    Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
    Color[] colorArray = Array.Empty<Color>();
    BoneWeight[] weights = Array.Empty<BoneWeight>();
    Matrix4x4[] poses = Array.Empty<Matrix4x4>();
    Dictionary<int, Vector4[]> uvs = new Dictionary<int, Vector4[]>();
    List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
    public Bounds bounds;
    protected internal override Object CloneObject() {
      var c = (Mesh)base.CloneObject(); c.uvs = new Dictionary<int, Vector4[]>(uvs); c.submeshes = new List<int[]>(submeshes); return c;
    }
    public bool isReadable { get; private set; } = true;
    public int vertexCount => vertexArray.Length;
    public int subMeshCount {
      get => submeshes.Count;
      set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); if (value >= 0 && submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
    }
    public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
    public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
    public Vector2[] uv {
      get { if (!uvs.TryGetValue(0, out var a)) return Array.Empty<Vector2>(); var r = new Vector2[a.Length]; for (int i = 0; i < a.Length; i++) r[i] = new Vector2(a[i].x, a[i].y); return r; }
      // Here a uv array of any length is stored, as with normals and colors; Unity rejects a uv
      // array whose length differs from the vertex count.
      set { var a = new Vector4[value.Length]; for (int i = 0; i < a.Length; i++) a[i] = new Vector4(value[i].x, value[i].y, 0, 0); uvs[0] = a; }
    }
    public int[] triangles {
      get { var all = new List<int>(); foreach (var s in submeshes) all.AddRange(s); return all.ToArray(); }
      set { submeshes = new List<int[]> { (int[])value.Clone() }; }
    }
    public void Clear() {
      vertexArray = Array.Empty<Vector3>(); normalArray = Array.Empty<Vector3>(); colorArray = Array.Empty<Color>();
      weights = Array.Empty<BoneWeight>(); uvs.Clear(); submeshes = new List<int[]> { Array.Empty<int>() }; bounds = default;
    }
    public void MarkDynamic() { }
    /// <summary>
    /// Here only the isReadable flag changes, and the getters keep returning the data; Unity frees
    /// the CPU copy of the mesh and refuses later reads.
    /// </summary>
    public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    public void RecalculateBounds() {
      if (vertexArray.Length == 0) { bounds = default; return; }
      var b = new Bounds(vertexArray[0], Vector3.zero);
      foreach (var v in vertexArray) b.Encapsulate(v);
      bounds = b;
    }
    public void RecalculateNormals() {
      var n = new Vector3[vertexArray.Length];
      foreach (var s in submeshes)
        for (int i = 0; i + 2 < s.Length; i += 3) {
          Vector3 face = Vector3.Cross(vertexArray[s[i + 1]] - vertexArray[s[i]], vertexArray[s[i + 2]] - vertexArray[s[i]]);
          n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
        }
      for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
      normalArray = n;
    }
    static T[] Slice<T>(T[] array, int start, int length) { var r = new T[length]; Array.Copy(array, start, r, 0, length); return r; }
    public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = Slice(inVertices, start, length);
    public void SetColors(Color[] inColors, int start, int length) => colorArray = Slice(inColors, start, length);
    public void SetUVs(int channel, Vector2[] inUVs, int start, int length) {
      var a = new Vector4[length]; for (int i = 0; i < length; i++) a[i] = new Vector4(inUVs[start + i].x, inUVs[start + i].y, 0, 0); uvs[channel] = a;
    }
    public void SetUVs(int channel, List<Vector4> inUVs) => uvs[channel] = inUVs.ToArray();
    public void SetTriangles(int[] inTriangles, int start, int length, int submesh, bool calculateBounds = true) {
      // Here a submesh index at or past subMeshCount grows the submesh list; Unity rejects such an
      // index with an error.
      subMeshCount = Math.Max(subMeshCount, submesh + 1); submeshes[submesh] = Slice(inTriangles, start, length);
      if (calculateBounds) RecalculateBounds();
    }
  }

  public class Shader : Object {
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
    internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
    Shader() { }
    public static Shader Find(string name) {
      // Here every name gets a shader, known or not, and the shader is created once and reused for
      // that name; Unity returns null for a shader it cannot find, so a null check after Find
      // never fires with this stub.
      lock (found) { if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name }; return s; }
    }
    public static int PropertyToID(string name) {
      lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
    }
    static T Global<T>(int id) => globals.TryGetValue(id, out var v) && v is T t ? t : default;
    public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
    public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
    public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
    public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
    public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = value;
    public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
    public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
    public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
    public static void SetGlobalVectorArray(int nameID, Vector4[] values) => globals[nameID] = (Vector4[])values.Clone();
    public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => globals[nameID] = values.ToArray();
    public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(PropertyToID(name), values);
    public static Vector4 GetGlobalVector(int nameID) => globals.TryGetValue(nameID, out var v) && v is Color c ? (Vector4)c : Global<Vector4>(nameID);
    public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    public static Color GetGlobalColor(int nameID) => globals.TryGetValue(nameID, out var v) && v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Global<Color>(nameID);
    public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
  }

  public class MaterialPropertyBlock {
    internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
    internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    public bool isEmpty => values.Count == 0;
    public void Clear() => values.Clear();
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    public void SetColor(int nameID, Color value) => values[nameID] = value;
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
    public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
  }

  public class Material : Object {
    MaterialPropertyBlock sheet = new MaterialPropertyBlock();
    T Get<T>(int id) => sheet.values.TryGetValue(id, out var v) && v is T t ? t : default;
    static readonly int MainTex = Shader.PropertyToID("_MainTex"), MainColor = Shader.PropertyToID("_Color");
    Shader assigned;
    int queue = -1;
    /// <summary>A material given no shader gets the error shader, so its shader (and its name) is never null.</summary>
    public Shader shader { get => assigned; set => assigned = value != null ? value : Shader.Find("Hidden/InternalErrorShader"); }
    /// <summary>-1 means the shader's queue; these shaders keep the geometry queue.</summary>
    public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
    public Material(Shader shader) { this.shader = shader; name = this.shader.name; }
    public Material(Material source) { assigned = source.assigned; name = source.name; queue = source.queue; sheet.CopyFrom(source.sheet); }
    protected internal override Object CloneObject() { var c = (Material)base.CloneObject(); c.sheet = new MaterialPropertyBlock(); c.sheet.CopyFrom(sheet); return c; }
    public bool HasProperty(int nameID) => sheet.values.ContainsKey(nameID);
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public void SetFloat(int nameID, float value) => sheet.values[nameID] = value;
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    public float GetFloat(int nameID) => Get<float>(nameID);
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public void SetInt(string name, int value) => SetFloat(name, value);
    public void SetColor(int nameID, Color value) => sheet.values[nameID] = value;
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public Color GetColor(int nameID) => sheet.values.TryGetValue(nameID, out var v) && v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Get<Color>(nameID);
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public void SetVector(int nameID, Vector4 value) => sheet.values[nameID] = value;
    public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    public void SetTexture(int nameID, Texture value) => sheet.values[nameID] = value;
    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    Texture GetTexture(int nameID) => Get<Texture>(nameID);
    public void SetTextureScale(string name, Vector2 value) => sheet.values[Shader.PropertyToID(name + "_ST.scale")] = value;
    public void SetTextureOffset(string name, Vector2 value) => sheet.values[Shader.PropertyToID(name + "_ST.offset")] = value;
    Vector2 GetTextureScale(string name) => sheet.values.TryGetValue(Shader.PropertyToID(name + "_ST.scale"), out var v) ? (Vector2)v : Vector2.one;
    Vector2 GetTextureOffset(string name) => Get<Vector2>(Shader.PropertyToID(name + "_ST.offset"));
    public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
    public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
  }

  public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18, RGBAFloat = 20, RGBAHalf = 17 }
  public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14 }
  public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
  public enum FilterMode { Point, Bilinear, Trilinear }

  public class Texture : Object {
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public TextureWrapMode wrapMode;
    public FilterMode filterMode = FilterMode.Bilinear;
  }

  public class Texture2D : Texture {
    static Texture2D white, black;
    Color[] pixels;
    readonly TextureFormat format;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
      this.width = width; this.height = height; format = textureFormat; pixels = new Color[width * height];
    }
    protected internal override Object CloneObject() { var c = (Texture2D)base.CloneObject(); c.pixels = (Color[])pixels.Clone(); return c; }
    static Texture2D Filled(Color c) { var t = new Texture2D(4, 4) { hideFlags = HideFlags.HideAndDontSave }; Array.Fill(t.pixels, c); return t; }
    public static Texture2D whiteTexture => white ??= Filled(Color.white);
    public static Texture2D blackTexture => black ??= Filled(new Color(0, 0, 0, 0));
    /// <summary>
    /// Here coordinates outside the texture are dropped; Unity clamps or repeats them according to
    /// wrapMode.
    /// </summary>
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
    public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
    /// <summary>
    /// This stub ignores the texture format and mipLevel and writes each float into the red channel
    /// with alpha 1, one float per pixel; Unity copies the raw data, laid out by the texture
    /// format, into the given mip level.
    /// </summary>
    public void SetPixelData(float[] data, int mipLevel) {
      for (int i = 0; i < pixels.Length && i < data.Length; i++) pixels[i] = new Color(data[i], 0, 0, 1);
    }
    /// <summary>
    /// The Apply overloads do nothing here, and makeNoLongerReadable is ignored, so the pixels stay
    /// readable; in Unity, a texture marked no longer readable can't be read.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    /// <summary>Nothing is drawn, so the pixels read from the active target are black.</summary>
    public void ReadPixels(Rect source, int destX, int destY) {
      for (int y = 0; y < (int)source.height; y++)
        for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, new Color(0, 0, 0, 1));
    }
    public byte[] EncodeToPNG() {
      bool alpha = format != TextureFormat.RGB24;
      int channels = alpha ? 4 : 3;
      var raw = new MemoryStream();
      using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
        for (int y = height - 1; y >= 0; y--) {
          z.WriteByte(0);
          for (int x = 0; x < width; x++) {
            Color c = pixels[y * width + x];
            z.WriteByte(Byte(c.r)); z.WriteByte(Byte(c.g)); z.WriteByte(Byte(c.b)); if (alpha) z.WriteByte(Byte(c.a));
          }
        }
      var png = new MemoryStream();
      png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
      var header = new byte[13];
      BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height); header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
      Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
      return png.ToArray();
    }
    static byte Byte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    static void Chunk(Stream s, string type, byte[] data) {
      var head = new byte[8]; BigEndian(head, 0, (uint)data.Length);
      for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
      uint crc = 0xFFFFFFFF;
      for (int i = 4; i < 8 + data.Length; i++) {
        crc ^= i < 8 ? head[i] : data[i - 8];
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      var tail = new byte[4]; BigEndian(tail, 0, ~crc);
      s.Write(head); s.Write(data); s.Write(tail);
    }
  }

  public class RenderTexture : Texture {
    public static RenderTexture active;
    public int depth;
    public RenderTextureFormat format;
    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
    /// <summary>
    /// Create always reports success and allocates nothing, and Release is empty.
    /// </summary>
    public bool Create() => true;
    public void Release() { }
    /// <summary>
    /// Here each call builds a new texture; Unity may hand back one from its pool of temporary
    /// textures.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
    public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
  }

  public enum LightType { Spot, Directional, Point, Rectangle, Disc }
  public enum LightShadows { None, Hard, Soft }
  public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

  public class Light : Behaviour {
    public LightType type = LightType.Point;
    public LightRenderMode renderMode;
    public LightShadows shadows;
    public Color color = Color.white;
    public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21.8f, shadowStrength = 1f;
    public float shadowBias = .05f, shadowNormalBias = .4f, shadowNearPlane = .2f;
    public int shadowCustomResolution = -1, cullingMask = -1;
  }

  public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

  public static class RenderSettings {
    public static bool fog;
    public static FogMode fogMode = FogMode.ExponentialSquared;
    public static float fogDensity = .01f, fogStartDistance, fogEndDistance = 300f, reflectionIntensity = 1f, ambientIntensity = 1f;
    public static Color fogColor = Color.gray, ambientSkyColor, ambientEquatorColor, ambientGroundColor, ambientLight;
    public static AmbientMode ambientMode;
    public static Material skybox;
    public static Light sun;
  }

  public class Camera : Behaviour {
    Matrix4x4? customProjection;
    public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f, orthographicSize = 5f;
    public bool orthographic;
    public int cullingMask = -1, depth;
    public Vector2 lensShift;
    public RenderTexture targetTexture;
    float? fixedAspect;
    public Rect pixelRect {
      get => targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(0, 0, Screen.width, Screen.height);
    }
    public float aspect {
      get { if (fixedAspect.HasValue) return fixedAspect.Value; Rect r = pixelRect; return r.height > 0 ? r.width / r.height : 1f; }
      set => fixedAspect = value;
    }
    public Matrix4x4 projectionMatrix {
      get {
        if (customProjection.HasValue) return customProjection.Value;
        float h = orthographicSize, w = h * aspect;
        return orthographic ? Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
      }
      set => customProjection = value;
    }
    public void ResetProjectionMatrix() => customProjection = null;
    /// <summary>World to camera space, OpenGL convention (camera looks down -z).</summary>
    Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
    public Vector3 WorldToViewportPoint(Vector3 position) {
      Vector4 view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
      Vector4 clip = projectionMatrix * view;
      float w = clip.w != 0f ? clip.w : 1e-7f;
      return new Vector3((clip.x / w + 1f) * .5f, (clip.y / w + 1f) * .5f, -view.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position) {
      Vector3 v = WorldToViewportPoint(position); Rect r = pixelRect;
      return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
    }
    public Ray ViewportPointToRay(Vector3 position) {
      Matrix4x4 inverse = projectionMatrix.inverse;
      float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
      Vector4 near = inverse * new Vector4(x, y, -1f, 1f), far = inverse * new Vector4(x, y, 1f, 1f);
      Vector3 a = new Vector3(near.x, near.y, -near.z) / near.w, b = new Vector3(far.x, far.y, -far.z) / far.w;
      Quaternion rotation = transform.rotation;
      return new Ray(transform.position + rotation * a, rotation * (b - a).normalized);
    }
    public Ray ScreenPointToRay(Vector3 position) {
      Rect r = pixelRect;
      return ViewportPointToRay(new Vector3((position.x - r.x) / Mathf.Max(1f, r.width), (position.y - r.y) / Mathf.Max(1f, r.height), position.z));
    }
    public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay(new Vector3(position.x, position.y, 0f));
  }

  public class LineRenderer : Renderer {
    Vector3[] positions = Array.Empty<Vector3>();
    public bool useWorldSpace = true, loop;
    public float startWidth = 1f, endWidth = 1f;
    public Color startColor = Color.white, endColor = Color.white;
    public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => positions[index] = position;
  }

  public class TrailRenderer : Renderer {
    public bool emitting = true;
    public float time = 5f, startWidth = 1f, endWidth = 1f;
    public void Clear() { }
  }

  public class Font : Object { }

  public class TextMesh : Component {
    public string text = "";
  }

  public static class Graphics {
    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
      MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage) { }
  }

  public static class Gizmos {
    public static Color color = Color.white;
    public static Matrix4x4 matrix = Matrix4x4.identity;
    public static void DrawLine(Vector3 from, Vector3 to) { }
    public static void DrawWireSphere(Vector3 center, float radius) { }
    public static void DrawWireCube(Vector3 center, Vector3 size) { }
  }

  public class LightProbes : Object {
    public int count;
    public static void TetrahedralizeAsync() { }
  }

  public static class LightmapSettings {
    public static LightProbes lightProbes;
  }
}
