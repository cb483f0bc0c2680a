// Stand-in for Unity's art and physics holders (Texture2D, Sprite, Material, Shader, Renderer, Mesh, Collider,
// Rigidbody, AudioSource, ParticleSystem, Light, Camera). They keep their data; nothing is drawn, played or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture as a plain pixel array (row 0 at the bottom, as in Unity).</summary>
    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            _pixels = new Color32[width * height];
            Engine.Assets.Add(this);
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4);
                    var p = new Color[16];
                    for (int i = 0; i < p.Length; i++) p[i] = Color.white;
                    _white.SetPixels(p);
                }
                return _white;
            }
        }

        /// <summary>
        /// Always readable here, unlike Unity, where a texture loaded without read access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Out-of-range coordinates always clamp to the edge here and wrapMode is ignored, unlike
        /// Unity, which clamps or repeats by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        /// <summary>
        /// Does nothing here, unlike Unity, which uploads the pixel changes to the graphics card.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; return true; }
        public void Resize(int w, int h) => Reinitialize(w, h);
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var s = new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
            Engine.Assets.Add(s);
            return s;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_shaders.TryGetValue(name, out var s))
            {
                s = new Shader { name = name };
                _shaders[name] = s;
                Engine.Assets.Add(s);
            }
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; Engine.Assets.Add(this); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            Engine.Assets.Add(this);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get; set; } = Array.Empty<string>();
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) ? (Color)v : Color.white;
        public void SetColor(string n, Color c) => _props[n] = c;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetFloat(string n, float f) => _props[n] = f;
        public int GetInt(string n) => _props.TryGetValue(n, out var v) ? (int)v : 0;
        public void SetInt(string n, int i) => _props[n] = i;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? (Texture)v : null;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void EnableKeyword(string k) => shaderKeywords = shaderKeywords.Append(k).Distinct().ToArray();
        public void DisableKeyword(string k) => shaderKeywords = shaderKeywords.Where(x => x != k).ToArray();
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new[] { value }; else sharedMaterials[0] = value; }
        }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, whose Renderer.material makes and
        /// keeps a copy for this renderer on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public bool isVisible => enabled;
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int i, Vector3 p) { }
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 p) => bounds.Contains(p) ? p : transform.position;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
    public class MeshCollider : Collider { public bool convex { get; set; } }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The whole force lands on velocity at once, as with Unity's ForceMode.Impulse, unlike
        /// Unity's default mode, which scales it by the fixed time step.
        /// </summary>
        public void AddForce(Vector3 f) => velocity += f / Math.Max(mass, 0.001f);
        public void MovePosition(Vector3 p) => transform.position = p;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int GetMask(params string[] names) => names.Aggregate(0, (a, n) => a | (1 << Math.Max(0, NameToLayer(n))));
        /// <summary>
        /// Any name maps to a layer from its hash here, unlike Unity, which gives -1 for a name
        /// that is not defined.
        /// </summary>
        public static int NameToLayer(string name) => Math.Abs(name.GetHashCode()) % 31;
        public static string LayerToName(int layer) => layer.ToString();
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>Colliders whose bounds come within radius of the position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && Vector3.Distance(c.bounds.center, position) <= radius + c.bounds.extents.magnitude).ToArray();
        /// <summary>
        /// The layer mask is ignored here, unlike Unity, which returns only colliders on layers in
        /// the mask.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            var all = OverlapSphere(position, radius);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        /// <summary>
        /// Never hits anything here, unlike Unity, which casts against the scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hit = default;
            return false;
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity, int layerMask = -1) => false;
        public static Vector3 gravity => new Vector3(0, -9.81f, 0);
    }

    public sealed class AudioClip : Object { public float length { get; set; } = 1f; }

    /// <summary>Plays (as state, no sound) when enabled if playOnAwake, as Unity starts a source.</summary>
    public sealed class AudioSource : MonoBehaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        private void OnEnable() { if (playOnAwake) Play(); }
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volume) { }
        public void Stop() => isPlaying = false;
    }

    public sealed class ParticleSystem : Component
    {
        private EmissionModule _emission = new EmissionModule { enabled = true };
        public EmissionModule emission => _emission;
        public MainModule main { get; } = new MainModule();
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Clear() { }

        /// <summary>A reference type here, so a copy of the module still sets the system's own value, as in Unity.</summary>
        public sealed class EmissionModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; } = new MinMaxCurve(10f);
            public float rateOverTimeMultiplier { get; set; } = 1f;
        }
        public sealed class MainModule
        {
            public MinMaxGradient startColor { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool loop { get; set; } = true;
        }
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float c) { constant = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color c) { color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum LightType { Spot, Directional, Point }
    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Point;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 65f;
        public Vector3 WorldToScreenPoint(Vector3 p) => new Vector3(Screen.width / 2f, Screen.height / 2f, Vector3.Distance(p, transform.position));
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        public void SetBool(string n, bool v) => _params[n] = v;
        public bool GetBool(string n) => _params.TryGetValue(n, out var v) && (bool)v;
        public void SetTrigger(string n) => _params[n] = true;
        public void SetFloat(string n, float v) => _params[n] = v;
        public void SetInteger(string n, int v) => _params[n] = v;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    /// <summary>A mixer holding named groups ("Master", "SFX", ...).</summary>
    public sealed class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public AudioMixer(params string[] groups)
        {
            foreach (var g in groups) _groups.Add(new AudioMixerGroup { name = g, audioMixer = this });
        }
        /// <summary>Groups whose path holds the given sub-path ("Master/SFX" or "SFX").</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.Contains(subPath.Split('/').Last())).ToArray();
        public bool SetFloat(string n, float v) { _floats[n] = v; return true; }
        public bool GetFloat(string n, out float v) => _floats.TryGetValue(n, out v);
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(System.Type type)
        {
            var so = (ScriptableObject)System.Activator.CreateInstance(type, true);
            Engine.Assets.Add(so);
            return so;
        }
    }
}
