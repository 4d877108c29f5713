/*
 * These tests cover plugin loading and unloading and how the greenhouse prefab registers with the
 * scene and the Hammer. LoadTests checks the bound config entry and Harmony patches.
 * RegistrationTests builds scenes from chosen prefab lists to test cost, carving, missing items
 * and the Hammer's piece table in any load order.
 */
using BepInEx.Configuration;
using HarmonyLib;
using MelsaNex;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LoadTests : World
{
    [Fact]
    public void LoadingBindsTheBonusAndPatchesAndUnloadingRemovesThePatches()
    {
        // Binding an existing section and key returns the entry already bound, so its default of
        // 20 and its 0–100 range show, not the 0 given here.
        var bonus = Plugin.Config.Bind("Night growth", "BonusPercent", 0f);
        var range = (AcceptableValueRange<float>)bonus.Description.AcceptableValues;
        Assert.Equal((20f, 0f, 100f), (bonus.Value, range.MinValue, range.MaxValue));
        Assert.Contains("privolio.MelsaNex", Harmony.GetPatchInfo(AccessTools.Method(typeof(Plant), nameof(Plant.UpdateHealth))).Owners);

        Object.Destroy(Loader);
        Assert.True(Plugin.Stopping);
        // After unloading, Stopping is set and no patched method keeps any owner.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
    }
}

public class RegistrationTests : World
{
    /// <summary>
    /// The world is not started here, so each test creates its own ZNetScene from the prefab list
    /// it chooses.
    /// </summary>
    public RegistrationTests() : base(start: false) { }

    static ZNetScene Scene(List<GameObject> prefabs) => GameMain.Add<ZNetScene>(scene => scene.m_prefabs.AddRange(prefabs));

    [Fact]
    public void TheSceneRegistersTheGreenhouseWithItsCostAndCarving()
    {
        var scene = Scene(GameMain.Prefabs());
        var ward = scene.GetPrefab("IXREVIO_GreenhouseWard");
        var (piece, area) = (ward.GetComponent<Piece>(), ward.GetComponent<PrivateArea>());
        Assert.Contains(ward, scene.m_prefabs);
        // The greenhouse is named "Ixrevio's greenhouse", has a 12 m radius, starts disabled and
        // carries an IxrevioWard.
        Assert.Equal(("Ixrevio's greenhouse", 12f, false, true), (piece.m_name, area.m_radius, area.m_enabledByDefault, (bool)ward.GetComponent<IxrevioWard>()));
        Assert.Equal(new Rect(0, 0, 64, 64), piece.m_icon.rect);
        // The resources must come in exactly this order with these amounts.
        Assert.Equal(new[] { "5 Wood", "2 Resin", "3 AncientSeed", "1 TrinketBronzeHealth" }, piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
        Assert.Equal("IXREVIO integrated native carving", area.m_model.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(new[] { "stone", "carving", "IXREVIO carved golden grain", "IXREVIO continuous face and robe wood", "IXREVIO recessed facial cuts", "IXREVIO matching robe grain" },
            area.m_model.sharedMaterials.Select(m => m.name));
    }

    [Fact]
    public void AModelOfAnotherLayoutKeepsItsNativeMeshAndMaterials()
    {
        var prefabs = GameMain.Prefabs();
        var mesh = prefabs.Find(p => p.name == "guard_stone").GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
        // Dropping the first triangle changes the ward stone mesh's layout. Registration then
        // keeps that native mesh and its two materials and logs the change.
        mesh.SetTriangles(mesh.GetTriangles(0).Skip(3).ToList(), 0);
        var model = Scene(prefabs).GetPrefab("IXREVIO_GreenhouseWard").GetComponent<PrivateArea>().m_model;
        Assert.Same(mesh, model.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(2, model.sharedMaterials.Length);
        Assert.Contains("Native full-face layout changed", Log.ToString());
    }

    [Theory, InlineData("AncientSeed"), InlineData("TrinketBronzeHealth"), InlineData("Resin")]
    public void AMissingCostRegistersNothing(string missing)
    {
        var prefabs = GameMain.Prefabs();
        // The Resin case blanks the ward stone's second requirement, which shows the greenhouse
        // takes its resin from that slot. The other cases remove the item prefab outright.
        if (missing == "Resin") prefabs.Find(p => p.name == "guard_stone").GetComponent<Piece>().m_resources[1].m_resItem = null;
        else prefabs.RemoveAll(p => p.name == missing);
        Assert.Null(Scene(prefabs).GetPrefab("IXREVIO_GreenhouseWard"));
        Assert.Contains("IXREVIO registration disabled", Log.ToString());
    }

    [Fact]
    public void AMissingWardThrows()
    {
        var prefabs = GameMain.Prefabs();
        prefabs.RemoveAll(p => p.name == "guard_stone");
        // Unlike a missing cost, a missing guard_stone makes scene creation throw.
        Assert.Throws<InvalidOperationException>(() => Scene(prefabs));
    }

    [Theory, InlineData("scene db copy"), InlineData("db scene copy"), InlineData("db copy scene")]
    public void TheHammerHoldsThePieceOnceInAnyOrderUntilTheSceneGoes(string order)
    {
        var prefabs = GameMain.Prefabs();
        var items = prefabs.Where(p => p.GetComponent<ItemDrop>()).ToList();
        var menu = new GameObject("menu");
        // The menu database stays inactive and serves only as the source for CopyOtherDB.
        menu.SetActive(false);
        menu.AddComponent<ObjectDB>().m_items.AddRange(items);
        // Every order includes a scene step, so scene is assigned before it is used.
        ZNetScene scene = null!;
        foreach (string step in order.Split(' '))
            if (step == "scene") scene = Scene(prefabs);
            else if (step == "db") GameMain.Add<ObjectDB>(db => db.m_items.AddRange(items));
            else ObjectDB.instance.CopyOtherDB(menu.GetComponent<ObjectDB>());
        var table = items.Find(p => p.name == "Hammer")!.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // In every order, the Hammer lists the greenhouse exactly once, right after guard_stone.
        Assert.Equal(new[] { "guard_stone", "IXREVIO_GreenhouseWard" }, table.m_pieces.Select(p => p.name));

        var icon = scene.GetPrefab("IXREVIO_GreenhouseWard").GetComponent<Piece>().m_icon;
        Object.Destroy(scene.gameObject);
        Assert.Equal(new[] { "guard_stone" }, table.m_pieces.Select(p => p.name));
        // Destroying the scene removes the piece from the Hammer and destroys both the registered
        // prefab and its icon.
        Assert.False(Registration.Prefab || icon);
    }
}
