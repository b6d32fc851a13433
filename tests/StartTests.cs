/*
 * Tests that starting the mod on a test game writes the default settings file when none exists or
 * the existing one cannot be read, hooks the expected scripts and registers the mod. They also
 * check that settings are read at start and read again when the file changes. Each test builds a
 * new Started, which has its own temporary config directory, and then checks the file or the chat
 * replies to "!set".
 */
using System.Text.Json;
using RNSReloaded.HostDT.Config;

public class StartTests
{
    private static readonly string Defaults = JsonSerializer.Serialize(new ConfigurationDefaults().DefaultConfiguration);

    /// <summary>
    /// Deserializing into Config and serializing again makes the file's whitespace and layout
    /// irrelevant, so it can be compared with Defaults as text.
    /// </summary>
    private static string Settings(string file) => JsonSerializer.Serialize(JsonSerializer.Deserialize<Config>(File.ReadAllText(file)));

    private static bool Eventually(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart (about 5 seconds), then checks once more for the
        // result.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        return condition();
    }

    [Fact]
    public void StartWritesTheDefaultsHooksEveryScriptAndRegistersTheMod()
    {
        var mod = new Started();

        Assert.Equal(Defaults, Settings(mod.ConfigFile));
        string[] scripts = [
            "scr_battlecontroller_start_round", "scr_enemy_add_pattern", "bpsw_multiplayer", "bp_nothing",
            "bp_wolf_steeltooth_faceoff", "scrbp_zoom", "bp_setgamespeed", "bp_setgamespeed_temp",
            "scr_enemy_set_pattern_health", "scr_chat_add_message", "gameframe_update", "scr_runmenu_victory_returnhost",
            "scr_runmenu_victorydefeat_returnbuttons", "scr_hallwayprogress_choose_halls", "scr_encounter_internal_data",
            "screnc_data_set", "screnc_data_pattern_sp", "screnc_data_pattern_mp", "screnc_data_pattern",
            "scr_lang_string", "bpatt_var", "bpatt_var_reset", "bpatt_add"];
        // Both lists are sorted, so the order of hooking doesn't matter.
        Assert.Equal(scripts.Order(), mod.Game.HookedScripts.Order());
        Assert.Equal(["HostDT"], mod.Game.VanillaMods);
        Assert.Equal(["player 0: !set", "Current changed settings: All default"], mod.Say("!set"));
    }

    [Fact]
    public void SettingsAreReadAtStartAndFollowedWhileTheGameRuns()
    {
        var mod = new Started("""
            {"StartSpeed": 1.5, "StartZoom": 2, "ChaoticWeather": true, "SoloTogether": true, "SoloTogetherChance": 0.5,
             "ExtraMechanicsEnable": true, "ExtraMechanics": 2, "EnemyHpEnable": true, "EnemyHpChange": 3,
             "ChainingEnable": true, "ChainingAmount": 4}
            """);
        Assert.Equal("Current changed settings: Chaos: 1, Speed: 1.5, Zoom: 2, Chain: 4, bh: 2, ST: 0.5, HP: 3", mod.Say("!set")[^1]);

        File.WriteAllText(mod.ConfigFile, """{"AllowClientSettings": false}""");
        // Sender 1 is not the host, so this reply shows the rewritten file has been read.
        Assert.True(Eventually(() => mod.Say("!set", 1)[^1] == "Only the host can change settings."));
        // The settings read again keep following the file.
        File.WriteAllText(mod.ConfigFile, """{"AllowClientSettings": true}""");
        Assert.True(Eventually(() => mod.Say("!set", 1)[^1].StartsWith("Current changed settings")));
    }

    [Fact]
    public void UnreadableSettingsAreReplacedWithTheDefaults()
    {
        // Truncated JSON, so the file cannot be parsed.
        var mod = new Started("{ \"StartSpeed\": ");

        Assert.Equal(Defaults, Settings(mod.ConfigFile));
        Assert.Equal("Current changed settings: All default", mod.Say("!set")[^1]);
    }
}
