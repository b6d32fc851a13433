using Reloaded.Mod.Interfaces;

namespace RNSReloaded.HostDT.Config;

/// <summary>
/// Allows you to override certain aspects of the configuration creation process (e.g. create multiple configurations).
/// Override elements in <see cref="ConfiguratorMixinBase"/> for finer control.
/// </summary>
public class Configurator : ConfiguratorMixinBase
{
}
