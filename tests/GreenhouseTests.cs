/*
 * These tests drive the greenhouse ward through the shared World fixture. Each test lays terrain
 * with Tile, places a greenhouse with Greenhouse, adds crops, vines, players or weather, advances
 * time with Engine.Run and then asserts on game state. AreaTests covers the ward registry and its
 * point and sphere queries. CropTests covers how a Mountain spot inside an enabled greenhouse
 * passes the planting, health and room checks. WeatherTests covers how players and falling
 * particles inside the dome are shielded from harsh weather.
 */
using HarmonyLib;
using MelsaNex;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using Object = UnityEngine.Object;

public class AreaTests : World
{
    [Fact]
    public void AnEnabledWardHoldsItsRadiusOnMountainOnly()
    {
        // A Mountain tile sits at the origin and a Meadows tile sits at x = 32, so a greenhouse at
        // x = 14 with its 12 m radius straddles both biomes.
        Tile(Biome.Mountain);
        Tile(Biome.Meadows, 32);
        var area = Greenhouse(enabled: false, x: 14);
        var ward = area.GetComponent<IxrevioWard>();
        Assert.Contains(ward, IxrevioAreas.Wards);
        // A disabled ward is already registered in Wards, but no point counts as inside it.
        Assert.False(ward.Enabled || IxrevioAreas.Contains(new Vector3(10, 0, 0)));

        area.SetEnabled(true);
        Assert.True(ward.Enabled && IxrevioAreas.Contains(new Vector3(3, 0, 0)));
        // x = 1 lies 13 m from the centre, beyond the 12 m radius. x = 20 lies only 6 m away, yet
        // it is rejected because it is on the Meadows side.
        Assert.False(IxrevioAreas.Contains(new Vector3(1, 0, 0)) || IxrevioAreas.Contains(new Vector3(20, 0, 0)));
        // A sphere at x = 27 (13 m from the centre) reaches the 12 m edge with radius 1.5 (13 −
        // 1.5 = 11.5) but not with radius 0.5 (12.5).
        Assert.True(IxrevioAreas.Intersects(new Vector3(27, 0, 0), 1.5f));
        Assert.False(IxrevioAreas.Intersects(new Vector3(27, 0, 0), .5f));

        Object.Destroy(area.gameObject);
        // Destroying the greenhouse object must also unregister its ward.
        Assert.DoesNotContain(ward, IxrevioAreas.Wards);
    }
}

public class CropTests : World
{
    /// <summary>
    /// Both cases share a roof. The crop at 2 is within the 12 m radius and the crop at 14 is
    /// beyond it.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public void ACropUnderARoofIsHealthyAndGrowsOnlyInsideAnEnabledGreenhouse(bool enabled)
    {
        Tile(Biome.Mountain);
        Greenhouse(enabled);
        Roof();
        var (inside, outside) = (Crop(2), Crop(14));
        Engine.Run(10);
        Assert.Equal((enabled ? Plant.Status.Healthy : Plant.Status.WrongBiome, Plant.Status.WrongBiome), (inside.GetStatus(), outside.GetStatus()));
        // Once the check has run, the crop reports its own Meadows biome and no cold tolerance,
        // not the values used during the check.
        Assert.Equal((Biome.Meadows, false), (inside.m_biome, inside.m_tolerateCold));
        // Inside an enabled greenhouse the roof is not reported, so it does not block growth. When
        // the greenhouse is disabled, the roof counts as normal.
        Assert.Equal(!enabled, inside.HaveRoof());

        Engine.Run(300);
        // After 300 s a grown crop has been destroyed, which makes its bool false, and replaced by
        // a single Pickable. The outside crop stays unchanged.
        Assert.Equal((!enabled, true), ((bool)inside, (bool)outside));
        Assert.Equal(enabled ? 1 : 0, Object.FindObjectsOfType<Pickable>().Length);
    }

    /// <summary>
    /// This Harmony prefix records the biome and cold flag the crop holds at the moment
    /// UpdateHealth is entered, then aborts the call.
    /// </summary>
    static void Throw(Plant __instance) => throw new InvalidOperationException(__instance.m_biome + " " + __instance.m_tolerateCold);

    [Fact]
    public void TheCropGetsItsOwnClimateBackWhenTheCheckThrows()
    {
        Tile(Biome.Mountain);
        Greenhouse();
        var crop = Crop(2);
        var harmony = new Harmony("tests");
        harmony.Patch(AccessTools.Method(typeof(Plant), nameof(Plant.UpdateHealth)), prefix: new HarmonyMethod(typeof(CropTests), nameof(Throw)));
        // The flags enum prints as "Meadows, Mountain" with cold tolerance true, showing the
        // climate the check sees inside the greenhouse. Unpatching in finally keeps the throwing
        // prefix out of other tests.
        try { Assert.Equal("Meadows, Mountain True", Assert.Throws<InvalidOperationException>(() => crop.UpdateHealth(0)).Message); }
        finally { harmony.UnpatchAll("tests"); }
        // Even though the check threw, the crop's own climate is put back.
        Assert.Equal((Biome.Meadows, false), (crop.m_biome, crop.m_tolerateCold));
    }

    [Fact]
    public void APlantPieceMayBePlacedOnMountainOnlyInsideTheGreenhouse()
    {
        Tile(Biome.Mountain);
        Greenhouse();
        var player = GameMain.Add<Player>(p => p.m_placementGhost = Spawn("sapling_carrot", 2));
        // Each Engine.Run lets the player re-evaluate the placement ghost at its current position.
        Engine.Run(.1);
        Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
        player.m_placementGhost.transform.position = new Vector3(14, 0, 0);
        Engine.Run(.1);
        Assert.Equal(Player.PlacementStatus.WrongBiome, player.m_placementStatus);

        player.m_placementGhost = Spawn("guard_stone", 2);
        // A non-plant piece limited to Meadows is still rejected at x = 2, so only plant pieces
        // get the greenhouse allowance.
        player.m_placementGhost.GetComponent<Piece>().m_onlyInBiome = Biome.Meadows;
        Engine.Run(.1);
        Assert.Equal(Player.PlacementStatus.WrongBiome, player.m_placementStatus);
    }

    [Fact]
    public void AGourdVineHasRoomUnderARoofOnlyInsideTheGreenhouse()
    {
        Tile(Biome.Mountain);
        Greenhouse();
        Roof();
        var vine = Vine(2);
        // HasRoom passes at x = 2 despite the roof. Once the vine is moved to 14, outside the
        // radius, the same roof blocks it.
        Assert.True(vine.HasRoom(2));
        vine.transform.position = new Vector3(14, 0, 0);
        Assert.False(vine.HasRoom(2));
    }
}

public class WeatherTests : World
{
    [Fact]
    public void APlayerInsideTheGreenhouseStaysDryAndWarm()
    {
        Tile(Biome.Mountain);
        Greenhouse();
        // Sleet is wet, cold and freezing, so outside the dome each of these flags turns into an
        // environment effect.
        EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Sleet", m_isWet = true, m_isCold = true, m_isFreezing = true });
        EnvMan.instance.SetForceEnvironment("Sleet");
        var player = GameMain.Add<Player>(p => p.transform.position = new Vector3(2, 0, 0));
        Engine.Run(.1);
        Assert.Empty(player.m_environmentEffects);
        player.transform.position = new Vector3(14, 0, 0);
        Engine.Run(.1);
        Assert.Equal(new[] { "Cold", "Freezing", "Wet" }, player.m_environmentEffects);
    }

    /// <summary>
    /// Forces the weather, then overwrites the first particle system with one particle per x at
    /// height 5. The 60 s lifetime keeps particles from expiring during the test.
    /// </summary>
    static ParticleSystem Snow(string weather, params float[] xs)
    {
        EnvMan.instance.SetForceEnvironment(weather);
        var snow = Object.FindObjectsOfType<ParticleSystem>()[0];
        snow.SetParticles(xs.Select(x => new ParticleSystem.Particle { position = new Vector3(x, 5, 0), remainingLifetime = 60 }).ToArray(), xs.Length);
        return snow;
    }

    /// <summary>
    /// Reads back the x of every particle still alive, in the system's own simulation coordinates.
    /// </summary>
    static float[] Left(ParticleSystem snow)
    {
        var buffer = new ParticleSystem.Particle[snow.particleCount];
        snow.GetParticles(buffer);
        return buffer.Select(p => p.position.x).ToArray();
    }

    /// <summary>
    /// The system sits at x = 10 and the custom space at x = −10. In World space, −8 and 8 fall
    /// within 12 m of the origin and vanish. In Local space, they map to 2, 18 and 30, so only the
    /// first is removed. In Custom space, they map to −18, −2 and 10, so only −8 survives.
    /// </summary>
    [Theory, InlineData(ParticleSystemSimulationSpace.World, new[] { 20f }), InlineData(ParticleSystemSimulationSpace.Local, new[] { 8f, 20f }), InlineData(ParticleSystemSimulationSpace.Custom, new[] { -8f })]
    public void SnowflakesInsideTheGreenhouseVanish(ParticleSystemSimulationSpace space, float[] left)
    {
        Tile(Biome.Mountain);
        Greenhouse();
        GameMain.Add<Player>();
        var snow = Snow("Snow", -8, 8, 20);
        snow.transform.position = new Vector3(10, 0, 0);
        snow.main.simulationSpace = space;
        snow.main.customSimulationSpace = new GameObject("space").transform;
        snow.main.customSimulationSpace.position = new Vector3(-10, 0, 0);
        Engine.Run(.2);
        Assert.Equal(left, Left(snow));
    }

    [Fact]
    public void MildWeatherAndOversizedSystemsAreLeftAlone()
    {
        Tile(Biome.Mountain);
        Greenhouse();
        GameMain.Add<Player>();
        // Mist reuses the Snow particle systems but leaves every weather flag at its default, so
        // particles inside the dome stay.
        EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Mist", m_psystems = EnvMan.instance.m_environments.Find(e => e.m_name == "Snow")!.m_psystems });
        var snow = Snow("Mist", 1, 2);
        Engine.Run(.2);
        Assert.Equal(2, snow.particleCount);

        // 16385 particles, all at x = 0 inside the dome, are all kept.
        snow = Snow("Snow", new float[16385]);
        Engine.Run(.5);
        Assert.Equal(16385, snow.particleCount);
        // The skip is logged once even though the system stays in place for several updates.
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("Large weather particle system skipped"));
    }
}
