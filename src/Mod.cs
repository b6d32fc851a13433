/*
 * Changes a running game through script hooks: it scales game speed, zoom and enemy health, swaps
 * multiplayer attack patterns for singleplayer ones, and at random adds companion mechanics next
 * to the ones the game adds. StartEx copies the settings into modifier fields, and Ready installs
 * every detour once the game reports ready. Each detour calls the game's original script and
 * changes its arguments or its result around that call. State passes between hooks in three ways:
 * the round-start flag that the battle controller sets and the first bp_nothing consumes, the
 * pattern lists gathered while encounters are defined, and three flags that let the mod's own
 * nested script calls pass its detours once. Every frame decides whether the host-only hooks stay
 * on, and a chat command changes the modifiers during play.
 */
using Reloaded.Hooks.Definitions;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Color = System.Drawing.Color;

namespace RNSReloaded.HostDT;

/// <summary>
/// Your mod logic goes here.
/// </summary>
public partial class Mod : IMod, IModV1, IModV2
{

    /// <summary>
    /// Set in StartEx; coloured debug messages and caught errors are printed through it.
    /// </summary>
    private ILoggerV1 logger = null;
    private IRNSReloaded rnsReloaded;
    /// <summary>
    /// Mirrors the name and value pairs the game has passed to bpatt_var since its last
    /// bpatt_var_reset. Companion mechanics read their timing and size from it, and it is replayed
    /// afterwards so the game's own mechanic still sees its values.
    /// </summary>
    private Dictionary<string, RValue> bpatt_var_local = new Dictionary<string, RValue>();

    /// <summary>
    /// Your mod configurator.
    /// </summary>
    private Config.Configurator configurator = null;
    /// <summary>
    /// Replaced whenever the settings change. The modifier fields below were copied from it only in
    /// StartEx, so a live edit reaches just the values read from here directly: client permission,
    /// the per-round changes, the start values used at game over, and debug mode.
    /// </summary>
    private Config.Config config = null;

    private IReloadedHooks hooks;

    /// <summary>
    /// Modifiers
    /// </summary>
    private static readonly double DefaultSpeed = 1.0;
    /// <summary>
    /// Factor the game's own speed is multiplied by. It starts at StartSpeed, grows by SpeedChange
    /// each encounter and is reset at game over. Each Default value is what CurrentString treats as
    /// unchanged.
    /// </summary>
    private double speed = DefaultSpeed;
    private static readonly double DefaultZoom = 1.0;
    /// <summary>
    /// Factor the game's zoom target is multiplied by, handled the same way as speed.
    /// </summary>
    private double zoom = DefaultZoom;
    private static readonly double DefaultWinds = 0.0;
    private double winds = DefaultWinds;
    private static readonly double DefaultGrav = 0.0;
    private double grav = DefaultGrav;
    private static readonly int DefaultChain = 0;
    private int chain = DefaultChain;
    private static readonly int DefaultHeavy = 0;
    private int heavy = DefaultHeavy;
    private static readonly int DefaultBulletHell = 0;
    /// <summary>
    /// Chance out of 1000 that a bpatt_add call also adds a companion mechanic. It is stored as
    /// level times 250, so 500 means level 2 and a 50% chance.
    /// </summary>
    private int bulletHell = DefaultBulletHell;
    private static readonly int DefaultChaos = 0;
    /// <summary>
    /// Any nonzero value keeps the zoom factor from being applied.
    /// </summary>
    private int chaos = DefaultChaos;
    private static readonly double DefaultSoloTogether = 0;
    /// <summary>
    /// 0 turns pattern swapping off. Values below 1 roll once per room position, and 1 or more
    /// swaps every mapped pattern.
    /// </summary>
    private double soloTogether = DefaultSoloTogether;
    private static readonly double DefaultHpMult = 1;
    /// <summary>
    /// Multiplies each pattern's health as the game sets it.
    /// </summary>
    private double hpMult = DefaultHpMult;

    private IHook<ScriptDelegate> bpattVarHook;
    private IHook<ScriptDelegate> bpattVarResetHook;

    private IHook<ScriptDelegate> bpattAddHook;
    private IHook<ScriptDelegate> chatHook;
    private IHook<ScriptDelegate> zoomHook;
    private IHook<ScriptDelegate> gameOverHook;
    private IHook<ScriptDelegate> gameRestartHook;
    private IHook<ScriptDelegate> addPatternHook;
    private IHook<ScriptDelegate> bpswMultiHook;
    private IHook<ScriptDelegate> gameframeHook;
    private IHook<ScriptDelegate> randomHook;
    private IHook<ScriptDelegate> merranSlowHook;
    private IHook<ScriptDelegate> enemyHpHook;
    private IHook<ScriptDelegate> battleStartHook;
    private IHook<ScriptDelegate> nothingHook;
    private IHook<ScriptDelegate> gamespeedHook;
    private IHook<ScriptDelegate> gamespeedTempHook;
    private IHook<ScriptDelegate> extraHook;
    private IHook<ScriptDelegate> resetEncsHook;
    private IHook<ScriptDelegate> defEncHook;
    private IHook<ScriptDelegate> spEncHook;
    private IHook<ScriptDelegate> mpEncHook;
    private IHook<ScriptDelegate> extraEncHook;
    private IHook<ScriptDelegate> langStringHook;

    /// <summary>
    /// True from the start of a round until the first bp_nothing runs. While it is set, every
    /// pattern the game adds is followed by a bp_nothing pattern.
    /// </summary>
    private bool isStartingCombat = false;
    /// <summary>
    /// Set when a speed change is scheduled with a delay. The next game speed call that reaches
    /// GamespeedDetour is treated as that change and left unscaled, so the factor is not applied
    /// twice.
    /// </summary>
    private bool delayedSpeedchange = false;
    private static Dictionary<String, IHook<ScriptDelegate>>
        ScriptHooks = new Dictionary<string, IHook<ScriptDelegate>>();


    /// <summary>
    /// Mode Stuff
    /// </summary>
    /// 
    private bool clientJoined = false;
    /// <summary>
    /// Starts true. GameframeDetour compares it with isHost and switches the host-only hooks
    /// whenever the two differ.
    /// </summary>
    private bool hostHooksEnabled = true;
    /// <summary>
    /// False until the first frame has looked up the global; the host is the player whose own id is
    /// 0.
    /// </summary>
    private unsafe bool isHost { get => clientOwnId != null && (int)*clientOwnId == 0; }


    /// <summary>
    /// Shenanigans
    /// </summary>
    private double extraMechMode = 1;
    /// <summary>
    /// One four-slot list per singleplayer pattern declared while an encounter is defined; slot n
    /// holds the pattern used with n wilds. The multiplayer list below is built the same way, and
    /// the two are paired by index.
    /// </summary>
    private List<List<RValue>> spPatterns = new List<List<RValue>>();
    private List<List<RValue>> mpPatterns = new List<List<RValue>>();
    /// <summary>
    /// Maps a multiplayer pattern and a wilds count to the singleplayer pattern added instead. It
    /// is emptied when encounter data is reset and filled as each encounter's data is set.
    /// </summary>
    private Dictionary<(RValue pattern, int wilds), RValue> mpToSpMap = new Dictionary<(RValue pattern, int wilds), RValue>();
    /// <summary>
    /// Each of these three flags is set right before the mod itself runs bpatt_add, bpatt_var_reset
    /// or bpatt_var. The matching detour clears the flag and skips its own handling for exactly
    /// that call, so a flag must be set immediately before its own call and never left set.
    /// </summary>
    private bool imAddingMech = false;
    private bool imResettingVar = false;
    private bool imSettingVar = false;
    private string afkMessage = "";

    /// <summary>
    /// Reseeded from the map seed when halls are chosen, so the draws made through getRandInt
    /// follow the map seed from then on.
    /// </summary>
    private System.Random random = new System.Random();
    /// <summary>
    /// Frames left before a pending restart gives up the run; refilled to 300 when the host returns
    /// to the lobby.
    /// </summary>
    private int counter = 300;
    private int counterAfk = 1000;
    /// <summary>
    /// True after a run ends in its first room. GameframeDetour counts counter down while it is
    /// set.
    /// </summary>
    private bool restarting = false;
    private double chaosZoom = 1.0;
    private int nextTime = 0;
    private int nextMech = 0;
    /// <summary>
    /// Encounters started since halls were last chosen; the per-round changes apply from the second
    /// one on.
    /// </summary>
    private int encounter = 0;
    private int mech = 0;

    /// <summary>
    /// Only the reference changes. Speed, chaos, bulletHell and the other modifier fields keep the
    /// values they got in StartEx or from the chat command.
    /// </summary>
    private void ConfigurationUpdated(IUpdatableConfigurable newConfig)
    {
        // Apply settings from configuration.
        config = (Config.Config)newConfig;
    }

    /// <summary>
    /// The start the loader calls: takes the loader's logger and controllers, reads the settings
    /// from the mod's config folder, hands them to the modifiers and waits for the game to be ready.
    /// </summary>
    public void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig)
    {
        logger = loaderApi.GetLogger();
        // TryGetTarget leaves the field null if the loader holds no such controller.
        loaderApi.GetController<IReloadedHooks>().TryGetTarget(out hooks);
        // The game controller provides every script lookup, hook and script call used below.
        loaderApi.GetController<IRNSReloaded>().TryGetTarget(out rnsReloaded);

        configurator = new Config.Configurator();
        configurator.SetConfigDirectory(loaderApi.GetModConfigDirectory(modConfig.ModId));
        // Loads configuration slot 0 from the mod's config folder.
        config = configurator.GetConfiguration<Config.Config>(0);
        config.ConfigurationUpdated += ConfigurationUpdated;

        speed = config.StartSpeed;
        zoom = config.StartZoom;
        // A disabled option leaves its modifier at the default. For example, ExtraMechanics 2 with
        // its option on gives bulletHell 500, a 50% chance per added mechanic.
        if (config.ChaoticWeather) chaos = 1;
        if (config.SoloTogether) soloTogether = config.SoloTogetherChance;
        if (config.ExtraMechanicsEnable) bulletHell = config.ExtraMechanics * 250;
        if (config.EnemyHpEnable) hpMult = config.EnemyHpChange;
        if (config.ChainingEnable) chain = config.ChainingAmount;

        // Hooks are installed only in Ready, after the game reports it is ready.
        rnsReloaded.OnReady += Ready;
    }


    /// <summary>
    /// Points at the game's clientOwnId global once GameframeDetour has found it; null before that.
    /// </summary>
    private unsafe RValue* clientOwnId;
    /// <summary>
    /// Draws from the shared random field, from 0 up to but not including int.MaxValue. The bullet
    /// hell roll takes the result modulo 1000.
    /// </summary>
    private int getRandInt()
    {
        return random.Next(0, int.MaxValue);
    }

    /// <summary>
    /// Filled with 2500 values from 0 to 17 right after reseeding. Filling it also moves the seeded
    /// random 2500 draws forward before any bullet hell roll.
    /// </summary>
    private int[][] ints;

    /// <summary>
    /// Switches the console to UTF-16 so debug output can show game text, then installs every
    /// detour by script name. Each hook handle is stored in its field for later enabling, disabling
    /// and calls to the original.
    /// </summary>
    public unsafe void Ready()
    {
        Console.OutputEncoding = System.Text.Encoding.Unicode;
        rnsReloaded.registerVanillaMod("HostDT");


        // Round start sets isStartingCombat, which makes the first bp_nothing apply speed and
        // zoom.
        rnsReloaded.addScriptHook("scr_battlecontroller_start_round", BattleStartDetour, ref battleStartHook);

        rnsReloaded.addScriptHook("scr_enemy_add_pattern", AddPatternDetour, ref addPatternHook);

        rnsReloaded.addScriptHook("bpsw_multiplayer", BpswMultiDetour, ref bpswMultiHook);

        rnsReloaded.addScriptHook("bp_nothing", BpNothingDetour, ref nothingHook);

        rnsReloaded.addScriptHook("bp_wolf_steeltooth_faceoff", MerranSlowDetour, ref merranSlowHook);

        rnsReloaded.addScriptHook("scrbp_zoom", ZoomDetour, ref zoomHook);

        rnsReloaded.addScriptHook("bp_setgamespeed", GamespeedDetour, ref gamespeedHook);

        rnsReloaded.addScriptHook("bp_setgamespeed_temp", GamespeedTempDetour, ref gamespeedTempHook);

        rnsReloaded.addScriptHook("scr_enemy_set_pattern_health", enemyHpDetour, ref enemyHpHook);

        rnsReloaded.addScriptHook("scr_chat_add_message", ChatDetour, ref chatHook);

        rnsReloaded.addScriptHook("gameframe_update", GameframeDetour, ref gameframeHook);

        rnsReloaded.addScriptHook("scr_runmenu_victory_returnhost", GameRestartDetour, ref gameRestartHook);

        rnsReloaded.addScriptHook("scr_runmenu_victorydefeat_returnbuttons", GameOverDetour, ref gameOverHook);

        // Choosing halls reseeds the random source and restarts the encounter count for the new
        // run.
        rnsReloaded.addScriptHook("scr_hallwayprogress_choose_halls", MakeRandomDetour, ref randomHook);

        // These five hooks build mpToSpMap. Internal data clears it, the sp and mp calls append
        // base patterns, screnc_data_pattern overrides single wilds slots, and screnc_data_set
        // pairs the gathered lists.
        rnsReloaded.addScriptHook("scr_encounter_internal_data", resetEncsDetour, ref resetEncsHook);

        rnsReloaded.addScriptHook("screnc_data_set", defEncDetour, ref defEncHook);

        rnsReloaded.addScriptHook("screnc_data_pattern_sp", spEncDetour, ref spEncHook);

        rnsReloaded.addScriptHook("screnc_data_pattern_mp", mpEncDetour, ref mpEncHook);

        rnsReloaded.addScriptHook("screnc_data_pattern", extraEncDetour, ref extraEncHook);

        rnsReloaded.addScriptHook("scr_lang_string", langStringDetour, ref langStringHook);

        // These three keep bpatt_var_local in step with the game and add companion mechanics.
        rnsReloaded.addScriptHook("bpatt_var", BpattVarDetour, ref bpattVarHook);

        rnsReloaded.addScriptHook("bpatt_var_reset", BpattVarResetDetour, ref bpattVarResetHook);

        rnsReloaded.addScriptHook("bpatt_add", BpattAddDetour, ref bpattAddHook);

    }
    private unsafe RValue* ExtraDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = extraHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        try
        {
            RValue list = rnsReloaded.ExecuteCodeFunction("asset_get_ids", [5]).Value;
            foreach (var x in list.IterateArray())
            {
                string name = rnsReloaded.ExecuteCodeFunction("script_get_name", [x]).Value.ToString();
                File.AppendAllLines("scripts.txt", [name]);
            }
        }
        catch (Exception e)
        {
            logger.PrintMessage(e.ToString(), Color.Red);
        }
        return returnValue;
    }

    private Nullable<RValue> audioStream;
    private IHook<RoutineDelegate> audioHook;
    private unsafe void AudioDetour(RValue* returnValue, CInstance* self, CInstance* other, int argc, RValue* argv)
    {
        RValue[] val = new RValue[argc];
        val[0] = audioStream.Value;
        for (int i = 1; i < argc; i++)
        {
            val[i] = argv[i];
        }
        fixed (RValue* ptr = val)
            audioHook.OriginalFunction.Invoke(returnValue, self, other, argc, ptr);
    }

    /// <summary>
    /// Argument 0 is the pattern the game adds. With swapping on, the pattern and the wilds count
    /// look up a singleplayer replacement in mpToSpMap, and an unmapped pattern is added unchanged.
    /// Below a chance of 1, whether the swap happens depends on a roll seeded from the map and the
    /// room position.
    /// </summary>
    private unsafe RValue* AddPatternDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        if (soloTogether != 0)
        {
            // Index 8 of the first saveInfo entry is read as the wilds count, which forms the map
            // key together with the pattern.
            RValue data = rnsReloaded.FindGlobalValue("saveInfo")[0];
            int wilds = (int)*data[8];
            RValue patt = *(*argv);
            if (mpToSpMap.ContainsKey((patt, wilds)))
            {
                if (soloTogether < 1)
                {
                    // The position in the hallway is read from the run menu blocker instance; both
                    // values stay 0 if it is not found.
                    int currentPos = 0;
                    int hallwayPos = 0;
                    foreach (var layer in rnsReloaded.GetCurrentRoom()->Layers)
                    {
                        if (layer->GetName() != "RunMenu_Blocker") continue;
                        foreach (var x in layer->GetInstances())
                        {
                            RValue instance = x;
                            foreach (var key in rnsReloaded.GetStructKeys(&instance))
                            {
                                var value = rnsReloaded.FindValue(instance.Object, key);
                                if (key == "currentPos")
                                {
                                    currentPos = value->ToInt();
                                }
                                if (key == "hallwayPos")
                                {
                                    hallwayPos = value->ToInt();
                                }
                            }
                        }
                    }
                    int seed = rnsReloaded.FindGlobalValue("mapSeed")->ToInt();
                    // unchecked lets the mix wrap on overflow. For seed 10, hallwayPos 2 and
                    // currentPos 3 it is (310 + 2) * 31 + 3 = 9675. Every add at one position
                    // builds the same Random and draws the same first value, so all mapped
                    // patterns there swap together or not at all.
                    Random random = new System.Random(unchecked((seed * 31 + hallwayPos) * 31 + currentPos));

                    double choice = random.NextDouble();
                    LogDebug($"DEBUG: rng st rolled, got comparison: {choice} < {soloTogether}");
                    if (choice < soloTogether)
                    {
                        RValue actualPattern = mpToSpMap[(patt, wilds)];
                        LogDebug($"DEBUG: changing pattern from {patt} to {actualPattern}");

                        // The original receives a pointer to this local copy in place of the
                        // game's argument list.
                        RValue* val = &actualPattern;
                        returnValue = addPatternHook.OriginalFunction.Invoke(self, other, returnValue, argc, &val);
                    }
                    else
                    {
                        returnValue = addPatternHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
                    }
                }
                else
                {
                    RValue actualPattern = mpToSpMap[(patt, wilds)];
                    LogDebug($"DEBUG: changing pattern from {patt} to {actualPattern}");

                    RValue* val = &actualPattern;
                    returnValue = addPatternHook.OriginalFunction.Invoke(self, other, returnValue, argc, &val);
                }


            }
            else
            {
                // Logs only patterns that are not already a singleplayer replacement.
                if (!mpToSpMap.ContainsValue(patt)) LogDebug($"Pattern is not in mp to sp pattern map: {patt}");
                returnValue = addPatternHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
            }
        }
        else
        {
            returnValue = addPatternHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        }
        // During round start, a bp_nothing pattern is added right after each pattern with one
        // argument; the first of these to run ends the start phase in BpNothingDetour.
        if (isStartingCombat)
        {
            RValue val = rnsReloaded.ScriptFindId("bp_nothing");
            // The pattern is passed by address through a one-item pointer list, the form argv
            // takes.
            RValue* val2 = &val;
            addPatternHook.OriginalFunction.Invoke(self, other, returnValue, 1, &val2);
            return returnValue;
        }
        return returnValue;
    }

    /// <summary>
    /// With swapping on, the result is replaced by the call's first argument after the original has
    /// run.
    /// </summary>
    private unsafe RValue* BpswMultiDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = bpswMultiHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        if (soloTogether != 0)
        {
            returnValue = *argv;
        }
        return returnValue;
    }

    private unsafe RValue* BattleStartDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Set before the original runs, so the patterns added during round start already see it.
        isStartingCombat = true;

        returnValue = battleStartHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// The first bp_nothing of a round ends its start: from the second encounter of a run on the
    /// factors take their change per round, then they are applied to the round.
    /// </summary>
    private unsafe RValue* BpNothingDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        if (isStartingCombat)
        {
            isStartingCombat = false;
            encounter++;
            // The first encounter keeps the start values. With StartSpeed 1.0 and SpeedChange 0.1,
            // the third encounter runs at 1.2.
            if (encounter > 1)
            {
                speed += config.SpeedChange;
                zoom += config.ZoomChange;
            }
            setSpeed(self, other);
            // Zoom is skipped when chaos is on or the factor is 1, since a factor of 1 would
            // change nothing.
            if (chaos == 0 && zoom != 1)
            {
                setZoom(self, other);
            }
        }
        returnValue = nothingHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    private unsafe RValue* ZoomDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // The game's own zoom runs first. Its argument, the requested zoom, is then applied again
        // times the factor, so a request of 0.8 with zoom 1.25 ends at 1.0.
        returnValue = zoomHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        if (chaos == 0 && zoom != 1)
        {
            this.setZoom(self, other, (double)**argv);
        }
        return returnValue;
    }

    /// <summary>
    /// After the game sets its speed, the resulting gameTimeSpeed is multiplied by the factor: 0.5
    /// with speed 1.2 becomes 0.6.
    /// </summary>
    private unsafe RValue* GamespeedDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = gamespeedHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // A pending delayed change from setSpeed already carries the factor, so this one call is
        // let through and the flag is cleared.
        if (delayedSpeedchange)
        {
            LogDebug($"Gamespeed was set by us");
            delayedSpeedchange = false;
            return returnValue;
        }
        RValue* globalValue = rnsReloaded.FindGlobalValue("gameTimeSpeed");
        setSpeed(self, other, (double)*globalValue);
        return returnValue;
    }
    /// <summary>
    /// Temporary speed changes are scaled the same way, without the delayed-change check.
    /// </summary>
    private unsafe RValue* GamespeedTempDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = gamespeedTempHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        RValue* globalValue = rnsReloaded.FindGlobalValue("gameTimeSpeed");
        setSpeed(self, other, (double)*globalValue);
        return returnValue;
    }

    /// <summary>
    /// The faceoff slows the game down. When it ends, after its spawnDelay, the game returns to
    /// normal speed times the factor.
    /// </summary>
    private unsafe RValue* MerranSlowDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = merranSlowHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // Takes spawnDelay from the mirrored pattern variables, 3000 if absent. Passing a delay
        // sets delayedSpeedchange so that the later call is not scaled again.
        setSpeed(self, other, 1.0, LocalVar("spawnDelay").ToInt(3000));
        return returnValue;
    }

    /// <summary>
    /// Argument 0 is the health the game sets for the pattern.
    /// </summary>
    private unsafe RValue* enemyHpDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        *argv[0] = (double)*argv[0] * hpMult;
        // The original sees the scaled health written into argument 0: 2000 with hpMult 0.75
        // becomes 1500.
        returnValue = enemyHpHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// Returning to the lobby cancels a pending restart, refills the frame count and turns chat
    /// handling back on after GameOverDetour paused it.
    /// </summary>
    private unsafe RValue* GameRestartDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        restarting = false;
        counter = 300;
        returnValue = gameRestartHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        chatHook.Enable();
        return returnValue;
    }

    /// <summary>
    /// Argument 0 is the message, argument 1 the sender's player id, 0 for the host. "!set" shows
    /// the changed settings, "!set NAME VALUE" changes the one that CurrentString shows as NAME.
    /// </summary>
    private unsafe RValue* ChatDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = chatHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // The text goes through readAsUtf8 and is split on spaces with empty parts dropped, so
        // repeated spaces do not shift the words.
        string[] words = readAsUtf8(argv[0]->ToString()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The original has already run, so ordinary messages show as usual and are otherwise
        // ignored.
        if (words.Length == 0 || words[0] != "!set") return returnValue;
        if ((int)*argv[1] != 0 && !config.AllowClientSettings)
        {
            systemPrint(self, other, rnsReloaded, "Only the host can change settings.");
            return returnValue;
        }
        if (words.Length > 1)
        {
            double value = 0;
            // Only exactly three words with a number in invariant format count. Anything else,
            // such as '!set speed' or '!set speed 1,5', selects the empty name and prints the
            // usage line. The name is matched in lower case, so 'Speed' and 'SPEED' both work.
            bool isNumber = words.Length == 3 && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            switch (isNumber ? words[1].ToLower() : "")
            {
                case "chaos": chaos = (int)value; break;
                case "speed": speed = value; break;
                // Zoom goes through changeZoom so the on-screen zoom changes at once; the other
                // values wait for the next point where they are applied.
                case "zoom": changeZoom(self, other, value); break;
                case "winds": winds = value; break;
                case "grav": grav = value; break;
                case "chain": chain = (int)value; break;
                case "heavy": heavy = (int)value; break;
                // Stored times 250 like the setting, so '!set bh 2' gives 500, a 50% chance.
                case "bh": bulletHell = (int)(value * 250); break;
                case "st": soloTogether = value; break;
                case "hp": hpMult = value; break;
                default:
                    systemPrint(self, other, rnsReloaded, "Use !set NAME VALUE, NAME one of Chaos, Speed, Zoom, Winds, Grav, Chain, Heavy, bh, ST, HP.");
                    return returnValue;
            }
        }
        // A bare '!set' and a successful change both end by printing the changed settings.
        printCurrent(self, other, rnsReloaded);
        return returnValue;
    }

    /// <summary>
    /// Runs every frame for every player. The host-only hooks follow this player's role, and a
    /// restart waits its count of frames.
    /// </summary>
    private unsafe RValue* GameframeDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = gameframeHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // The global is looked up once, and its pointer is reused on later frames.
        if (clientOwnId == null)
        {
            clientOwnId = rnsReloaded.FindGlobalValue("clientOwnId");
        }
        // Hooks switch only when the role changes, not on every frame.
        if (hostHooksEnabled != isHost)
        {
            toggleHostHooks(isHost);
        }
        // The count drops only while a restart is pending. When it reaches 0 the run is given up,
        // which from a full count of 300 is the 300th frame after the game over.
        if (restarting && --counter == 0)
        {
            RestartGame();
        }
        return returnValue;
    }

    /// <summary>
    /// At the end of a run the factors go back to their start values. A run that ended in its first
    /// room is given up by itself, with chat paused until the return to the lobby.
    /// </summary>
    private unsafe RValue* GameOverDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = gameOverHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // Only speed and zoom go back to their start values; the other modifiers keep theirs.
        speed = config.StartSpeed;
        zoom = config.StartZoom;
        if (InfirstRoom())
        {
            restarting = true;
            chatHook.Disable();
        }
        return returnValue;
    }

    private unsafe RValue* langStringDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = langStringHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // With debug mode on, each language key is printed with its resolved text.
        LogDebug($"{*argv[0]}: {readAsUtf8(returnValue->ToString())}");
        return returnValue;
    }

    private unsafe RValue* resetEncsDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Cleared before the original runs, so the map is rebuilt from the encounter definitions
        // that follow.
        mpToSpMap = new Dictionary<(RValue pattern, int wilds), RValue>();
        returnValue = resetEncsHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }
    private unsafe RValue* defEncDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        returnValue = defEncHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        // The lists are paired by position, so unequal counts would pair the wrong patterns. In
        // that case both lists are dropped and nothing is added.
        if (spPatterns.Count != mpPatterns.Count)
        {
            logger.PrintMessage($"Got different amounts of sp and mp patterns! sp {spPatterns.Count} != mp {mpPatterns.Count}", Color.Red);
            spPatterns = new List<List<RValue>>();
            mpPatterns = new List<List<RValue>>();
            return returnValue;
        }

        for (int i = 0; i < spPatterns.Count; i++)
        {
            var mp = mpPatterns[i];
            var sp = spPatterns[i];
            for (int wilds = 0; wilds < 4; wilds++)
            {
                // Each pair gives four keys. Take mp pattern A with slot 2 overridden to A2, and
                // sp pattern B with slot 2 overridden to B2: (A,0) and (A,1) map to B, (A2,2) maps
                // to B2, and (A,3) maps to B. TryAdd keeps the first mapping when a key repeats.
                mpToSpMap.TryAdd((mp[wilds], wilds), sp[wilds]);
            }
        }

        // Emptied so the next encounter starts its own lists.
        spPatterns = new List<List<RValue>>();
        mpPatterns = new List<List<RValue>>();

        return returnValue;
    }
    private unsafe RValue* spEncDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Argument 2 is the base pattern, copied into all four wilds slots before any later
        // overrides.
        RValue pattern = *argv[2];
        spPatterns.Add([pattern, pattern, pattern, pattern]);
        returnValue = spEncHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }
    private unsafe RValue* mpEncDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        RValue pattern = *argv[2];
        mpPatterns.Add([pattern, pattern, pattern, pattern]);
        returnValue = mpEncHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }
    private unsafe RValue* extraEncDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Argument 2 selects the multiplayer or singleplayer list, argument 3 the wilds slot and
        // argument 4 the pattern. It changes the most recently added list for that side, so a base
        // pattern call for that side must come first. Last throws on an empty list, and the slot
        // must be 0 to 3.
        RValue pattern = *argv[4];
        bool isMp = (bool)*argv[2];
        int wilds = (int)*argv[3];
        if (isMp)
        {
            mpPatterns.Last()[wilds] = pattern;
        }
        else
        {
            spPatterns.Last()[wilds] = pattern;
        }
        returnValue = extraEncHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// The game's name and value pairs are mirrored into bpatt_var_local. Calls of the mod's own
    /// pass once without it.
    /// </summary>
    private unsafe RValue* BpattVarDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        if (imSettingVar)
        {
            imSettingVar = false;
        }
        else
        {
            // Arguments come as name, value pairs. A trailing odd argument is ignored, and a
            // repeated name keeps its last value.
            for (int i = 0; i + 1 < argc; i += 2)
            {
                bpatt_var_local[argv[i]->ToString()] = *argv[i + 1];
            }
        }
        returnValue = bpattVarHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    private unsafe RValue* BpattVarResetDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // The mod's own reset leaves the mirror intact so LocalVarToArgs can replay the game's
        // values afterwards; a reset by the game clears it.
        if (imResettingVar)
        {
            imResettingVar = false;
        }
        else
        {
            bpatt_var_local.Clear();
        }
        returnValue = bpattVarResetHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }


    private RValue LocalVar(string name)
    {
        // A missing name gives an RValue of 0.
        return bpatt_var_local.GetValueOrDefault(name, new RValue(0));
    }

    private RValue[] LocalVarToArgs()
    {
        // Builds name, value, name, value in dictionary order, the layout BpattVarDetour reads and
        // bpatt_var takes.
        RValue[] args = [];
        foreach (var item in bpatt_var_local)
        {
            args = [..args, rnsReloaded.utils.CreateString(item.Key).Value, item.Value];
        }
        return args;
    }

    /// <summary>
    /// Argument 0 is the mechanic script the game adds, and self's actionScript is the pattern it
    /// belongs to. Every companion branch runs the same sequence: bpatt_var with the companion's
    /// values, bpatt_add of the companion, bpatt_var_reset, then bpatt_var with LocalVarToArgs.
    /// That way the game's own mechanic, added last, gets its original values back.
    /// </summary>
    private unsafe RValue* BpattAddDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // The mod's own nested add passes straight through, so companions never get companions of
        // their own.
        if (imAddingMech)
        {
            imAddingMech = false;
            returnValue = bpattAddHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
            return returnValue;
        }
        // A chance of bulletHell in 1000, rolled from the map-seeded random so every player rolls
        // alike.
        if (getRandInt() % 1000 < bulletHell)
        {
            int mech = (int)*argv[0];
            int pattern = (int)*rnsReloaded.FindValue(self, "actionScript");
            // Prints the pattern and mechanic script names to the console on every hit.
            Console.WriteLine(Marshal.PtrToStringAnsi((IntPtr)(*rnsReloaded.GetScriptData(pattern - 100000)).Functions->Name));

            Console.WriteLine(Marshal.PtrToStringAnsi((IntPtr)(*rnsReloaded.GetScriptData(mech-100000)).Functions->Name));
            Console.WriteLine();
            // make circle very big
            if (mech == rnsReloaded.ScriptFindId("bp_knockback_circle"))
            {
                RValue[] extra = [];
                bool fan = true;
                // The companion appears after the circle ends, plus 750: spawnDelay 3000 and
                // lifespan 1000 give 4750.
                extra = [
                    rnsReloaded.utils.CreateString("spawnDelay").Value,
                    LocalVar("spawnDelay").ToInt(3000) + LocalVar("lifespan").ToInt(1000) + 750
                ];
                // Only these two patterns choose at random, from a fresh Random rather than the
                // seeded field; every other pattern gets the spreading circle.
                if (pattern == rnsReloaded.ScriptFindId("bp_wolf_steeltooth0_pt3") || pattern == rnsReloaded.ScriptFindId("bp_rabbit_queen0_pt5"))
                {
                    fan = new System.Random().Next(2) > 0;
                }
                if (!fan)
                {
                    extra = [
                        .. extra,
                        rnsReloaded.utils.CreateString("radius").Value,
                        400
                        ];
                }
                else
                {
                    // The radius shrinks with more players: 320 - 30 × 4 gives 200, and a single
                    // player gets 290.
                    extra = [
                        .. extra,
                        rnsReloaded.utils.CreateString("radius").Value,
                        320 - 30 * rnsReloaded.utils.GetNumPlayers()
                        ];
                }
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                if (fan)
                {
                    extra = [rnsReloaded.ScriptFindId("bp_circle_spreads")];
                }
                else
                {
                    extra = [rnsReloaded.ScriptFindId("bp_prscircle_follow_bin")];
                }
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            // make line slightly wider
            else if (mech == rnsReloaded.ScriptFindId("bp_knockback_line"))
            {
                // The line companion starts when the original line ends. Its width shrinks with
                // the player count: 260 - 40 × 3 gives 140.
                RValue[] extra = [];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                LocalVar("spawnDelay").ToInt(3000) + LocalVar("lifespan").ToInt(1000)
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("width").Value,
                260 - 40 * rnsReloaded.utils.GetNumPlayers()
                ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                // A missing horizontal reads as 0 and picks the horizontal spread.
                if ((int)LocalVar("horizontal") == 0)
                {
                    extra = [rnsReloaded.ScriptFindId("bp_line_spreads_h")];
                }
                else
                {
                    extra = [rnsReloaded.ScriptFindId("bp_line_spreads_v")];
                }
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_colormatch"))
            {
                RValue[] extra = [];
                // The companion comes earlier and is smaller than the colour match: spawnDelay
                // 3000 becomes 1300 and radius 150 becomes 100.
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                LocalVar("spawnDelay").ToInt(3000) - 1700
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("radius").Value,
                LocalVar("radius").ToInt(150) / 1.5
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("warnMsg").Value,
                2
                ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                extra = [rnsReloaded.ScriptFindId("bp_circle_spreads")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_colormatch2"))
            {
                RValue[] extra = [];
                var shouldMove = new System.Random().Next(2);
                int offset = 0;
                if (pattern == rnsReloaded.ScriptFindId("bp_frog_idol1_pt4"))
                {
                    shouldMove = 1;
                    offset = 750;
                }
                extra = [.. extra,
                    rnsReloaded.utils.CreateString("shouldMove").Value,
                    shouldMove
                    ];
                // A moving check keeps spawnDelay, and a still one comes 300 earlier. The frog
                // idol pattern always moves and adds 750, so 3000 becomes 3750.
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                LocalVar("spawnDelay").ToInt(3000) + shouldMove * 300 - 300 + offset
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("radius").Value,
                100
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("warnMsg").Value,
                2
                ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                extra = [rnsReloaded.ScriptFindId("bp_movementcheck")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_colormatch3"))
            {
                // Counts consecutive posX_n entries whose value is not 1; the count sets how many
                // checks follow.
                int numChecks = 0;
                while (true)
                {
                    bool hasPosX = LocalVar("posX_" + numChecks.ToString()).ToInt(1) != 1;
                    if (hasPosX)
                    {
                        numChecks++;
                        continue;
                    }
                    break;
                }
                for (int i = 0; i < numChecks; i++)
                {
                    var shouldMove = new System.Random().Next(2);
                    RValue[] extra = [];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("shouldMove").Value,
                    shouldMove
                    ];
                    // Checks are spaced by timeBetween. With spawnDelay 3000, timeBetween 3000 and
                    // shouldMove 1, check 2 lands at 9000 with radius 200.
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("spawnDelay").Value,
                    LocalVar("spawnDelay").ToInt(3000) + shouldMove * 300 - 300 + LocalVar("timeBetween").ToInt(3000) * i
                    ];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("radius").Value,
                    100 + i * 50
                    ];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("warnMsg").Value,
                    2
                    ];
                    imSettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                    extra = [rnsReloaded.ScriptFindId("bp_movementcheck")];
                    imAddingMech = true;
                    rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                    imResettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                    imSettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
                }
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_movementcheck"))
            {
                // Asks for the opposite of the original: shouldMove 1 becomes 0 and 0 becomes 1.
                // The check comes 750 later, with a radius 25 larger.
                RValue[] extra = [];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("shouldMove").Value,
                LocalVar("shouldMove").ToInt(1) * -1 + 1
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                LocalVar("spawnDelay").ToInt(3000) + 750
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("radius").Value,
                LocalVar("radius").ToInt(100) + 25
                ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("warnMsg").Value,
                2
                ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                extra = [rnsReloaded.ScriptFindId("bp_movementcheck")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_cleave_fixed"))
            {
                int count = 0;
                while (true)
                {
                    bool hasPosX = LocalVar("posX_" + count.ToString()).ToInt(1) != 1;
                    if (hasPosX)
                    {
                        count++;
                        continue;
                    }
                    break;
                }
                // Each fixed cleave gets one to three cones, whose angle is 35 divided by the cone
                // count in integer division: 35, 17 or 11.
                for (int i = 0; i < count; i++)
                {
                    RValue[] extra = [];
                    var numCones = new Random().Next(1, 4);
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("fanAngle").Value,
                    35 / numCones
                    ];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("x").Value,
                    960
                    ];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("y").Value,
                    540
                    ];
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("numCones").Value,
                    numCones
                    ];
                    for (int j = 0; j < numCones; j++)
                    {
                        // The cones spread evenly across a half turn that starts 90 from the
                        // cleave's angle; rot 0 with two cones gives 150 and 210. Adding 360
                        // before the modulo keeps small negative angles in range.
                        extra = [..extra,
                        rnsReloaded.utils.CreateString("rot_" + j.ToString()).Value,
                        ((int)LocalVar("rot_"+i.ToString())+90+(j+1)*180/(numCones+1)+360) % 360
                        ];
                    }
                    imSettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                    extra = [rnsReloaded.ScriptFindId("bp_cone_direction")];
                    imAddingMech = true;
                    rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                }
                // Reset and replay run once, after all the cones, instead of once per companion.
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            // slow down cleave by increaseing speed
            else if (mech == rnsReloaded.ScriptFindId("bp_cleave"))
            {
                // These three patterns get no companion. Queens axe picks the small circle at
                // random, and the rest always get the radius 300 following circle; both kinds use
                // spd 20.
                if (!(pattern == rnsReloaded.ScriptFindId("bp_wolf_steeltooth0_pt3") ||
                pattern == rnsReloaded.ScriptFindId("bp_wolf_snowfur0_pt3") ||
                pattern == rnsReloaded.ScriptFindId("bp_rabbit_queen0_pt5")))
                {
                    RValue[] extra = [];
                    bool little = false;
                    if (pattern == rnsReloaded.ScriptFindId("bp_queens_axe0"))
                    {
                        little = new Random().Next(0, 2) == 0;
                    }
                    if (little)
                    {
                        extra = [.. extra,
                        rnsReloaded.utils.CreateString("radius").Value,
                        380
                        ];
                    }
                    else
                    {
                        extra = [.. extra,
                        rnsReloaded.utils.CreateString("radius").Value,
                        300
                        ];
                    }
                    extra = [.. extra,
                    rnsReloaded.utils.CreateString("spd").Value,
                    20
                    ];
                    imSettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                    if (little)
                    {
                        extra = [rnsReloaded.ScriptFindId("bp_circle_spreads")];
                    }
                    else
                    {
                        extra = [rnsReloaded.ScriptFindId("bp_prscircle_follow_bin")];
                    }
                    imAddingMech = true;
                    rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                    imResettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                    imSettingVar = true;
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
                }
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_clockspot"))
            {
                Console.WriteLine();
                RValue[] extra = [];
                // Adds another clockspot 1000 after the original, warned at the original's
                // spawnDelay, with a fan 10 wider: 3000 and 10 become 4000 and 20.
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("spawnDelay").Value,
                  LocalVar("spawnDelay").ToInt(3000) + 1000
                  ];
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("warningDelay2").Value,
                  LocalVar("spawnDelay").ToInt(3000)
                  ];
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("fanAngle").Value,
                  LocalVar("fanAngle").ToInt(10) + 10
                  ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                extra = [rnsReloaded.ScriptFindId("bp_clockspot")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_cone_spreads"))
            {
                // Uses the same timing and widening as the clockspot branch to add a second cone
                // spread.
                Console.WriteLine();
                RValue[] extra = [];
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("spawnDelay").Value,
                  LocalVar("spawnDelay").ToInt(3000) + 1000
                  ];
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("warningDelay2").Value,
                  LocalVar("spawnDelay").ToInt(3000)
                  ];
                extra = [.. extra,
                  rnsReloaded.utils.CreateString("fanAngle").Value,
                  LocalVar("fanAngle").ToInt(10) + 10
                  ];
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                extra = [rnsReloaded.ScriptFindId("bp_cone_spreads")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_fieldlimit_rectangle_temporary"))
            {
                Console.WriteLine();
                RValue[] extra = [];
                // Temporary field limits get a temporary gravity pull with no extra values; the
                // reset and replay still run.
                extra = [rnsReloaded.ScriptFindId("bp_gravity_pull_temporary")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_fieldlimit_rectangle"))
            {
                Console.WriteLine();
                RValue[] extra = [];
                extra = [rnsReloaded.ScriptFindId("bp_gravity_pull")];
                imAddingMech = true;
                rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_bind_v"))
            {
                // direction is 1 or -1. The teleport starts at once, is erased at the original's
                // spawnDelay, and is offset 400 to one side.
                var direction = new Random().Next(0, 2) * -2 + 1;
                var offset = 400;
                RValue[] extra = [];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("eraseDelay").Value,
                LocalVar("spawnDelay").ToInt(3000)
                 ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                0
                 ];
                extra = [.. extra,
                 rnsReloaded.utils.CreateString("offX").Value,
                 offset * direction
                 ];
                extra = [.. extra,
                 rnsReloaded.utils.CreateString("offY").Value,
                 0
                 ];


                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                // This pattern gets the values but no teleport, and the reset and replay still
                // undo those values.
                if (pattern != rnsReloaded.ScriptFindId("bp_mouse_oakspear1"))
                {
                    extra = [rnsReloaded.ScriptFindId("bp_teleport_bin")];
                    imAddingMech = true;
                    rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                }
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }

            else if (mech == rnsReloaded.ScriptFindId("bp_bind_h"))
            {
                var direction = new Random().Next(0, 2) * -2 + 1;
                var offset = 400;
                RValue[] extra = [];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("eraseDelay").Value,
                LocalVar("spawnDelay").ToInt(3000)
                 ];
                extra = [.. extra,
                rnsReloaded.utils.CreateString("spawnDelay").Value,
                0
                 ];
                extra = [.. extra,
                 rnsReloaded.utils.CreateString("offX").Value,
                 0
                 ];
                extra = [.. extra,
                 rnsReloaded.utils.CreateString("offY").Value,
                 offset * direction
                 ];


                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                if (pattern != rnsReloaded.ScriptFindId("bp_bird_valedictorian0_pt3_h"))
                {
                    extra = [rnsReloaded.ScriptFindId("bp_teleport_bin")];
                    imAddingMech = true;
                    rnsReloaded.ExecuteScript("bpatt_add", self, other, extra);
                }
                imResettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var_reset", self, other, []);
                imSettingVar = true;
                rnsReloaded.ExecuteScript("bpatt_var", self, other, LocalVarToArgs());
            }
            else if (mech == rnsReloaded.ScriptFindId("bp_prsline_v_follow") || mech == rnsReloaded.ScriptFindId("bp_prsline_h_follow"))
            {
                // For these two patterns the original line is delayed by 750. This bpatt_var runs
                // without imSettingVar, so the mirror records it and the delay stays for later
                // adds until the game resets.
                if (pattern == rnsReloaded.ScriptFindId("bp_bird_whispering1") || pattern == rnsReloaded.ScriptFindId("bp_bird_valedictorian0_pt6_h"))
                {
                    RValue[] extra = [];
                    Console.WriteLine("delaying");
                    extra = [.. extra,
                        rnsReloaded.utils.CreateString("spawnDelay").Value,
                        LocalVar("spawnDelay").ToInt(3000)+750
                        ];
                    rnsReloaded.ExecuteScript("bpatt_var", self, other, extra);
                }
            }
        }
        // The game's mechanic is always added last, after any companion.
        returnValue = bpattAddHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        return returnValue;
    }

    /// <summary>
    /// Returns the text unchanged when the default encoding is UTF-8. Otherwise it encodes the text
    /// with the default encoding, converts those bytes to UTF-8 and decodes the result.
    /// </summary>
    public static string readAsUtf8(string original)
    {
        Encoding enc = Encoding.Default;
        if (enc == Encoding.UTF8) return original;
        byte[] bytes = enc.GetBytes(original);
        byte[] utf8Bytes = Encoding.Convert(enc, Encoding.UTF8, bytes);
        return Encoding.UTF8.GetString(utf8Bytes);
    }

    private void LogDebug(string message, Color? color = null)
    {
        // Every debug message is dropped unless debug mode is on.
        if (config.DebugMode == false) return;
        if (color != null)
        {
            logger.PrintMessage(message, color.Value);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    private unsafe void setZoom(CInstance* self, CInstance* other, double baseZoom = 1.0)
    {
        LogDebug($"DEBUG: Changing zoom to {baseZoom} * {zoom}");
        // ZoomDetour is off for this call so the factor is not applied a second time; base 0.8
        // with zoom 1.5 sets 1.2.
        zoomHook.Disable();
        rnsReloaded.battlePatterns.setzoom(self, other, baseZoom * zoom);
        zoomHook.Enable();
    }

    private unsafe void changeZoom(CInstance* self, CInstance* other, double newZoom)
    {
        double bfZoomTarget = (double)(*rnsReloaded.FindGlobalValue("bfZoomTarget"));
        LogDebug($"DEBUG: zoom was {zoom}, setting to {newZoom}. Total zoom atm: {bfZoomTarget}");
        // Dividing by the old factor recovers the game's own target: 1.5 with zoom 1.5 gives 1.0,
        // and a new factor of 2 then sets 2.0. A zoom factor of 0 would make this infinite or NaN.
        bfZoomTarget /= zoom;
        zoom = newZoom;
        LogDebug($"DEBUG: Changing zoom to {bfZoomTarget} * {newZoom}");
        setZoom(self, other, bfZoomTarget);
    }
    /// <summary>
    /// Sets game speed to baseSpeed times the factor, either now or after spawnDelay.
    /// GamespeedDetour is off during the call so it does not scale the value again.
    /// </summary>
    private unsafe void setSpeed(CInstance* self, CInstance* other, double baseSpeed = 1.0, int? spawnDelay = null)
    {
        RValue _self = self;
        LogDebug($"DEBUG: Changing speed to {baseSpeed} * {speed} in {*_self["actionScript"]}");
        if (spawnDelay != null)
        {
            // A delayed change reaches GamespeedDetour later, once that hook is on again; this
            // flag lets that one call through.
            delayedSpeedchange = true;
        }
        gamespeedHook.Disable();
        rnsReloaded.battlePatterns.setgamespeed(self, other, spawnDelay, baseSpeed * speed);
        gamespeedHook.Enable();
    }

    /// <summary>
    /// null flips the state, and a value sets it. The chat, zoom, game over, pattern, hall choice,
    /// faceoff, round start, bp_nothing, both speed and language hooks follow the role. The frame,
    /// health, encounter data, bpatt, restart and bpsw_multiplayer hooks stay on for every player.
    /// </summary>
    private void toggleHostHooks(bool? host = null)
    {
        if (host == null)
        {
            hostHooksEnabled = !hostHooksEnabled;
        }
        else
        {
            hostHooksEnabled = (bool)host;
        }
        var state = "on";
        if (!hostHooksEnabled)
        {
            state = "off";
        }
        LogDebug("Turned host-only hooks " + state, Color.Orange);
        if (hostHooksEnabled)
        {
            chatHook.Enable();
            zoomHook.Enable();
            gameOverHook.Enable();
            addPatternHook.Enable();
            randomHook.Enable();
            merranSlowHook.Enable();
            battleStartHook.Enable();
            nothingHook.Enable();
            gamespeedHook.Enable();
            gamespeedTempHook.Enable();
            langStringHook.Enable();
        }
        else
        {
            chatHook.Disable();
            zoomHook.Disable();
            gameOverHook.Disable();
            addPatternHook.Disable();
            randomHook.Disable();
            merranSlowHook.Disable();
            battleStartHook.Disable();
            nothingHook.Disable();
            gamespeedHook.Disable();
            gamespeedTempHook.Disable();
            langStringHook.Disable();
        }
    }

    private unsafe RValue* MakeRandomDetour(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // New halls mean a new run, so the encounter count restarts at 0.
        encounter = 0;

        RValue* seed = rnsReloaded.FindGlobalValue("mapSeed");
        // The same seed gives the same sequence for the rolls that follow.
        random = new System.Random((int)*seed);
        ints = new int[50][];

        for (int y = 0; y < 50; y++)
        {
            var arr = new int[50];
            for (int x = 0; x < 50; x++)
            {
                arr[x] = random.Next(0, 18);
            }
            ints[y] = arr;
        }

        return randomHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
    }

    /// <summary>
    /// Lists only the modifiers that differ from their defaults, each as 'Name: value, '. The final
    /// ', ' is cut off, or 'All default' is added if nothing differs, for example 'Current changed
    /// settings: Speed: 1.2, bh: 2'. bh is bulletHell / 250 in integer division, so 375 shows 1.
    /// </summary>
    private string CurrentString()
    {
        var text = "Current changed settings: ";
        bool pass = true;
        if (chaos != DefaultChaos)
        {
            pass = false;
            text = text + $"Chaos: {chaos}, ";
        }
        if (speed != DefaultSpeed)
        {
            pass = false;
            text = text + $"Speed: {speed}, ";
        }
        if (zoom != DefaultZoom)
        {
            pass = false;
            text = text + $"Zoom: {zoom}, ";
        }
        if (winds != DefaultWinds)
        {
            pass = false;
            text = text + $"Winds: {winds}, ";
        }
        if (grav != DefaultGrav)
        {
            pass = false;
            text = text + $"Grav: {grav}, ";
        }
        if (chain != DefaultChain)
        {
            pass = false;
            text = text + $"Chain: {chain}, ";
        }
        if (heavy != DefaultHeavy)
        {
            pass = false;
            text = text + $"Heavy: {heavy}, ";
        }
        if (bulletHell != DefaultBulletHell)
        {
            pass = false;
            text = text + $"bh: {bulletHell / 250}, ";
        }
        if (soloTogether != DefaultSoloTogether)
        {
            pass = false;
            text = text + $"ST: {soloTogether}, ";
        }
        if (hpMult != DefaultHpMult)
        {
            pass = false;
            text = text + $"HP: {hpMult}, ";
        }
        if (pass)
        {
            text = text + "All default";
        }
        else
        {
            text = text.Substring(0, text.Length - 2);
        }
        return text;
    }

    /// <summary>
    /// Shows the status line through the game's system chat script.
    /// </summary>
    unsafe private void printCurrent(CInstance* self, CInstance* other, IRNSReloaded rnsReloaded)
    {
        var text = CurrentString();
        rnsReloaded.ExecuteScript("scr_chat_add_mesage_system", self, other, [rnsReloaded.utils.CreateString(text).Value]);
    }

    unsafe private void systemPrint(CInstance* self, CInstance* other, IRNSReloaded rnsReloaded, string message)
    {
        rnsReloaded.ExecuteScript("scr_chat_add_mesage_system", self, other, [rnsReloaded.utils.CreateString(message).Value]);
    }

    /// <summary>
    /// True when the run menu blocker instance has currentPos -1 or 0 and stageKey 1 or 9, compared
    /// as text. Layers without a name are read as Unnamed and skipped.
    /// </summary>
    unsafe private bool InfirstRoom()
    {

        RValue currentPos = new RValue();
        RValue stageKey = new RValue();
        foreach (var layer in rnsReloaded.GetCurrentRoom()->Layers)
        {
            string layerName;
            if (layer->Name == null)
                layerName = "Unnamed";
            else
                layerName = Marshal.PtrToStringAnsi((IntPtr)layer->Name);

            if (layerName != "RunMenu_Blocker") continue;
            foreach (var x in layer->GetInstances())
            {
                RValue instance = x;
                foreach (var key in rnsReloaded.GetStructKeys(&instance))
                {
                    var value = rnsReloaded.FindValue(instance.Object, key);
                    if (key == "currentPos")
                    {
                        currentPos = *value;
                    }
                    if (key == "stageKey")
                    {
                        stageKey = *value;
                    }
                }
            }
        }
        return (currentPos.ToString() == "-1" || currentPos.ToString() == "0") && (stageKey.ToString() == "1" || stageKey.ToString() == "9");
    }

    private unsafe void RestartGame()
    {
        // Runs the give-up script with no instance; restarting stays true until GameRestartDetour
        // clears it.
        rnsReloaded.ExecuteScript("scr_runmenu_giveup_giveup", null, null, []);
    }


    #region Standard Overrides
    public void Resume()
    {
    }
    public void Suspend()
    {
    }
    public bool CanSuspend() => true;
    public void Unload()
    {
    }
    /// <summary>
    /// The loader is told the mod cannot be unloaded. Suspending is allowed, and Suspend, Resume
    /// and Unload do nothing.
    /// </summary>
    public bool CanUnload() => false;
    public Action Disposing => () => { };
    #endregion
}
