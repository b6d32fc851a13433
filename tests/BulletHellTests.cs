/*
 * Checks the extra bullet-hell mechanics through the stub's record of bpatt_add calls. With the
 * option on, a knockback circle gets one companion mechanic added ahead of it, and a colour match
 * gets one movement check for each posX_ variable. With the option off, only the game's own
 * mechanic is recorded. Each test sets pattern variables with bpatt_var and then adds one
 * mechanic, and the stub copies the variables at every add.
 */
using RNSReloaded.Interfaces.Structs;

public class BulletHellTests
{
    [Fact]
    public void KnockbackCircleGetsACompanionAndKeepsItsOwnVariables()
    {
        var mod = new Started("""{"ExtraMechanicsEnable": true, "ExtraMechanics": 4}""");
        mod.Run("bpatt_var", new RValue("spawnDelay"), 2000, new RValue("lifespan"), 500);
        mod.Run("bpatt_add", mod.Id("bp_knockback_circle"));

        Assert.Equal(2, mod.Game.Mechanics.Count);
        Assert.Contains(mod.Game.Mechanics[0].Mechanic, new[] { "bp_circle_spreads", "bp_prscircle_follow_bin" });
        // The companion was recorded with spawnDelay 3250 while the knockback circle, added after
        // it, still sees the 2000 set by bpatt_var. So the companion's changed variables were put
        // back before the game's own mechanic was added.
        Assert.Equal(3250, (double)mod.Game.Mechanics[0].Vars["spawnDelay"]);
        Assert.Equal("bp_knockback_circle", mod.Game.Mechanics[1].Mechanic);
        Assert.Equal(2000, (double)mod.Game.Mechanics[1].Vars["spawnDelay"]);
    }

    [Fact]
    public void ColorMatchGetsAMovementCheckForEachPosition()
    {
        var mod = new Started("""{"ExtraMechanicsEnable": true, "ExtraMechanics": 4}""");
        mod.Run("bpatt_var", new RValue("posX_0"), 400, new RValue("posX_1"), 800);
        mod.Run("bpatt_add", mod.Id("bp_colormatch3"));

        Assert.Equal(["bp_movementcheck", "bp_movementcheck", "bp_colormatch3"], mod.Game.Mechanics.Select(m => m.Mechanic));
        // There is one radius per movement check, in posX order: 100 for posX_0 = 400 and 150 for
        // posX_1 = 800.
        Assert.Equal([100.0, 150.0], mod.Game.Mechanics.Take(2).Select(m => (double)m.Vars["radius"]));
    }

    [Fact]
    public void WithoutBulletHellOnlyTheGamesMechanicIsAdded()
    {
        var mod = new Started("""{"ExtraMechanicsEnable": false, "ExtraMechanics": 4}""");
        mod.Run("bpatt_var", new RValue("spawnDelay"), 2000);
        mod.Run("bpatt_add", mod.Id("bp_knockback_circle"));

        Assert.Equal(["bp_knockback_circle"], mod.Game.Mechanics.Select(m => m.Mechanic));
    }
}
