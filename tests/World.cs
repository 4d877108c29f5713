using MelsaNex;
using SmeagsPumpkin;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches and the engine are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded as the loader loads it, in the game's main scene; all of it goes afterwards.</summary>
public abstract class World : IDisposable
{
    protected readonly StringWriter Log = new();
    protected readonly GameObject Loader = new("BepInEx_Manager");
    protected readonly Plugin Plugin;

    protected World(bool start = true)
    {
        Console.SetOut(Log);
        Plugin = Loader.AddComponent<Plugin>();
        if (start) GameMain.Start();
    }

    public void Dispose()
    {
        Object.Destroy(Loader);
        foreach (var t in Object.FindObjectsOfType<Transform>(true)) if (!t.parent) Object.Destroy(t.gameObject);
        Application.isBatchMode = false;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    protected static Heightmap Tile(Heightmap.Biome biome, float x = 0) => GameMain.Add<Heightmap>(tile => { tile.m_biome = biome; tile.transform.position = new Vector3(x, 0, 0); });
    protected static GameObject Spawn(string prefab, float x) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0, 0), Quaternion.identity);
    protected static Plant Crop(float x) => Spawn("sapling_carrot", x).GetComponent<Plant>();
    protected static void Roof() => GameMain.Add<BoxCollider>(roof => { roof.transform.position = new Vector3(0, 3, 0); roof.size = new Vector3(60, .2f, 60); });

    /// <summary>A greenhouse built on a Mountain tile and checked once.</summary>
    protected static PrivateArea Greenhouse(bool enabled = true, float x = 0)
    {
        var area = Spawn("IXREVIO_GreenhouseWard", x).GetComponent<PrivateArea>();
        area.SetEnabled(enabled);
        Engine.Run(.3);
        return area;
    }

    protected static GourdVine Vine(float x)
    {
        var vine = new GameObject("SmeagsPumpkin_PumpkinVine");
        vine.transform.position = new Vector3(x, 0, 0);
        vine.AddComponent<ZNetView>();
        return vine.AddComponent<GourdVine>();
    }
}
