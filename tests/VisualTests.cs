/*
 * These tests check the greenhouse visuals: a dome and a point light shown only over an enabled
 * greenhouse on Mountain, and terrain colours that turn from Mountain snow to Meadows inside the
 * radius. Each change or unload must hide or remove them and restore the original snow.
 */
using MelsaNex;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using Object = UnityEngine.Object;

public class VisualTests : World
{
    [Theory, InlineData("disabled"), InlineData("off Mountain"), InlineData("batch mode"), InlineData("no graphics device")]
    public void TheDomeAndSunlightShowOverAnEnabledMountainGreenhouseOnly(string change)
    {
        Tile(Biome.Mountain);
        Tile(Biome.Meadows, 32);
        var area = Greenhouse(x: 2);
        var dome = area.GetComponent<IxrevioWard>().Boundary;
        var light = Assert.Single(Object.FindObjectsOfType<Light>());
        Assert.True(dome.Visible);
        // The dome is centred on the greenhouse, scaled to its 12 m radius and drawn in render
        // queue 3000. The light matches that range.
        Assert.Equal((new Vector3(2, 0, 0), Vector3.one * 12, 3000), (dome.Root!.transform.position, dome.Root.transform.localScale, dome.Root.GetComponent<MeshRenderer>().sharedMaterial.renderQueue));
        Assert.Equal((LightType.Point, 12f, new Vector3(2, 0, 0)), (light.type, light.range, light.transform.position));

        if (change == "disabled") area.SetEnabled(false);
        if (change == "off Mountain") area.transform.position = new Vector3(30, 0, 0);
        // Set in every case, so only the batch mode case runs headless.
        Application.isBatchMode = change == "batch mode";
        if (change == "no graphics device") SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        // The next updates must hide the dome and deactivate the light. The light still exists,
        // just inactive.
        Engine.Run(.3);
        Assert.False(dome.Visible);
        Assert.Empty(Object.FindObjectsOfType<Light>());
        Assert.Single(Object.FindObjectsOfType<Light>(true));
    }

    [Fact]
    public void UnloadingClearsTheDomeAndSunlight()
    {
        Tile(Biome.Mountain);
        var dome = Greenhouse().GetComponent<IxrevioWard>().Boundary;
        Object.Destroy(Loader);
        Assert.Null(dome.Root);
        Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(true), r => r.name.StartsWith("IXREVIO"));
        Assert.Empty(Object.FindObjectsOfType<Light>(true));
    }

    [Fact]
    public void SnowLeavesTheTerrainInsideAnEnabledGreenhouseAndComesBack()
    {
        var tile = Tile(Biome.Mountain);
        Color meadows = Heightmap.GetBiomeColor(Biome.Meadows), mountain = Heightmap.GetBiomeColor(Biome.Mountain);
        // Reads the centre row of the 33-wide vertex colour grid, with x measured from the centre.
        Color At(int x) => tile.m_renderMesh.colors[16 * 33 + x + 16];
        void AllSnow() => Assert.All(tile.m_renderMesh.colors, c => Assert.Equal(mountain, c));
        var area = Greenhouse();
        // Vertices up to 11 m from the greenhouse turn Meadows green, and the vertex at 12 m keeps
        // Mountain snow.
        Assert.Equal((meadows, meadows, mountain), (At(0), At(11), At(12)));
        area.SetEnabled(false);
        Engine.Run(.3);
        AllSnow();

        area.SetEnabled(true);
        Engine.Run(.3);
        Object.Destroy(area.gameObject);
        AllSnow();

        Greenhouse();
        // A new greenhouse recolours at once, and unloading must restore the snow.
        Assert.Equal(meadows, At(0));
        Object.Destroy(Loader);
        AllSnow();
    }
}
