// Stand-in for the Reloaded-II mod loader: it loads a mod from its folder as the loader does
// (ModConfig.json, the mod's dll, StartEx), hands out its controllers and a config folder per mod
// id, and logs to the console. The loader program itself is not rebuilt.
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Reloaded.Mod.Interfaces.Internal;

namespace Stubs;

public class Loader(string folder, params object[] controllers) : IModLoaderV1
{
    public ILoggerV1 GetLogger() => new ConsoleLogger();

    public WeakReference<T> GetController<T>() where T : class => new(controllers.OfType<T>().First());

    public string GetModConfigDirectory(string modId) => Directory.CreateDirectory(Path.Combine(folder, "User", "Mods", modId)).FullName;

    /// <summary>Reads the mod folder's ModConfig.json, loads its ModDll and starts the mod in it.</summary>
    public IModV2 LoadMod(string modFolder)
    {
        var config = JsonSerializer.Deserialize<ModConfig>(File.ReadAllText(Path.Combine(modFolder, "ModConfig.json")));
        var assembly = Assembly.LoadFrom(Path.Combine(modFolder, config.ModDll));
        var mod = (IModV2)Activator.CreateInstance(assembly.GetTypes().First(typeof(IModV2).IsAssignableFrom));
        mod.StartEx(this, config);
        return mod;
    }

    private class ModConfig : IModConfigV1
    {
        public string ModId { get; set; }
        public string ModDll { get; set; }
    }

    private class ConsoleLogger : ILoggerV1
    {
        public void PrintMessage(string message, Color color) => Console.WriteLine(message);
    }
}
