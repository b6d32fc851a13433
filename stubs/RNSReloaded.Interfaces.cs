// Stand-in for the RNSReloaded framework's interfaces (RNSReloaded.Interfaces): only the members
// that the mod calls, plus OnReady for the start. No registry serves the real package; Game.cs
// implements them.
using Reloaded.Hooks.Definitions;
using RNSReloaded.Interfaces.Structs;

namespace RNSReloaded.Interfaces;

/// <summary>A game script: self, other, where the result goes, and the argument list.</summary>
public unsafe delegate RValue* ScriptDelegate(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv);

/// <summary>A built-in routine of the engine.</summary>
public unsafe delegate void RoutineDelegate(RValue* returnValue, CInstance* self, CInstance* other, int argc, RValue* argv);

public unsafe interface IRNSReloaded
{
    /// <summary>Raised once the game can run scripts and take hooks.</summary>
    event Action OnReady;
    IUtil utils { get; }
    IBattlePatterns battlePatterns { get; }
    void registerVanillaMod(string name);
    /// <summary>Hooks the script of that name with the detour, enabled, and hands the hook out.</summary>
    void addScriptHook(string name, ScriptDelegate detour, ref IHook<ScriptDelegate> hook);
    /// <summary>Runs the script through its hook when one is enabled, else its original.</summary>
    RValue? ExecuteScript(string name, CInstance* self, CInstance* other, RValue[] args);
    RValue? ExecuteCodeFunction(string name, RValue[] args);
    /// <summary>Null until the game has the global.</summary>
    RValue* FindGlobalValue(string name);
    RValue* FindValue(CInstance* instance, string name);
    IEnumerable<string> GetStructKeys(RValue* value);
    int ScriptFindId(string name);
    /// <summary>Takes a script id less 100000.</summary>
    CScript* GetScriptData(int index);
    CRoom* GetCurrentRoom();
}

public interface IUtil
{
    RValue? CreateString(string text);
    int GetNumPlayers();
}

public unsafe interface IBattlePatterns
{
    void setzoom(CInstance* self, CInstance* other, double zoom);
    /// <summary>Sets the game speed now, or after spawnDelay milliseconds when one is given.</summary>
    void setgamespeed(CInstance* self, CInstance* other, int? spawnDelay, double speed);
}
