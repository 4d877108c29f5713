// The start: the host's part and no more. The loader's part is a GameObject with the plug-in added,
// destroyed to unload it; the game's part is the main scene and the few steps that a player takes.
using HarmonyLib;
using MelsaNex;
using UnityEngine;
using Object = UnityEngine.Object;

// The object is active, so AddComponent sends the plug-in Awake and OnEnable at once, before
// GameMain.Start has made any scene.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Console.WriteLine($"Loaded; methods patched: {Patched()}");

// Must come first: ObjectDB.instance and ZNetScene.instance are set only in the Awake that Add
// sends here.
GameMain.Start();
var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
foreach (var piece in table.m_pieces.Select(prefab => prefab.GetComponent<Piece>()))
    Console.WriteLine($"Hammer: {piece.m_name} for {string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"))}");
var greenhouse = table.m_pieces.Last();
var model = greenhouse.GetComponent<PrivateArea>().m_model;
Console.WriteLine($"Its model: {model.GetComponent<MeshFilter>().sharedMesh.name}, {model.sharedMaterials.Length} materials");

// A snowy evening in the Mountains.
var mountain = GameMain.Add<Heightmap>(tile => tile.m_biome = Heightmap.Biome.Mountain);
GameMain.Add<Heightmap>(tile => { tile.m_biome = Heightmap.Biome.Mountain; tile.transform.position = new Vector3(32, 0, 0); });
// 905 of a 1200 s day is about .754, past .75, so it is already night; 241 s later, 1146 gives
// .955.
ZNet.instance.SetNetTime(905);
EnvMan.instance.SetForceEnvironment("Snow");
var player = GameMain.Add<Player>(p => p.transform.position = new Vector3(1, 0, 0));

var ward = Object.Instantiate(greenhouse, Vector3.zero, Quaternion.identity);
var area = ward.GetComponent<PrivateArea>();
area.SetEnabled(true);
Console.WriteLine($"Built {ward.name}, enabled, radius {area.m_radius}");
var sapling = ZNetScene.instance.GetPrefab("sapling_carrot");
var crops = new[] { ("centre", new Vector3(2, 0, 1)), ("edge", new Vector3(8, 0, 0)), ("outside", new Vector3(30, 0, 0)) }
    .Select(c => (where: c.Item1, at: c.Item2, plant: Object.Instantiate(sapling, c.Item2, Quaternion.identity).GetComponent<Plant>())).ToArray();

// Index 0 is Snow's precipitation: its root is the only weather root active, and FindObjectsOfType
// skips inactive objects.
var snow = Object.FindObjectsOfType<ParticleSystem>()[0];
snow.main.simulationSpace = ParticleSystemSimulationSpace.World;
// Ten particles at x 0 to 9 near the ward, ten at x 30 to 39 (20 + i), each with 60 s left.
snow.SetParticles(Enumerable.Range(0, 20).Select(i => new ParticleSystem.Particle { position = new Vector3(i < 10 ? i : 20 + i, 5, 0), remainingLifetime = 60 }).ToArray(), 20);
Engine.Run(1);
Console.WriteLine($"Snowflakes left: {snow.particleCount} of 20 (those inside the greenhouse are gone)");
Console.WriteLine($"Player inside, effects: [{string.Join(", ", player.m_environmentEffects)}]");
player.transform.position = new Vector3(30, 0, 0);
Engine.Run(.1);
Console.WriteLine($"Player outside, effects: [{string.Join(", ", player.m_environmentEffects)}]");
Visuals("Greenhouse enabled:");

Engine.Run(240);
Console.WriteLine($"Night: {EnvMan.IsNight()}");
// Plant time was stored at net time 905, so this reads about 241 s (1 + .1 + 240), short of the
// 300 s grow time.
foreach (var (where, at, plant) in crops)
    Console.WriteLine($"Crop {where}: {plant.GetStatus()}, {plant.TimeSincePlanted():0} s of growth after 240 s");
Engine.Run(340);
foreach (var (where, at, plant) in crops)
    Console.WriteLine($"Crop {where}: {(plant ? $"{plant.GetStatus()}, not grown" : "grown into " + Object.FindObjectsOfType<Pickable>().First(p => p.transform.position == at).name)}");

area.SetEnabled(false);
Engine.Run(.5);
Visuals("Greenhouse disabled:");
area.SetEnabled(true);
Engine.Run(.5);
Visuals("Greenhouse enabled again:");
// Destroy acts at once here, so the plug-in has had OnDisable and OnDestroy before the count is
// taken again.
Object.Destroy(loader);
Visuals($"Unloaded; methods patched: {Patched()}");
Object.Destroy(ZNetScene.instance.gameObject);
Console.WriteLine($"Scene ended; greenhouse in the Hammer's table: {table.m_pieces.Contains(greenhouse)}");

int Patched() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0);

void Visuals(string heading)
{
    Console.WriteLine(heading);
    foreach (var renderer in Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name != "model"))
        Console.WriteLine($"  shown: {renderer.name}, scale {renderer.transform.localScale.x}");
    foreach (var light in Object.FindObjectsOfType<Light>())
        Console.WriteLine($"  shown: {light.name}, range {light.range}");
    var meadows = Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
    Console.WriteLine($"  snow-free terrain vertices: {mountain.m_renderMesh.colors.Count(c => c == meadows)} of {mountain.m_renderMesh.colors.Length}");
}
