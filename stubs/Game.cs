// Stand-in for the game's own code, which cannot be had here: its types sit in the global namespace, public
// as in the publicized game assembly, with only the members that the plug-in and the start call.
// GameMain is the stand-in's own: it makes what the game's scene holds (prefabs, scene objects, weather).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same number for the same text in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class ZDOVars { public static readonly int s_enabled = "enabled".GetStableHashCode(); }

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name[..clone];
    }
}

public sealed class ZDO
{
    readonly Dictionary<int, object> values = new();
    long owner;
    public ZDO(long owner) => this.owner = owner;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public void Set(int hash, object value) => values[hash] = value;
    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : fallback;
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public float GetFloat(string name, float fallback = 0) => Get(name.GetStableHashCode(), fallback);
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() => m_zdo = new ZDO(ZNet.GetUID());
    void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    double m_netTime;
    void Awake() => instance = this;
    void Update() => m_netTime += Time.deltaTime;
    /// <summary>The local peer.</summary>
    public static long GetUID() => 1;
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    Dictionary<int, GameObject> m_namedPrefabs = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
    }
    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    Dictionary<int, GameObject> m_itemByHash = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; UpdateItemHashes(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new(other.m_items); UpdateItemHashes(); }
    void UpdateItemHashes() => m_itemByHash = m_items.ToDictionary(item => item.name.GetStableHashCode());
    public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}

public sealed class PieceTable : UnityEngine.Object { public List<GameObject> m_pieces = new(); }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public SharedData m_shared = new();
        public class SharedData { public PieceTable m_buildPieces; }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public Heightmap.Biome m_onlyInBiome;
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public ItemDrop m_upgraderResource;
    }
}

public class PrivateArea : MonoBehaviour
{
    public string m_name = "Guard stone";
    public float m_radius = 32;
    public bool m_enabledByDefault = true;
    public MeshRenderer m_model;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_enabledByDefault && m_nview.IsOwner()) SetEnabled(true);
    }
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
}

public class Pickable : MonoBehaviour { }

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 32;
    public float m_scale = 1;
    public Biome m_biome = Biome.Meadows;
    public Mesh m_renderMesh;
    void Awake() { s_heightmaps.Add(this); RebuildRenderMesh(); }
    void OnDestroy() => s_heightmaps.Remove(this);
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h =>
        MathF.Abs(point.x - h.transform.position.x) <= h.m_width * h.m_scale / 2 && MathF.Abs(point.z - h.transform.position.z) <= h.m_width * h.m_scale / 2);
    public static Biome FindBiome(Vector3 point) => FindHeightmap(point) is { } heightmap ? heightmap.GetBiome(point) : Biome.None;
    /// <summary>
    /// Ignores its arguments in this stub and gives the tile's one biome everywhere, unlike the
    /// game's, which finds the biome at the given point.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = .02f, bool waterAlwaysOcean = false) => m_biome;
    public static Color GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Meadows => new Color(.36f, .55f, .2f),
        Biome.Mountain => Color.white,
        _ => new Color(.5f, .45f, .35f),
    };
    /// <summary>A vertex a metre, coloured with the biome under it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        if (!m_renderMesh) m_renderMesh = new Mesh { name = "terrain" };
        var vertices = new Vector3[(m_width + 1) * (m_width + 1)];
        var colors = new Color[vertices.Length];
        for (int z = 0, i = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++, i++)
            {
                vertices[i] = new Vector3((x - m_width / 2f) * m_scale, 0, (z - m_width / 2f) * m_scale);
                colors[i] = GetBiomeColor(GetBiome(transform.TransformPoint(vertices[i])));
            }
        m_renderMesh.vertices = vertices; m_renderMesh.colors = colors;
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isFreezing, m_isCold;
    public float m_snowBuildup;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public List<EnvSetup> m_environments = new();
    EnvSetup m_currentEnv;
    GameObject[] m_currentPSystems;
    void Awake() => instance = this;
    /// <summary>The weather's particle roots are active while it lasts.</summary>
    public void SetForceEnvironment(string name)
    {
        foreach (var root in m_currentPSystems ?? Array.Empty<GameObject>()) root.SetActive(false);
        m_currentEnv = m_environments.Find(env => env.m_name == name);
        m_currentPSystems = m_currentEnv?.m_psystems;
        foreach (var root in m_currentPSystems ?? Array.Empty<GameObject>()) root.SetActive(true);
    }
    static EnvSetup Current => instance ? instance.m_currentEnv : null;
    /// <summary>Night is the first and last quarter of the day, counted from midnight.</summary>
    public static bool IsNight()
    {
        if (!instance || !ZNet.instance) return false;
        double day = ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
        return day < .25 || day > .75;
    }
    public static bool IsCold() => Current is { m_isCold: true };
    public static bool IsFreezing() => Current is { m_isFreezing: true };
    public static bool IsWet() => Current is { m_isWet: true };
}

public class Player : MonoBehaviour
{
    public enum PlacementStatus { Valid, WrongBiome }
    public static Player m_localPlayer;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public List<string> m_environmentEffects = new();
    void Awake() => m_localPlayer = this;
    void Update() { UpdatePlacementGhost(false); UpdateEnvStatusEffects(Time.deltaTime); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        m_placementStatus = piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(piece.transform.position) & piece.m_onlyInBiome) == 0
            ? PlacementStatus.WrongBiome : PlacementStatus.Valid;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        bool cold = EnvMan.IsCold(), freezing = EnvMan.IsFreezing(), wet = EnvMan.IsWet();
        m_environmentEffects.Clear();
        if (cold) m_environmentEffects.Add("Cold");
        if (freezing) m_environmentEffects.Add("Freezing");
        if (wet) m_environmentEffects.Add("Wet");
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, WrongBiome, TooCold }
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_tolerateCold;
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
    public float m_growTime = 300;
    ZNetView m_nview;
    Status m_status;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 10, 10);
    }
    /// <summary>The owner judges the plant's health; a healthy plant old enough grows.</summary>
    void SUpdate()
    {
        if (!m_nview.IsOwner()) return;
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (m_status == Status.Healthy && time > m_growTime) Grow();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("plantTime"))).TotalSeconds;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        m_status = (m_biome & biome) == 0 ? Status.WrongBiome
            : HaveRoof() ? Status.NoSun
            : !m_tolerateCold && (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0 ? Status.TooCold
            : Status.Healthy;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof() => Physics.Raycast(transform.position + Vector3.up * .5f, Vector3.up, 100, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    public Status GetStatus() => m_status;
    void Grow()
    {
        Instantiate(m_grownPrefabs[0], transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

public static class GameMain
{
    /// <summary>A scene object holding T, set up before it wakes.</summary>
    public static T Add<T>(Action<T> setup = null) where T : Component
    {
        var gameObject = new GameObject(typeof(T).Name);
        gameObject.SetActive(false);
        var component = gameObject.AddComponent<T>();
        setup?.Invoke(component);
        gameObject.SetActive(true);
        return component;
    }

    /// <summary>The game's main scene: network time, weather, the prefabs and the item database.</summary>
    public static void Start()
    {
        Add<ZNet>();
        Add<EnvMan>(env => env.m_environments.AddRange(new[] { Weather(env, "Clear", false, false), Weather(env, "Rain", true, false), Weather(env, "Snow", false, true) }));
        var prefabs = Prefabs();
        Add<ZNetScene>(scene => scene.m_prefabs.AddRange(prefabs));
        Add<ObjectDB>(db => db.m_items.AddRange(prefabs.Where(prefab => prefab.GetComponent<ItemDrop>())));
    }

    static EnvSetup Weather(EnvMan env, string name, bool wet, bool snow)
    {
        var setup = new EnvSetup { m_name = name, m_isWet = wet, m_isCold = snow, m_isFreezing = snow, m_snowBuildup = snow ? 1 : 0 };
        if (!wet && !snow) return setup;
        var root = new GameObject(name);
        root.transform.SetParent(env.transform, false); root.SetActive(false);
        var precipitation = new GameObject("precipitation");
        precipitation.transform.SetParent(root.transform, false);
        precipitation.AddComponent<ParticleSystem>();
        setup.m_psystems = new[] { root };
        return setup;
    }

    /// <summary>The prefabs, under an inactive holder so that they never wake.</summary>
    public static List<GameObject> Prefabs()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefabs = new List<GameObject>();
        GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            foreach (var type in components) prefab.AddComponent(type);
            prefabs.Add(prefab);
            return prefab;
        }
        ItemDrop Item(string name) => Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        ItemDrop wood = Item("Wood"), resin = Item("Resin");
        Item("AncientSeed"); Item("TrinketBronzeHealth");

        var ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        ward.GetComponent<Piece>().m_name = "Ward";
        ward.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5 }, new Piece.Requirement { m_resItem = resin, m_amount = 2 } };
        var model = new GameObject("model");
        model.transform.SetParent(ward.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = WardModel();
        var renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { "stone", "carving" }.Select(name => { var m = new Material(Shader.Find("Custom/Piece")) { name = name }; m.SetColor("_Color", Color.white); return m; }).ToArray();
        ward.GetComponent<PrivateArea>().m_model = renderer;

        var sapling = Prefab("sapling_carrot", typeof(ZNetView), typeof(Piece), typeof(Plant));
        sapling.GetComponent<Piece>().m_onlyInBiome = Heightmap.Biome.Meadows;
        sapling.GetComponent<Plant>().m_grownPrefabs = new[] { Prefab("Pickable_Carrot", typeof(ZNetView), typeof(Pickable)) };

        Item("Hammer").m_itemData.m_shared.m_buildPieces = new PieceTable { name = "_HammerPieceTable", m_pieces = { ward } };
        return prefabs;
    }

    /// <summary>
    /// The ward's carving panel: 22 × 10 cells at z .1, each triangle with corners of its own as UV seams
    /// give them. The 20 × 8 cells inside, less their four corners, are the portrait (312 triangles with
    /// UVs in its texture window, bounded by 56 points); the ring around them is plain stone. Positions
    /// are bent slightly, so that no three rim points lie on one line.
    /// </summary>
    static Mesh WardModel()
    {
        var vertices = new List<Vector3>(); var uvs = new List<Vector2>(); var portrait = new List<int>(); var stone = new List<int>();
        for (int i = 0; i < 22; i++)
            for (int j = 0; j < 10; j++)
            {
                bool face = i > 0 && i < 21 && j > 0 && j < 9 && !((i == 1 || i == 20) && (j == 1 || j == 8));
                foreach (var (a, b) in new[] { (0, 0), (1, 0), (1, 1), (0, 0), (1, 1), (0, 1) })
                {
                    (face ? portrait : stone).Add(vertices.Count);
                    float x = i + a - 11, y = j + b - 5;
                    vertices.Add(new Vector3(.04f * x + .001f * y * y, 1.3f + .04f * y + .001f * x * x, .1f));
                    uvs.Add(face ? new Vector2(.65f + .007f * (i + a), .71f + .01f * (j + b)) : new Vector2(.3f, .3f));
                }
            }
        var mesh = new Mesh { name = "guard_stone", vertices = vertices.ToArray(), uv = uvs.ToArray(), normals = vertices.Select(_ => Vector3.forward).ToArray(), subMeshCount = 2 };
        mesh.SetTriangles(portrait, 0); mesh.SetTriangles(stone, 1); mesh.RecalculateBounds();
        return mesh;
    }
}
