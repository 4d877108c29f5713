/*
 * These tests check the night growth bonus, which adds extra growing time, stored in the plant's
 * ZDO under a key, to crops and cultivated vines near the greenhouse centre at night. The bonus is
 * scaled by BonusPercent. The constructor gives every test a Mountain tile and a greenhouse at the
 * origin.
 */
using MelsaNex;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using Object = UnityEngine.Object;

/// <summary>The world starts at midnight, with a greenhouse on Mountain at 0 (its centre 35 % reaches 4.2 m).</summary>
public class NightGrowthTests : World
{
    public NightGrowthTests() { Tile(Biome.Mountain); Greenhouse(); }

    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// The bonus is the percentage of the time that earned it: 20 % and 50 % of 18 s give 3.6 and
    /// 9, so 18 of the 18.75 s count. The crop at 6 m is beyond the 4.2 m centre.
    /// </summary>
    [Theory, InlineData(20f, 3.6f), InlineData(50f, 9f), InlineData(0f, 0f)]
    public void ACropNearTheCentreEarnsTheBonusAtNight(float percent, float bonus)
    {
        NightGrowth.BonusPercent.Value = percent;
        var (near, far) = (Crop(2), Crop(6));
        Engine.Run(18.75);
        Assert.Equal(bonus, Zdo(near).GetFloat(NightGrowth.BonusKey), 2);
        Assert.Equal(18.75 + bonus, near.TimeSincePlanted(), 1);
        Assert.Equal(0f, Zdo(far).GetFloat(NightGrowth.BonusKey));

        // At net time 600 the world counts as day, and a fresh crop earns nothing.
        ZNet.instance.SetNetTime(600);
        var byDay = Crop(2);
        Engine.Run(5);
        Assert.Equal(0f, Zdo(byDay).GetFloat(NightGrowth.BonusKey));
    }

    [Fact]
    public void OnlyCloseSamplesOfTheSameOwnerEarn()
    {
        var crop = Crop(2);
        var state = crop.GetComponent<NightGrowthState>();
        // Cancelling the scheduled sampling leaves only the manual Step calls. The default 20 %
        // applies.
        state.CancelInvoke();
        float Earned() => Zdo(crop).GetFloat(NightGrowth.BonusKey);
        state.Step(100, 100);
        state.Step(102, 102);
        // A 2 s gap earns 20 % of 2 = .4. The 3 s gap to 105 earns nothing, and the 1 s step to
        // 106 adds .2.
        Assert.Equal(.4f, Earned(), 3);
        state.Step(105, 105);
        state.Step(106, 106);
        Assert.Equal(.6f, Earned(), 3);

        Zdo(crop).SetOwner(2);
        state.Step(107, 107);
        Zdo(crop).SetOwner(1);
        state.Step(108, 108);
        // The sample taken under owner 2 breaks the chain, so 107→108 earns nothing, and 108→109
        // adds .2.
        Assert.Equal(.6f, Earned(), 3);
        state.Step(109, 109);
        Assert.Equal(.8f, Earned(), 3);
    }

    [Fact]
    public void ACultivatedVineEarnsVineProgress()
    {
        var (grown, fresh) = (Vine(2), Vine(3));
        // Only the vine given these cultivation keys earns vine progress. The vine without them
        // stays at zero.
        foreach (var (key, value) in new (string, object)[] { ("sgg_vine_init", true), ("sgg_vine_capacity", 3), ("sgg_vine_stage", 1), ("sgg_vine_started", 2) }) Zdo(grown).Set(key, value);
        Engine.Run(5.25);
        Assert.Equal(.9f, Zdo(grown).GetFloat("sgg_vine_progress"), 2);
        Assert.Equal(0f, Zdo(fresh).GetFloat("sgg_vine_progress"));
    }

    [Fact]
    public void UnloadingRemovesEveryState()
    {
        var crop = Crop(2);
        Vine(3);
        Assert.Equal(2, NightGrowth.States.Count);
        // Destroying the Loader must empty States and remove every NightGrowthState component.
        Object.Destroy(Loader);
        Assert.Empty(NightGrowth.States);
        Assert.Null(crop.GetComponent<NightGrowthState>());
    }
}
