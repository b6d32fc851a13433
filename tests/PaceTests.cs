/*
 * Checks how the pace settings reach the game. Game speed and zoom are scaled by their factors,
 * speed steps up with each encounter, solo patterns replace team ones, enemy health is multiplied,
 * and a faceoff's speed change is delayed. Each test starts the mod from a JSON configuration,
 * runs scripts through the stub, and reads back the globals or enemy variables that the stub's
 * script originals write.
 */
using RNSReloaded.Interfaces.Structs;

public unsafe class PaceTests
{
    [Fact]
    public void GameSpeedIsScaledByTheSpeedFactor()
    {
        var mod = new Started("""{"StartSpeed": 1.5}""");
        mod.Run("bp_setgamespeed", 1.2);
        // 1.2 × 1.5 = 1.8, and for the temporary variant 2 × 1.5 = 3.
        Assert.Equal(1.8, mod.Global("gameTimeSpeed"), 9);
        mod.Run("bp_setgamespeed_temp", 2);
        Assert.Equal(3, mod.Global("gameTimeSpeed"), 9);
    }

    [Fact]
    public void ZoomIsScaledByTheZoomFactorExceptDuringChaos()
    {
        var mod = new Started("""{"StartZoom": 2}""");
        mod.Run("scrbp_zoom", 1.2);
        Assert.Equal(2.4, mod.Global("bfZoomTarget"), 9);
        mod.Say("!set chaos 1");
        mod.Run("scrbp_zoom", 1.2);
        // While chaos is on, the 1.2 reaches the game unscaled.
        Assert.Equal(1.2, mod.Global("bfZoomTarget"), 9);
    }

    [Fact]
    public void EachEncounterAfterTheFirstChangesTheSpeedUntilTheRunEnds()
    {
        var mod = new Started("""{"StartSpeed": 1.5, "SpeedChange": 0.1}""");
        void Round()
        {
            mod.Run("scr_battlecontroller_start_round");
            mod.Run("scr_enemy_add_pattern", mod.Id("bp_rat_pattern"));
            mod.Run("bp_nothing");
            mod.Run("bp_nothing");
        }
        mod.Run("scr_hallwayprogress_choose_halls");
        Round();
        Round();
        Round();
        // The first encounter runs at 1.5 and each later one adds 0.1, so the third ends at 1.5 +
        // 2 × 0.1 = 1.7.
        Assert.Equal(1.7, mod.Global("gameTimeSpeed"), 9);

        mod.Run("scr_runmenu_victorydefeat_returnbuttons");
        mod.Run("scr_hallwayprogress_choose_halls");
        Round();
        // Ending the run resets the count, so the next first encounter is back at StartSpeed.
        Assert.Equal(1.5, mod.Global("gameTimeSpeed"), 9);
    }

    [Fact]
    public void RoleChaosSwapsTeamPatternsForSoloOnes()
    {
        foreach (var (chance, expected) in new[] { (1, "bp_solo"), (0, "bp_team") })
        {
            var mod = new Started($$"""{"SoloTogether": true, "SoloTogetherChance": {{chance}}}""");
            mod.Game.Players = 2;
            mod.Run("scr_encounter_internal_data");
            // An encounter with a solo pattern and no team one must not spoil the next.
            mod.Run("screnc_data_pattern_sp", 0, 0, mod.Id("bp_other"));
            mod.Run("screnc_data_set");
            mod.Run("screnc_data_pattern_sp", 0, 0, mod.Id("bp_solo"));
            mod.Run("screnc_data_pattern_mp", 0, 0, mod.Id("bp_team"));
            mod.Run("screnc_data_set");

            mod.Run("scr_enemy_add_pattern", mod.Id("bp_team"));
            Assert.Equal(mod.Id(expected), *mod.Game.FindValue(mod.Game.Enemy, "actionScript"));
            // With two players, the stub's bpsw_multiplayer returns its second argument, bp_team.
            // Getting bp_solo at chance 1 shows the mod changed that choice.
            Assert.Equal(mod.Id(expected), mod.Run("bpsw_multiplayer", mod.Id("bp_solo"), mod.Id("bp_team")));
        }
    }

    [Fact]
    public void EnemyHealthIsMultipliedOnlyWhenEnabled()
    {
        foreach (var (enabled, expected) in new[] { ("true", 1500), ("false", 1000) })
        {
            var mod = new Started($$"""{"EnemyHpEnable": {{enabled}}, "EnemyHpChange": 1.5}""");
            mod.Run("scr_enemy_set_pattern_health", 1000);
            // 1000 × 1.5 = 1500 when enabled; when disabled, the health passes through unchanged.
            Assert.Equal(expected, (double)*mod.Game.FindValue(mod.Game.Enemy, "health"));
        }
    }

    [Fact]
    public void FaceoffEndsAtNormalSpeedTimesTheFactorOnALaterFrame()
    {
        var mod = new Started("""{"StartSpeed": 1.5}""");
        mod.Run("bpatt_var", new RValue("spawnDelay"), 100);
        mod.Run("bp_wolf_steeltooth_faceoff");
        for (int i = 0; i < 3; i++) mod.Run("gameframe_update");
        // Three frames move the stub's clock 50 ms, which is short of the 100 ms spawnDelay, so
        // the speed is still the game's starting 1.
        Assert.Equal(1, mod.Global("gameTimeSpeed"));

        for (int i = 0; i < 10; i++) mod.Run("gameframe_update");
        // After thirteen frames, about 216.7 ms, the change has landed at 1 × 1.5.
        Assert.Equal(1.5, mod.Global("gameTimeSpeed"), 9);
    }
}
