// Stand-in for the Reloaded-II loader's mod interfaces (Reloaded.Mod.Interfaces): only the members
// that the mod implements or calls. No registry serves the real package.
using System.Drawing;
using Reloaded.Mod.Interfaces.Internal;

namespace Reloaded.Mod.Interfaces
{
    public interface IMod : IModV2 { }
}

namespace Reloaded.Mod.Interfaces.Internal
{
    public interface IModV1
    {
        void Suspend();
        void Resume();
        void Unload();
        bool CanUnload();
        bool CanSuspend();
        Action Disposing { get; }
    }

    public interface IModV2 : IModV1
    {
        /// <summary>The start the loader calls once the mod's assembly is loaded.</summary>
        void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig);
    }

    public interface IModLoaderV1
    {
        ILoggerV1 GetLogger();
        WeakReference<T> GetController<T>() where T : class;
        string GetModConfigDirectory(string modId);
    }

    public interface IModConfigV1
    {
        string ModId { get; }
    }

    public interface ILoggerV1
    {
        void PrintMessage(string message, Color color);
    }
}
