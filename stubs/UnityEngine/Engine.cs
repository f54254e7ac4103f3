// Stand-in for UnityEngine's rendering, camera, physics, animation, particle and audio types: plain data holders
// with the little behaviour the mod and the stand-in game need. Nothing is drawn or simulated: cameras project
// points and send OnPreCull/OnPostRender, shader globals and material properties are stored and read back, line
// positions and played sounds (AudioSource.Played) are there for the host to list, raycasts find nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Clamp = 1 }
public enum TextureFormat { RGBA32 = 4 }
public enum ParticleSystemSimulationSpace { Local }
public enum HumanBodyBones { Hips }
public enum QueryTriggerInteraction { UseGlobal, Ignore }
public enum AudioRolloffMode { Linear = 1 }

public static class QualitySettings { public static float lodBias = 1f; }
// A client with a graphics device; a test may set Null to play a headless server.
public static class SystemInfo
{
    public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    public static CopyTextureSupport copyTextureSupport = CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes;
}

static class Geometry
{
    internal static Bounds Of(IEnumerable<Vector3> points)
    {
        var b = new Bounds(points.FirstOrDefault(), Vector3.zero);
        foreach (var p in points) b.Encapsulate(p);
        return b;
    }
    // The world-space box around a local box of t.
    internal static Bounds World(Transform t, Bounds b) =>
        Of(Enumerable.Range(0, 8).Select(i => t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i >> 1 & 2) - 1)))));
}

public class Mesh : Object
{
    public Vector3[] vertices = [], normals = [];
    public Vector2[] uv = [];
    public int[] triangles = [];
    public Bounds bounds;
    public void RecalculateBounds() => bounds = Geometry.Of(vertices);
    /// <summary>
    /// Does nothing, as no tangents are kept; Unity computes them from the normals and UVs.
    /// </summary>
    public void RecalculateTangents() { }

    // A box of the given size centred on the origin: 8 corners, 12 triangles wound clockwise from outside.
    public static Mesh Box(Vector3 size)
    {
        var m = new Mesh { name = "Box" };
        m.vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size, new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f))).ToArray();
        const string quads = "267301541375046245760231";
        m.triangles = Enumerable.Range(0, 6).SelectMany(f => new[] { 0, 1, 2, 0, 2, 3 }.Select(k => quads[f * 4 + k] - '0')).ToArray();
        m.RecalculateBounds();
        return m;
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true, receiveShadows = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public Material sharedMaterial;
    MaterialPropertyBlock _block = new();
    public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.p = new(properties.p);
    public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.p = new(_block.p);
}

public class MeshRenderer : Renderer { }

public class LineRenderer : Renderer
{
    public bool useWorldSpace = true;
    public float startWidth = 1f, endWidth = 1f;
    public Color startColor = Color.white, endColor = Color.white;
    Vector3[] _positions = [];
    public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
    public Vector3 GetPosition(int index) => _positions[index];
    public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
}

// Property stores of materials and property blocks, keyed by Shader.PropertyToID.
public class MaterialPropertyBlock
{
    internal Dictionary<int, object> p = new();
    internal T Get<T>(int id) => p.TryGetValue(id, out var v) && v is T t ? t : default;
    public float GetFloat(int id) => Get<float>(id);
    public bool HasFloat(int id) => p.TryGetValue(id, out var v) && v is float;
    public void SetFloat(int id, float value) => p[id] = value;
}

public class Material : Object
{
    readonly MaterialPropertyBlock _p = new();
    public Shader shader;
    public int renderQueue = 2000;
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source)
    {
        shader = source.shader; renderQueue = source.renderQueue; name = source.name;
        _p.p = new(source._p.p);
    }
    static int Id(string name) => Shader.PropertyToID(name);
    public float GetFloat(string name) => _p.Get<float>(Id(name));
    public float GetFloat(int id) => _p.Get<float>(id);
    public void SetFloat(string name, float value) => _p.p[Id(name)] = value;
    public void SetVector(string name, Vector4 value) => _p.p[Id(name)] = value;
    public Texture GetTexture(string name) => _p.Get<Texture>(Id(name));
    public void SetTexture(string name, Texture value) => _p.p[Id(name)] = value;
    /// <summary>
    /// Only properties that now hold a texture are listed, since no shader declares any here; Unity
    /// lists every texture property of the shader, set or not.
    /// </summary>
    public string[] GetTexturePropertyNames() => _p.p.Where(e => e.Value is Texture).Select(e => Shader.Names[e.Key]).ToArray();
}

public class Shader : Object
{
    static readonly Dictionary<string, Shader> Found = new();
    static readonly Dictionary<string, int> Ids = new();
    internal static readonly List<string> Names = new();
    static readonly Dictionary<int, object> Globals = new();
    // Any name finds a stand-in shader, the same one each time.
    public static Shader Find(string name) => Found.TryGetValue(name, out var s) ? s : Found[name] = new Shader { name = name };
    public static int PropertyToID(string name)
    {
        if (!Ids.TryGetValue(name, out int id)) { Ids[name] = id = Names.Count; Names.Add(name); }
        return id;
    }
    public static void SetGlobalVector(int id, Vector4 value) => Globals[id] = value;
    public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
    public static Vector4 GetGlobalVector(int id) => Globals.TryGetValue(id, out var v) && v is Vector4 x ? x : default;
    public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
}

public class Texture : Object
{
    public int width, height, anisoLevel = 1, mipmapCount = 1;
    public bool isDataSRGB = true;
    public FilterMode filterMode = FilterMode.Bilinear;
    public TextureWrapMode wrapModeU, wrapModeV, wrapModeW;
    public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
}

public class Texture2D : Texture
{
    public TextureFormat format;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
    {
        this.width = width; this.height = height; format = textureFormat; isDataSRGB = !linear;
        mipmapCount = mipCount > 0 ? mipCount : 1 + (int)Math.Log(Math.Max(1, Math.Max(width, height)), 2);
    }
    // No pixels are kept: nothing reads them back.
    public void SetPixels32(Color32[] colors) { }
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

public class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
}

public class Sprite : Object
{
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new() { name = texture ? texture.name : "" };
}

public static class Graphics
{
    /// <summary>
    /// Copies nothing; Unity copies the texture's contents on the GPU.
    /// </summary>
    public static void CopyTexture(Texture src, Texture dst) { }
}

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;
    public float aspect => (float)pixelWidth / pixelHeight;

    // The enabled camera tagged MainCamera, else the first enabled camera in the scene.
    public static Camera main
    {
        get
        {
            var all = FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
            // Falls back to any enabled camera when none is tagged MainCamera; Unity's Camera.main
            // gives null then.
            return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
        }
    }
    // What the engine does each frame after LateUpdate: every enabled camera renders.
    public static void RenderAll() { foreach (var c in FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) c.Render(); }
    // Nothing is drawn: the camera's object gets the messages that surround a render.
    public void Render() { SendMessage("OnPreCull"); SendMessage("OnPostRender"); }
    /// <summary>
    /// The replacement shader and tag are ignored; Unity renders with the shader swapped in.
    /// </summary>
    public void RenderWithShader(Shader shader, string replacementTag) => Render();

    float Tan => Mathf.Tan(fieldOfView * Mathf.Deg2Rad * .5f);
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        return new Vector3(l.x / (l.z * Tan * aspect) * .5f + .5f, l.y / (l.z * Tan) * .5f + .5f, l.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var v = WorldToViewportPoint(position);
        return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
    }
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    /// <summary>
    /// The renderers are dropped: a LOD here keeps only its transition height, while Unity's keeps
    /// its renderers too.
    /// </summary>
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) => this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
}

public class LODGroup : Component
{
    public bool enabled = true;
    LOD[] _lods = [];
    public LOD[] GetLODs() => (LOD[])_lods.Clone();
    public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
}

public class ParticleSystem : Component
{
    internal ParticleSystemSimulationSpace space;
    public MainModule main => new(this);

    // A view of the system's settings: setters write through to the system, as in Unity.
    public struct MainModule
    {
        readonly ParticleSystem _s;
        internal MainModule(ParticleSystem system) => _s = system;
        public ParticleSystemSimulationSpace simulationSpace { get => _s.space; set => _s.space = value; }
    }
}

public class Collider : Component
{
    public bool isTrigger;
    public Bounds bounds => Geometry.World(transform, Local);
    protected virtual Bounds Local => default;
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    protected override Bounds Local => new(center, size);
}

public class Rigidbody : Component { }

public struct RaycastHit
{
    public Vector3 point;
    public float distance;
    public Collider collider;
}

// No physics engine: casts and overlaps find nothing (the stand-in world answers its own ground and water).
public static class Physics
{
    public static Vector3 gravity = new(0f, -9.81f, 0f);
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
    public static void SyncTransforms() { }
}

public struct AnimatorStateInfo
{
    public bool IsName(string name) => false;
}

public class Animator : Behaviour
{
    public bool isHuman;
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    public bool IsInTransition(int layerIndex) => false;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
}

public class AudioClip : Object
{
    public float length = 1f;
}

public class AudioSource : Behaviour
{
    // Raised for every Play (also of a muted source), so the host can list the sounds.
    public static event Action<AudioSource, AudioClip> Played;
    public AudioClip clip;
    public AudioMixerGroup outputAudioMixerGroup;
    public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, spread, dopplerLevel = 1f;
    /// <summary>
    /// playOnAwake changes nothing here, as no Awake plays the clip; Unity starts the clip on awake
    /// when it is set.
    /// </summary>
    public bool loop, mute, playOnAwake = true;
    public AudioRolloffMode rolloffMode;
    bool _playing;
    float _started;
    float Elapsed => (Time.time - _started) * pitch;
    public bool isPlaying => _playing && clip && (loop || Elapsed < clip.length);
    public float time => _playing && clip ? (loop ? Elapsed % clip.length : Mathf.Min(Elapsed, clip.length)) : 0f;
    public void Play()
    {
        if (!clip) return;
        _playing = true; _started = Time.time;
        Played?.Invoke(this, clip);
    }
    public void Stop() => _playing = false;
}
