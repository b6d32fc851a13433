using System.IO;

namespace RNSReloaded.HostDT;

/// <summary>
/// Hands out the mod's configurations from its config folder: one, Config.json, read at start and
/// written with ConfigurationDefaults when it is missing or unreadable.
/// </summary>
public class ConfiguratorMixinBase
{
    private string configDirectory;
    private IUpdatableConfigurable[] configurations;

    public void SetConfigDirectory(string configDirectory)
    {
        this.configDirectory = configDirectory;
    }

    public IUpdatableConfigurable[] GetConfigurations()
    {
        return configurations ??= [
            Config.Config.FromFile(Path.Combine(configDirectory, "Config.json"), new Config.ConfigurationDefaults().DefaultConfiguration)
        ];
    }

    public TType GetConfiguration<TType>(int index)
    {
        return (TType)GetConfigurations()[index];
    }
}
