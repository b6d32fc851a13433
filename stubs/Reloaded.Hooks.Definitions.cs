// Stand-in for Reloaded.Hooks.Definitions: only the members that the mod calls. No registry serves
// the real package.
namespace Reloaded.Hooks.Definitions;

public interface IHook<TFunction>
{
    /// <summary>Calls what the hooked function did before the hook.</summary>
    TFunction OriginalFunction { get; }
    void Enable();
    void Disable();
}

/// <summary>The loader's hooking controller; the mod keeps it but calls none of its members.</summary>
public interface IReloadedHooks { }
