using RNSReloaded.Interfaces.Structs;
using Stubs;

// The stand-ins' state (the game's strings and instances, the console) is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The mod as the stand-in loader starts it on a new stand-in game, and the calls tests make.</summary>
public unsafe class Started
{
    public readonly Game Game = new();
    public readonly string ConfigFile;

    public Started(string configJson = null)
    {
        var loader = new Loader(Path.Combine(Path.GetTempPath(), "hostdt-tests", Guid.NewGuid().ToString()), Game);
        ConfigFile = Path.Combine(loader.GetModConfigDirectory("RNSReloaded.HostDT"), "Config.json");
        if (configJson != null) File.WriteAllText(ConfigFile, configJson);
        loader.LoadMod(AppContext.BaseDirectory);
        Game.BecomeReady();
    }

    public RValue Run(string script, params RValue[] args) => Game.ExecuteScript(script, Game.Enemy, Game.Enemy, args).Value;

    public RValue Id(string script) => Game.ScriptFindId(script);

    public double Global(string name) => (double)*Game.FindGlobalValue(name);

    /// <summary>Says the message in chat and gives the chat lines it brought.</summary>
    public List<string> Say(string message, int sender = 0)
    {
        int before = Game.Chat.Count;
        Run("scr_chat_add_message", new RValue(message), sender);
        return Game.Chat.Skip(before).ToList();
    }
}
