// Stand-in for the Unity engine (namespace UnityEngine and its sub-namespaces), which cannot be had here:
// only the members that the plug-in, the other stand-ins and the start call. Engine.Run is the stand-in's
// own: it plays frames of simulated time, as the engine's player loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;
        /// <summary>
        /// Destruction is immediate in this stub: OnDisable and OnDestroy run and the object is
        /// gone before Destroy returns, unlike Unity, which defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject g) g.Teardown();
            else if (o is Component c) c.gameObject.Remove(c);
            else if (o is not null) o.destroyed = true;
        }
        /// <summary>
        /// The rotation is ignored in this stub, unlike Unity.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, position);
        /// <summary>
        /// worldPositionStays is ignored in this stub and the local position is kept, unlike Unity,
        /// which keeps the world position when it is true.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) => Engine.Clone(original, parent, null);
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component =>
            Engine.Objects.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object") { this.name = name; transform = (Transform)Attach(new Transform()); Engine.Objects.Add(this); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy; active = value;
            if (was != activeInHierarchy) Engine.Activate(this, !was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        internal Component Attach(Component c) { c.owner = this; components.Add(c); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => includeInactive || activeInHierarchy
            ? components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : Array.Empty<T>();
        internal void Remove(Component c)
        {
            if (c.awake && activeInHierarchy) Engine.Call(c, "OnDisable");
            if (c.awake) Engine.Call(c, "OnDestroy");
            c.destroyed = true; components.Remove(c); Engine.Cancel(c);
        }
        internal void Teardown()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Teardown();
            foreach (var c in components.ToArray()) Remove(c);
            transform.SetParent(null, false); destroyed = true; Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awake;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
    }
    /// <summary>
    /// A plain field in this stub: changing it sends no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Invokes.Add(new Engine.Invoke { Target = this, Method = methodName, Due = Engine.Now + time, Rate = repeatRate });
        public void CancelInvoke() => Engine.Cancel(this);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition, localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        /// <summary>
        /// No rotation in this stub: points are only scaled and offset, unlike Unity, which also
        /// rotates them.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 d = p - position, s = lossyScale; return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this); parent = p; p?.children.Add(this);
            // Only the position is kept here; Unity also keeps world rotation and scale.
            if (worldPositionStays) position = world;
        }
    }

    /// <summary>The player loop: lifecycle messages by name, invokes, and frames of simulated time.</summary>
    public static class Engine
    {
        internal sealed class Invoke { internal MonoBehaviour Target; internal string Method; internal double Due; internal float Rate; }
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Invoke> Invokes = new();
        internal static double Now;
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Plays frames until the seconds have passed: due invokes, then Update and LateUpdate.</summary>
        public static void Run(double seconds, float frame = .05f)
        {
            for (double end = Now + seconds - 1e-6; Now < end;)
            {
                Now += frame; Time.deltaTime = frame;
                foreach (var i in Invokes.ToArray())
                    while (Invokes.Contains(i) && i.Due <= Now) { i.Due += i.Rate; Call(i.Target, i.Method); }
                foreach (string message in new[] { "Update", "LateUpdate" })
                    foreach (var g in Objects.ToArray())
                        if (g.activeInHierarchy) foreach (var c in g.components.ToArray()) if (c && c is not Behaviour { enabled: false }) Call(c, message);
            }
        }
        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    Messages[key] = m = t.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
        internal static void Cancel(Component c) => Invokes.RemoveAll(i => ReferenceEquals(i.Target, c));
        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awake) { c.awake = true; Call(c, "Awake"); }
            if (c && c is not Behaviour { enabled: false }) Call(c, "OnEnable");
        }
        internal static void Activate(GameObject g, bool on)
        {
            foreach (var c in g.components.ToArray()) if (on) Wake(c); else if (c.awake) Call(c, "OnDisable");
            foreach (var t in g.transform.children.ToArray()) if (t.gameObject.active) Activate(t.gameObject, on);
        }
        /// <summary>
        /// Copies a hierarchy: new components with their field initialisers, public fields copied, and
        /// references into the copied hierarchy pointed at the copies.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject source)
            {
                var copy = new GameObject(source.name) { active = source.active, layer = source.layer };
                map[source] = copy; map[source.transform] = copy.transform;
                foreach (var c in source.components) if (c is not Transform) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                foreach (var t in source.transform.children) Copy(t.gameObject).transform.SetParent(copy.transform, false);
                return copy;
            }
            object Map(object value)
            {
                if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
                if (value is not Array a) return value;
                var array = (Array)a.Clone();
                for (int i = 0; i < array.Length; i++) array.SetValue(Map(array.GetValue(i)), i);
                return array;
            }
            var root = Copy(original); root.name += "(Clone)";
            foreach (var (source, copy) in map.ToArray())
                if (source is Component)
                    foreach (var field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(copy, Map(field.GetValue(source)));
            root.transform.SetParent(parent, false);
            if (position is { } p) root.transform.position = p;
            if (root.activeInHierarchy) Activate(root, true);
            return root;
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.Now;
        public static float unscaledTime => (float)Engine.Now;
        public static double realtimeSinceStartupAsDouble => Engine.Now;
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Application { public static bool isBatchMode; }
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan; }
    /// <summary>
    /// Only three built-in names are known in this stub: Water or UI give -1, unlike Unity, which
    /// gives 4 and 5.
    /// </summary>
    public static class LayerMask { public static int NameToLayer(string layerName) => Array.IndexOf(new[] { "Default", "TransparentFX", "Ignore Raycast" }, layerName); }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
    }

    /// <summary>
    /// Equality in this stub is the record's exact comparison, unlike Unity's ==, which also holds
    /// for vectors within a tiny tolerance.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 zero = new(), one = new(1, 1, 1), up = new(0, 1, 0), right = new(1, 0, 0), forward = new(0, 0, 1);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public record struct Vector2Int(int x, int y);
    public record struct Vector3Int(int x, int y, int z);
    /// <summary>
    /// No components in this stub, so rotations are never carried; in Unity identity is (0, 0, 0,
    /// 1), not the all-zero default.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }
    public record struct Rect(float x, float y, float width, float height);
    public record struct Bounds(Vector3 center, Vector3 size);

    public record struct Color(float r, float g, float b, float a = 1)
    {
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float value, float min, float max) => MathF.Min(MathF.Max(value, min), max);
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3 - 2 * t); return from + (to - from) * t; }
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public sealed class Mesh : Object
    {
        List<int[]> submeshes = new() { Array.Empty<int>() };
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        public Bounds bounds;
        public IndexFormat indexFormat;
        public int[] triangles { get => submeshes[0]; set => submeshes = new() { value }; }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => submeshes[submesh];
        /// <summary>
        /// calculateBounds is ignored in this stub; Unity recomputes the bounds here when it is
        /// true.
        /// </summary>
        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true) => submeshes[submesh] = indices.ToArray();
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// The channel is ignored in this stub and every channel writes uv, unlike Unity.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) / 2, max - min);
        }
        /// <summary>Tangents serve only the renderer, which is not stood in for.</summary>
        public void RecalculateTangents() { }
    }

    /// <summary>
    /// Never null in this stub; Unity gives null for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        readonly HashSet<string> keywords = new();
        public Shader shader;
        public int renderQueue;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) { name = source.name; renderQueue = source.renderQueue; properties = new(source.properties); keywords = new(source.keywords); }
        public Texture2D mainTexture { get => properties.GetValueOrDefault("_MainTex") as Texture2D; set => properties["_MainTex"] = value; }
        /// <summary>
        /// True here only after a Set for that name; Unity asks whether the shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        public void SetOverrideTag(string tag, string value) => properties[tag] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public sealed class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>Pixels serve only the renderer, which is not stood in for.</summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }
    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's header; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// pivot and pixelsPerUnit are ignored in this stub, unlike Unity, which keeps them on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, rect = rect };
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class MeshRenderer : Behaviour
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }
    public enum LightType { Spot, Directional, Point }
    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10, intensity = 1;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public sealed class BoxCollider : Component { public Vector3 center, size = Vector3.one; }
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>True when the ray meets an active box collider on the masked layers within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
                Vector3 min = box.transform.TransformPoint(box.center - box.size / 2), max = box.transform.TransformPoint(box.center + box.size / 2);
                float near = 0, far = maxDistance;
                for (int a = 0; a < 3; a++)
                {
                    if (MathF.Abs(direction[a]) < 1e-9f) { if (origin[a] < min[a] || origin[a] > max[a]) far = -1; continue; }
                    float t1 = (min[a] - origin[a]) / direction[a], t2 = (max[a] - origin[a]) / direction[a];
                    near = MathF.Max(near, MathF.Min(t1, t2)); far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (near <= far) return true;
            }
            return false;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    /// <summary>
    /// Nothing is simulated in this stub: particles never move or age, unlike Unity.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        public struct Particle { public Vector3 position; public float remainingLifetime; }
        public sealed class MainModule { public ParticleSystemSimulationSpace simulationSpace; public Transform customSimulationSpace; }
        Particle[] particles = Array.Empty<Particle>();
        public MainModule main { get; } = new();
        public int particleCount => particles.Length;
        public int GetParticles(Particle[] buffer) { int n = Math.Min(buffer.Length, particles.Length); Array.Copy(particles, buffer, n); return n; }
        /// <summary>A particle whose lifetime is 0 is gone.</summary>
        public void SetParticles(Particle[] buffer, int size) => particles = buffer.Take(size).Where(p => p.remainingLifetime > 0).ToArray();
    }
}
