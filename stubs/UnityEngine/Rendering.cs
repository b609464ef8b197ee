// Stand-in for Unity's rendering assets and components (Texture2D, Sprite, Mesh, Material, renderers, lights, cameras, particles): they keep state and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
  public enum TextureFormat { RGBA32 = 4 }
  public enum TextureWrapMode { Repeat, Clamp }
  public class Texture : Object
  {
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
  }
  public sealed class Texture2D : Texture
  {
    Color[] pixels;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) => Reinitialize(width, height);
    public bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
    internal override void Cloned() => pixels = (Color[])pixels.Clone();
    /// <summary>
    /// Out-of-range coordinates are always clamped here, whatever wrapMode holds. Unity clamps or
    /// repeats them according to the texture's wrap mode. For example, on a 4-pixel-wide texture, x
    /// = 5 reads column 3 here, while Repeat in Unity reads column 1.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
    /// <summary>
    /// This does nothing in this stub, because GetPixel reads the same array that SetPixel writes.
    /// In Unity, Apply uploads the changed pixels to the GPU.
    /// </summary>
    public void Apply() { }
  }
  public sealed class Sprite : Object
  {
    public Texture2D texture { get; private set; }
    /// <summary>
    /// The rect, pivot and pixelsPerUnit arguments are dropped here. The sprite keeps only its
    /// texture, whereas Unity's sprite stores all of them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture };
  }
  public class Material : Object { }

  public sealed class Mesh : Object
  {
    Vector3[] v = new Vector3[0], n = new Vector3[0]; Vector4[] t = new Vector4[0]; Vector2[] uv0 = new Vector2[0]; Color32[] c32 = new Color32[0];
    List<int[]> subs = new List<int[]> { new int[0] };
    internal override void Cloned() => subs = new List<int[]>(subs);
    public bool isReadable => true;
    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
    public Vector4[] tangents { get => (Vector4[])t.Clone(); set => t = (Vector4[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])value.Clone(); }
    public Color32[] colors32 { get => (Color32[])c32.Clone(); set => c32 = (Color32[])value.Clone(); }
    public int vertexCount => raw != null ? rawCount : v.Length;
    public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(new int[0]); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); } }
    public int[] triangles { get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); } set { subs.Clear(); subs.Add((int[])value.Clone()); } }
    public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
    /// <summary>
    /// The calculateBounds argument is ignored, so bounds stay as they were. In Unity the default
    /// of true recalculates the bounds from the new triangles.
    /// </summary>
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => subs[submesh] = triangles.ToArray();
    void RecalculateBounds() { if (v.Length == 0) { bounds = default; return; } var b = new Bounds(v[0], Vector3.zero); foreach (var p in v) b.Encapsulate(p); bounds = b; }

    VertexAttributeDescriptor[] layout; byte[][] raw; int rawCount; int[] indices = new int[0];
    public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
    public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
    public IndexFormat indexFormat { get; set; }
    public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])Layout.Clone();
    VertexAttributeDescriptor[] Layout => layout ?? new[] { (VertexAttribute.Position, v.Length, 3), (VertexAttribute.Normal, n.Length, 3), (VertexAttribute.Tangent, t.Length, 4), (VertexAttribute.Color, c32.Length, 4), (VertexAttribute.TexCoord0, uv0.Length, 2) }
      .Where(c => c.Item2 > 0).Select(c => new VertexAttributeDescriptor(c.Item1, c.Item1 == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32, c.Item3)).ToArray();
    static int Size(VertexAttributeDescriptor d) => d.dimension * (d.format == VertexAttributeFormat.Float32 || d.format == VertexAttributeFormat.UInt32 || d.format == VertexAttributeFormat.SInt32 ? 4 :
      d.format == VertexAttributeFormat.UNorm8 || d.format == VertexAttributeFormat.SNorm8 || d.format == VertexAttributeFormat.UInt8 || d.format == VertexAttributeFormat.SInt8 ? 1 : 2);
    public int vertexBufferCount => Layout.Length == 0 ? 0 : Layout.Max(d => d.stream) + 1;
    public int GetVertexBufferStride(int stream) => Layout.Where(d => d.stream == stream).Sum(Size);
    public int GetVertexAttributeOffset(VertexAttribute attribute)
    {
      var l = Layout; int i = Array.FindIndex(l, d => d.attribute == attribute);
      return i < 0 ? -1 : l.Take(i).Where(d => d.stream == l[i].stream).Sum(Size);
    }
    public GraphicsBuffer GetVertexBuffer(int index)
    {
      if (raw != null) return new GraphicsBuffer((byte[])raw[index].Clone());
      var m = new System.IO.MemoryStream(); var w = new System.IO.BinaryWriter(m);
      for (int i = 0; i < v.Length; i++)
        foreach (var d in Layout.Where(d => d.stream == index))
          switch (d.attribute)
          {
            case VertexAttribute.Position: w.Write(v[i].x); w.Write(v[i].y); w.Write(v[i].z); break;
            case VertexAttribute.Normal: w.Write(n[i].x); w.Write(n[i].y); w.Write(n[i].z); break;
            case VertexAttribute.Tangent: w.Write(t[i].x); w.Write(t[i].y); w.Write(t[i].z); w.Write(t[i].w); break;
            case VertexAttribute.Color: w.Write(c32[i].r); w.Write(c32[i].g); w.Write(c32[i].b); w.Write(c32[i].a); break;
            case VertexAttribute.TexCoord0: w.Write(uv0[i].x); w.Write(uv0[i].y); break;
          }
      return new GraphicsBuffer(m.ToArray());
    }
    public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(triangles.SelectMany(i => indexFormat == IndexFormat.UInt32 ? BitConverter.GetBytes(i) : BitConverter.GetBytes((ushort)i)).ToArray());
    public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor(subs.Take(index).Sum(s => s.Length), subs[index].Length);
    public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
    {
      layout = (VertexAttributeDescriptor[])attributes.Clone(); rawCount = vertexCount;
      raw = new byte[vertexBufferCount][]; for (int s = 0; s < raw.Length; s++) raw[s] = new byte[vertexCount * GetVertexBufferStride(s)];
    }
    public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0) where T : struct
    { int size = System.Runtime.InteropServices.Marshal.SizeOf<T>(); Buffer.BlockCopy(data, dataStart * size, raw[stream], meshBufferStart * size, count * size); }
    public void SetIndexBufferParams(int indexCount, IndexFormat format) { indices = new int[indexCount]; indexFormat = format; }
    public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count) where T : struct { for (int i = 0; i < count; i++) indices[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]); }
    public void SetSubMesh(int index, SubMeshDescriptor desc) => subs[index] = indices.Skip(desc.indexStart).Take(desc.indexCount).Select(i => i + desc.baseVertex).ToArray();
  }
  public sealed class GraphicsBuffer : IDisposable
  {
    [Flags] public enum Target { Vertex = 1, Index = 2, Raw = 32 }
    internal byte[] data;
    internal GraphicsBuffer(byte[] data) { this.data = data; }
    public void Dispose() => data = null;
  }
  public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

  public class Renderer : Component
  {
    public bool forceRenderingOff { get; set; }
    public Material[] sharedMaterials { get; set; } = new Material[0];
    public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
  }
  public sealed class MeshRenderer : Renderer { }
  public sealed class SkinnedMeshRenderer : Renderer { public Transform[] bones { get; set; } = new Transform[0]; public Mesh sharedMesh { get; set; } }
  public sealed class LODGroup : Component { }

  public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
  public sealed class Light : Behaviour
  {
    public float intensity { get; set; } = 1f;
    public LightRenderMode renderMode { get; set; }
  }

  public sealed class Camera : Behaviour
  {
    /// <summary>
    /// Rays always use a fixed 60-degree vertical field of view. Unity's Camera defaults to 60 but
    /// lets fieldOfView be changed.
    /// </summary>
    const float FieldOfView = 60f;
    /// <summary>
    /// This returns the first enabled camera in instance-ID order. Unity's Camera.main also
    /// requires the camera to be tagged "MainCamera".
    /// </summary>
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    public float nearClipPlane { get; set; } = 0.3f;
    public Ray ViewportPointToRay(Vector3 pos)
    {
      var t = transform; float h = (float)Math.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
      return new Ray(t.position, t.rotation * new Vector3((pos.x * 2f - 1f) * h * aspect, (pos.y * 2f - 1f) * h, 1f));
    }
    internal Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / Screen.width, pos.y / Screen.height, pos.z));
  }

  public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
  public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
  public enum ParticleSystemSimulationSpace { Local, World, Custom }
  public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
  public sealed class ParticleSystem : Component
  {
    bool playOnAwake = true, collisionOn, triggerOn, subOn, lightsOn;
    float rateTime = 10f, rateDistance;
    ParticleSystemStopAction stopAction; ParticleSystemSimulationSpace space; ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
    public int particleCount { get; private set; }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    { if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(withChildren); }
    public void Clear(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.particleCount = 0; }
    public void Emit(int count) => particleCount += count;
    ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public CollisionModule collision => new CollisionModule(this);
    public TriggerModule trigger => new TriggerModule(this);
    public SubEmittersModule subEmitters => new SubEmittersModule(this);
    public LightsModule lights => new LightsModule(this);
    public struct MainModule
    {
      readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
      public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
      public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
      public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
      public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
    }
    public struct EmissionModule
    {
      readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
      public float rateOverTimeMultiplier { get => s.rateTime; set => s.rateTime = value; }
      public float rateOverDistanceMultiplier { get => s.rateDistance; set => s.rateDistance = value; }
    }
    public struct CollisionModule { readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.collisionOn; set => s.collisionOn = value; } }
    public struct TriggerModule { readonly ParticleSystem s; internal TriggerModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.triggerOn; set => s.triggerOn = value; } }
    public struct SubEmittersModule { readonly ParticleSystem s; internal SubEmittersModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.subOn; set => s.subOn = value; } }
    public struct LightsModule { readonly ParticleSystem s; internal LightsModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.lightsOn; set => s.lightsOn = value; } }
  }
  public sealed class ParticleSystemRenderer : Renderer { }

  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
  public sealed class Canvas : Behaviour
  {
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
  }
}

namespace UnityEngine.Rendering
{
  public enum IndexFormat { UInt16, UInt32 }
  public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
  public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
  public struct VertexAttributeDescriptor
  {
    public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0) { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    public VertexAttribute attribute { get; set; }
    public VertexAttributeFormat format { get; set; }
    public int dimension { get; set; }
    public int stream { get; set; }
  }
  public struct SubMeshDescriptor
  {
    public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; baseVertex = 0; }
    public int indexStart { get; set; }
    public int indexCount { get; set; }
    public int baseVertex { get; set; }
  }
  public struct AsyncGPUReadbackRequest
  {
    internal byte[] data;
    /// <summary>
    /// Every request counts as finished as soon as it is made, and the data is copied at once in
    /// Request. In Unity a readback completes on a later frame, and done stays false until then.
    /// </summary>
    public bool done => true;
    public bool hasError => data == null;
    public T[] GetData<T>() where T : struct { var r = new T[data.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>()]; Buffer.BlockCopy(data, 0, r, 0, data.Length - data.Length % System.Runtime.InteropServices.Marshal.SizeOf<T>()); return r; }
  }
  public static class AsyncGPUReadback
  {
    public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback = null)
    {
      var r = new AsyncGPUReadbackRequest { data = (byte[])buffer.data?.Clone() };
      if (callback != null) StandIn.readbacks.Add(() => callback(r));
      return r;
    }
  }
}
