/*
 * Adds a clone of the native ward as a new build piece and keeps its per-ward visuals and shared
 * area queries in step. Plugin binds config, applies every Harmony patch and ticks weather visuals
 * each LateUpdate. On destroy it first sets the static Stopping flag, then clears wards, weather
 * and terrain visuals, then unpatches. A ZNetScene postfix clones guard_stone into an inactive
 * holder, reconfigures it, attaches IxrevioWard and registers it with the scene and the hammer
 * table. IxrevioSceneResources undoes those registrations and destroys the assets it owns when the
 * scene object goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MelsaNex;

[BepInPlugin("privolio.MelsaNex", "IXREVIO Green house", "0.1.5")]
[BepInDependency("teldalio.pumpkin", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private Harmony? harmony;
    /// <summary>
    /// Set before teardown in OnDestroy so ward polling, area queries and the LateUpdate tick all
    /// return early while visuals are being cleared; Awake resets it.
    /// </summary>
    internal static bool Stopping;

    private void Awake()
    {
        Stopping = false;
        NightGrowth.Bind(Config);
        harmony = new Harmony("privolio.MelsaNex");
        harmony.PatchAll();
    }

    private void LateUpdate()
    {
        if (!Stopping) LocalWeather.TickVisuals();
    }

    private void OnDestroy()
    {
        Stopping = true;
        NightGrowth.Clear();
        // Wards are stopped and cleared here but stay in the list; the Unity null check skips any
        // already destroyed.
        foreach (IxrevioWard ward in IxrevioAreas.Wards) if (ward) { ward.CancelInvoke(); ward.ClearBoundary(); }
        LocalWeather.Clear();
        TerrainVisuals.RestoreAll();
        harmony?.UnpatchSelf();
    }
}

public sealed class IxrevioWard : MonoBehaviour
{
    /// <summary>
    /// Marked non-null because Awake fills it from the same GameObject before any Check runs.
    /// </summary>
    internal PrivateArea Area = null!;
    private ZNetView? view;
    /// <summary>
    /// Last enabled state seen by Check; it starts false, so a ward already enabled on its first
    /// poll triggers one terrain refresh.
    /// </summary>
    private bool previous;

    internal readonly BoundaryVisuals Boundary = new();
    internal readonly WardSunlight Sunlight = new();
    internal void ClearBoundary() { Boundary.Dispose(); Sunlight.Dispose(); }

    private void Awake()
    {
        Area = GetComponent<PrivateArea>();
        view = GetComponent<ZNetView>();
        IxrevioAreas.Wards.Add(this);
        // First poll after 0.25 s, then every 0.25 s, so four polls a second.
        InvokeRepeating(nameof(Check), .25f, .25f);
    }
    /// <summary>
    /// False whenever the view is missing or invalid, so a ward without network state never counts
    /// as active.
    /// </summary>
    internal bool Enabled => view && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_enabled);
    private void Check()
    {
        if (Plugin.Stopping) return;
        bool active = Enabled;
        Boundary.Sync(this);
        Sunlight.Sync(this);
        // Terrain is rebuilt only when the state flips, e.g. false to true on activation, not on
        // every poll.
        if (active != previous) { previous = active; TerrainVisuals.Refresh(); }
    }
    private void OnDestroy()
    {
        CancelInvoke();
        Boundary.Dispose();
        Sunlight.Dispose();
        IxrevioAreas.Wards.Remove(this);
        // Skipped during plugin shutdown, where Plugin.OnDestroy restores terrain once via
        // RestoreAll.
        if (!Plugin.Stopping) TerrainVisuals.Refresh();
    }
}

internal static class IxrevioAreas
{
    internal static readonly List<IxrevioWard> Wards = new();
    internal static bool HasAny
    {
        get { if (Plugin.Stopping) return false; foreach (IxrevioWard ward in Wards) if (ward && ward.Enabled) return true; return false; }
    }
    internal static bool Intersects(Vector3 p, float radius)
    {
        if (Plugin.Stopping) return false;
        // Horizontal distance only, with a strict comparison: for a radius 12 ward and query
        // radius 3, a point 14 m away intersects (14 < 15) but one 15 m away does not.
        foreach (IxrevioWard ward in Wards) if (ward && ward.Enabled && Utils.DistanceXZ(ward.transform.position, p) < ward.Area.m_radius + radius) return true;
        return false;
    }
    /// <summary>
    /// True only inside an enabled ward and where the heightmap at that point reports Mountain;
    /// false if no heightmap is found.
    /// </summary>
    internal static bool Contains(Vector3 p) => !Intersects(p, 0) ? false : Heightmap.FindHeightmap(p) is { } hm && hm && hm.GetBiome(p) == Heightmap.Biome.Mountain;
}

internal static class Registration
{
    internal static GameObject? Prefab;
    internal static IxrevioSceneResources? Owner;
    private static Sprite? MakeIcon(IxrevioSceneResources resources)
    {
        // Without the embedded resource, the piece simply gets no icon.
        using var stream = typeof(Registration).Assembly.GetManifestResourceStream("MelsaNex.build-menu-icon.png"); if (stream == null) return null;
        byte[] data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
        var texture = resources.Own(new Texture2D(2, 2, TextureFormat.RGBA32, false));
        // LoadImage is found by reflection using the (Texture2D, byte[], bool) overload; passing
        // false keeps the texture readable.
        var load = AccessTools.Method(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })!;
        // The sprite covers the whole texture with a centred pivot at 100 pixels per unit; both it
        // and the texture are owned, so they are destroyed with the scene object.
        return (bool)load.Invoke(null, new object[] { texture, data, false })! ? resources.Own(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100)) : null;
    }
    private static Piece.Requirement Cost(ZNetScene s, string id, int amount) => new() { m_resItem = s.GetPrefab(id).GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };
    private static void Hammer()
    {
        var table = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        // Needs the prefab built by the scene postfix, and the scene and ObjectDB may wake in
        // either order, so both sides call this; Register ignores repeats.
        if (table && Prefab && Owner) Owner!.Register(table!);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Scene
    {
        private static void Postfix(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            var source = __instance.GetPrefab("guard_stone");
            if (!source) throw new InvalidOperationException("IXREVIO: native ward template missing");
            var sourcePiece = source.GetComponent<Piece>();
            var ancientSeed = __instance.GetPrefab("AncientSeed")?.GetComponent<ItemDrop>();
            var heartOfForest = __instance.GetPrefab("TrinketBronzeHealth")?.GetComponent<ItemDrop>();
            // All-or-nothing: any null native requirement or missing item aborts registration
            // instead of building a partial recipe.
            if (!sourcePiece || sourcePiece.m_resources == null || sourcePiece.m_resources.Any(r => r == null || !r.m_resItem) || !ancientSeed || !heartOfForest)
            {
                Debug.LogError("[IXREVIO Green house] Required native ward costs, AncientSeed or Heart of the Forest (TrinketBronzeHealth) unavailable. IXREVIO registration disabled rather than using a cheaper recipe.");
                return;
            }
            // The clone lives under an inactive parent, so its components, including IxrevioWard,
            // don't wake on the template itself.
            var storage = new GameObject("IXREVIO Prefab Storage"); storage.SetActive(false); storage.transform.SetParent(__instance.transform, false);
            var ward = UnityEngine.Object.Instantiate(source, storage.transform, false); ward.name = "IXREVIO_GreenhouseWard";
            var resources = __instance.gameObject.AddComponent<IxrevioSceneResources>(); resources.Prefab = ward; Owner = resources;
            // Disabled by default so a newly placed greenhouse starts off until activated.
            var area = ward.GetComponent<PrivateArea>(); area.m_name = "Ixrevio's greenhouse"; area.m_radius = 12; area.m_enabledByDefault = false;
            var piece = ward.GetComponent<Piece>();
            piece.m_name = "Ixrevio's greenhouse";
            piece.m_description = "Activate Ixrevio's blessing to grow crops in the Mountains. 12m radius. Cultivated soil and spacing still required; roofs are sheltered. " +
                "Central 4.2m gains 20% faster growth at night by default. " +
                "Snow visuals return when disabled. All players need this mod.";
            piece.m_icon = MakeIcon(resources);
            // Ward cost is native, plus a little harvest: Ancient Seed and Heart of the Forest (resolved by prefab name; null-safe).
            piece.m_resources = sourcePiece.m_resources.Select(r => new Piece.Requirement { m_resItem = r.m_resItem, m_amount = r.m_amount, m_amountPerLevel = r.m_amountPerLevel, m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient, m_upgraderResource = r.m_upgraderResource, m_recover = r.m_recover })
                .Concat(new[] { new Piece.Requirement { m_resItem = ancientSeed!, m_amount = 3, m_recover = true }, new Piece.Requirement { m_resItem = heartOfForest!, m_amount = 1, m_recover = true } }).ToArray();
            IxrevioArt.Build(ward, area, resources);
            ward.AddComponent<IxrevioWard>();
            // Only activeSelf changes; the holder stays inactive, so the template stays dormant
            // while spawned instances start active.
            ward.SetActive(true);
            Prefab = ward;
            __instance.m_prefabs.Add(ward);
            // Keyed by the name's stable hash for hash lookups; Dictionary.Add throws if that name
            // is already registered.
            ___m_namedPrefabs.Add(ward.name.GetStableHashCode(), ward);
            Hammer();   // appears in the build menu on every world
        }
    }

    /// <summary>
    /// Covers both ObjectDB creation and copying, each of which can rebuild the hammer's table.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))] private static class DB { private static void Postfix() => Hammer(); }
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))] private static class Copy { private static void Postfix() => Hammer(); }
}

/// <summary>Owns every Unity asset this injected scene object instantiates or loads.</summary>
internal sealed class IxrevioSceneResources : MonoBehaviour
{
    internal GameObject? Prefab;
    private readonly List<UnityEngine.Object> owned = new();
    private readonly HashSet<PieceTable> tables = new();
    internal void Register(PieceTable table)
    {
        if (!table || !Prefab) return;
        tables.Add(table);
        // The Contains check keeps repeated registrations from adding duplicate entries.
        if (!table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
    }
    /// <summary>
    /// Returns the asset unchanged for inline use; null assets are not tracked.
    /// </summary>
    internal T Own<T>(T asset) where T : UnityEngine.Object { if (asset) owned.Add(asset); return asset; }
    private void OnDestroy()
    {
        // Removes only this prefab, matched by reference, from every table it was added to.
        foreach (PieceTable table in tables) if (table) table.m_pieces.RemoveAll(piece => ReferenceEquals(piece, Prefab));
        tables.Clear();
        // Clears the statics only if they still point here, so a newer scene's owner is left
        // intact.
        if (ReferenceEquals(Registration.Owner, this)) { Registration.Owner = null; Registration.Prefab = null; }
        foreach (UnityEngine.Object asset in owned) if (asset) UnityEngine.Object.Destroy(asset);
        owned.Clear(); Prefab = null;
    }
}
