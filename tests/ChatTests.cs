/// <summary>
/// Drives the mod's chat command through the stub's chat scripts. Say sends a line as a given
/// player, and its result is compared with the chat lines that follow: the player's line, as the
/// stub formats it, then any answer. The tests cover changing settings with !set, refusing clients
/// when AllowClientSettings is false, answering only while the player holds the host's id (re-read
/// on a frame), and giving up a run lost in its first room.
/// </summary>
public unsafe class ChatTests
{
    /// <summary>
    /// This must match the mod's answer word for word, because it is compared with Assert.Equal.
    /// </summary>
    private const string Usage = "Use !set NAME VALUE, NAME one of Chaos, Speed, Zoom, Winds, Grav, Chain, Heavy, bh, ST, HP.";

    [Fact]
    public void SetChangesTheNamedSettingAndAnswers()
    {
        var mod = new Started();
        Assert.Equal(["player 0: !set speed 1.5", "Current changed settings: Speed: 1.5"], mod.Say("!set speed 1.5"));
        mod.Run("bp_setgamespeed", 1);
        // The game's own speed of 1 is multiplied by the new Speed setting of 1.5.
        Assert.Equal(1.5, mod.Global("gameTimeSpeed"), 9);

        mod.Run("scrbp_zoom", 1.5);
        mod.Say("!set ZOOM 2");
        // No zoom script runs after the change, so the new factor reaches the current target at
        // once: 1.5 × 2 = 3. The setting name matched even though it was written as ZOOM.
        Assert.Equal(3, mod.Global("bfZoomTarget"), 9);

        Assert.Equal(Usage, mod.Say("!set foo 1")[^1]);
        Assert.Equal(Usage, mod.Say("!set speed x")[^1]);
        // An unknown name and a non-number value each get the usage text and change nothing, so
        // the list still holds only Speed and Zoom.
        Assert.Equal("Current changed settings: Speed: 1.5, Zoom: 2", mod.Say("!set")[^1]);
    }

    [Fact]
    public void ClientsChangeSettingsOnlyWhenAllowed()
    {
        var strict = new Started("""{"AllowClientSettings": false}""");
        Assert.Equal(["player 1: !set speed 2", "Only the host can change settings."], strict.Say("!set speed 2", 1));
        Assert.Equal("Current changed settings: All default", strict.Say("!set")[^1]);

        var open = new Started();
        Assert.Equal("Current changed settings: Speed: 2", open.Say("!set speed 2", 1)[^1]);
    }

    [Fact]
    public void HostOnlyHooksFollowThePlayersRole()
    {
        var mod = new Started();
        mod.Game.SetGlobal("clientOwnId", 1);
        // The frame is needed because the role is read again on a frame. A line from player 0
        // while clientOwnId is 1 gets no answer.
        mod.Run("gameframe_update");
        Assert.Equal(["player 0: !set speed 2"], mod.Say("!set speed 2"));

        mod.Game.SetGlobal("clientOwnId", 0);
        mod.Run("gameframe_update");
        Assert.Equal("Current changed settings: All default", mod.Say("!set")[^1]);
    }

    [Fact]
    public void RunLostInItsFirstRoomIsGivenUpOnceAfter300Frames()
    {
        var mod = new Started();
        mod.Run("scr_runmenu_victorydefeat_returnbuttons");
        // A lost run shows only the player's own line, with no answer.
        Assert.Single(mod.Say("!set"));
        for (int i = 0; i < 299; i++) mod.Run("gameframe_update");
        Assert.DoesNotContain("scr_runmenu_giveup_giveup()", mod.Game.Calls);
        // The give-up came only after the 300th frame and ran exactly once over 599 frames, not
        // once per later frame.
        for (int i = 0; i < 300; i++) mod.Run("gameframe_update");
        Assert.Single(mod.Game.Calls, "scr_runmenu_giveup_giveup()");

        mod.Run("scr_runmenu_victory_returnhost");
        Assert.Equal(2, mod.Say("!set").Count);

        var later = new Started();
        // In a room after the first (currentPos 3), a lost run is never given up.
        later.Game.Blocker->Set("currentPos", 3);
        later.Run("scr_runmenu_victorydefeat_returnbuttons");
        for (int i = 0; i < 300; i++) later.Run("gameframe_update");
        Assert.DoesNotContain("scr_runmenu_giveup_giveup()", later.Game.Calls);
    }
}
