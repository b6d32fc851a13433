// Stand-in for the game and for the RNSReloaded framework inside it: scripts by name (id 100000 +
// index), globals, instances, a current room with a RunMenu_Blocker layer, and script hooks. The
// game itself is not rebuilt: a script's original does only what the mod reads back, and every
// script call is recorded and printed.
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;

namespace Stubs;

public unsafe class Game : IRNSReloaded, IUtil, IBattlePatterns, IReloadedHooks
{
    public event Action OnReady;
    public IUtil utils => this;
    public IBattlePatterns battlePatterns => this;

    public int Players { get; set; } = 1;
    /// <summary>The enemy whose patterns run: self and other of every call from outside.</summary>
    public CInstance* Enemy { get; } = CInstance.Create();
    /// <summary>The one instance of the room's RunMenu_Blocker layer: where the run stands.</summary>
    public CInstance* Blocker { get; } = CInstance.Create();
    public List<string> Calls { get; } = new();
    public List<string> Chat { get; } = new();
    public List<string> VanillaMods { get; } = new();
    /// <summary>Each mechanic that bpatt_add added, with the pattern's variables at that time.</summary>
    public List<(string Mechanic, Dictionary<string, RValue> Vars)> Mechanics { get; } = new();
    public IEnumerable<string> HookedScripts => hooks.Keys;

    private readonly CInstance* globals = CInstance.Create();
    private readonly CRoom* room = Alloc<CRoom>();
    private readonly List<string> scripts = new();
    private readonly List<nint> scriptData = new();
    private readonly Dictionary<string, Hook> hooks = new();
    private readonly List<(double Due, double Speed)> scheduled = new();
    private readonly Dictionary<string, RValue> patternVars = new();
    private double time;
    private int depth;

    public Game()
    {
        SetGlobal("mapSeed", 0);
        SetGlobal("saveInfo", new RValue(new RValue[10]));
        SetGlobal("gameTimeSpeed", 1);
        SetGlobal("bfZoomTarget", 1);
        SetGlobal("clientOwnId", 0);
        Enemy->Set("actionScript", ScriptFindId("bp_nothing"));
        Blocker->Set("currentPos", 0);
        Blocker->Set("hallwayPos", 0);
        Blocker->Set("stageKey", 1);
        var layer = Alloc<CLayer>();
        layer->Name = (sbyte*)Marshal.StringToHGlobalAnsi("RunMenu_Blocker");
        layer->Instances = (CInstance**)Alloc<nint>();
        layer->Instances[0] = Blocker;
        layer->InstanceCount = 1;
        room->LayerItems = (CLayer**)Alloc<nint>();
        room->LayerItems[0] = layer;
        room->LayerCount = 1;
    }

    private static T* Alloc<T>() where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));

    private void Print(string text) => Console.WriteLine(new string(' ', 2 * depth) + text);

    /// <summary>The game has started: mods may hook scripts now.</summary>
    public void BecomeReady() => OnReady?.Invoke();

    public RValue* SetGlobal(string name, RValue value) => globals->Set(name, value);
    public RValue* FindGlobalValue(string name) => globals->Find(name);
    public RValue* FindValue(CInstance* instance, string name) => instance->Find(name);
    public IEnumerable<string> GetStructKeys(RValue* value) => value->Object->Keys;
    public CRoom* GetCurrentRoom() => room;
    /// <summary>
    /// This returns Players, which is one unless a caller sets it, rather than the number of
    /// players in a running game.
    /// </summary>
    public int GetNumPlayers() => Players;
    public RValue? CreateString(string text) => new RValue(text);
    public void registerVanillaMod(string name) => VanillaMods.Add(name);
    /// <summary>The engine's built-in functions are not modelled.</summary>
    public RValue? ExecuteCodeFunction(string name, RValue[] args) => null;

    /// <summary>
    /// Unlike the game, whose set of scripts is fixed, an unknown name is registered here on the
    /// spot and given the next id. For example, the first new name gets 100000 and the second
    /// 100001.
    /// </summary>
    public int ScriptFindId(string name)
    {
        int index = scripts.IndexOf(name);
        if (index < 0)
        {
            index = scripts.Count;
            scripts.Add(name);
            var script = Alloc<CScript>();
            script->Functions = Alloc<CCode>();
            script->Functions->Name = (sbyte*)Marshal.StringToHGlobalAnsi(name);
            scriptData.Add((nint)script);
        }
        return 100000 + index;
    }

    public CScript* GetScriptData(int index) => (CScript*)scriptData[index];

    private string ScriptName(RValue id) => scripts[(int)id - 100000];

    private class Hook(ScriptDelegate original, ScriptDelegate detour) : IHook<ScriptDelegate>
    {
        public bool Enabled = true;
        public ScriptDelegate Detour => detour;
        public ScriptDelegate OriginalFunction => original;
        public void Enable() => Enabled = true;
        public void Disable() => Enabled = false;
    }

    public void addScriptHook(string name, ScriptDelegate detour, ref IHook<ScriptDelegate> hook)
    {
        hooks[name] = new Hook((self, other, returnValue, argc, argv) => Original(name, self, other, returnValue, argc, argv), detour);
        hook = hooks[name];
    }

    public RValue? ExecuteScript(string name, CInstance* self, CInstance* other, RValue[] args)
    {
        string call = $"{name}({string.Join(", ", args)})";
        Calls.Add(call);
        Print(call);
        RValue result = default;
        RValue* values = stackalloc RValue[args.Length];
        RValue** argv = stackalloc RValue*[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            values[i] = args[i];
            argv[i] = &values[i];
        }
        depth++;
        RValue* returned = hooks.TryGetValue(name, out Hook hook) && hook.Enabled
            ? hook.Detour(self, other, &result, args.Length, argv)
            : Original(name, self, other, &result, args.Length, argv);
        depth--;
        return *returned;
    }

    /// <summary>What the game's own script does, where the mod reads its effect; others do nothing.</summary>
    private RValue* Original(string name, CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        switch (name)
        {
            case "bp_setgamespeed":
            case "bp_setgamespeed_temp":
                Print($"game speed: {*SetGlobal("gameTimeSpeed", *argv[0])}");
                break;
            case "scrbp_zoom":
                Print($"zoom target: {*SetGlobal("bfZoomTarget", *argv[0])}");
                break;
            case "scr_enemy_set_pattern_health":
                Print($"pattern health: {*Enemy->Set("health", *argv[0])}");
                break;
            case "scr_enemy_add_pattern":
                Print($"enemy pattern: {ScriptName(*Enemy->Set("actionScript", *argv[0]))}");
                break;
            case "bpsw_multiplayer":
                *returnValue = *argv[Players == 1 ? 0 : 1];
                break;
            case "bpatt_var":
                for (int i = 0; i + 1 < argc; i += 2)
                {
                    patternVars[argv[i]->ToString()] = *argv[i + 1];
                }
                break;
            case "bpatt_var_reset":
                patternVars.Clear();
                break;
            case "bpatt_add":
                Mechanics.Add((ScriptName(*argv[0]), new(patternVars)));
                Print($"mechanic added: {Mechanics[^1].Mechanic} {{{string.Join(", ", patternVars.Select(v => $"{v.Key}: {v.Value}"))}}}");
                break;
            case "scr_chat_add_message":
                Chat.Add($"player {*argv[1]}: {*argv[0]}");
                Print("chat: " + Chat[^1]);
                break;
            case "scr_chat_add_mesage_system":
                Chat.Add(argv[0]->ToString());
                Print("chat: " + Chat[^1]);
                break;
            case "gameframe_update":
                time += 1000.0 / 60;
                foreach (var change in scheduled.Where(change => change.Due <= time).ToList())
                {
                    scheduled.Remove(change);
                    ExecuteScript("bp_setgamespeed", self, other, [change.Speed]);
                }
                break;
        }
        return returnValue;
    }

    public void setzoom(CInstance* self, CInstance* other, double zoom) => ExecuteScript("scrbp_zoom", self, other, [zoom]);

    public void setgamespeed(CInstance* self, CInstance* other, int? spawnDelay, double speed)
    {
        if (spawnDelay == null)
        {
            ExecuteScript("bp_setgamespeed", self, other, [speed]);
            return;
        }
        Print($"game speed {speed} scheduled in {spawnDelay} ms");
        scheduled.Add((time + spawnDelay.Value, speed));
    }
}
