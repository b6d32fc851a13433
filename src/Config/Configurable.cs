using System;
using System.IO;
using System.Text.Json;

namespace RNSReloaded.HostDT;

/// <summary>
/// Settings that tell when their file was changed while the game runs.
/// </summary>
public interface IUpdatableConfigurable
{
    /// <summary>
    /// Raised with the settings read again from the changed file.
    /// </summary>
    event Action<IUpdatableConfigurable> ConfigurationUpdated;
}

/// <summary>
/// Gives the settings that stand in for a missing or unreadable settings file.
/// </summary>
public interface IOverrideDefaultConfiguration
{
    object DefaultConfiguration { get; }
}

/// <summary>
/// Settings kept as JSON in one file. A missing or unreadable file is written with the defaults, and
/// the file is watched, so that a change made while the game runs reaches ConfigurationUpdated.
/// </summary>
public class Configurable<TParentType> : IUpdatableConfigurable where TParentType : Configurable<TParentType>, new()
{
    private static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
    private string filePath;
    private FileSystemWatcher watcher;

    public event Action<IUpdatableConfigurable> ConfigurationUpdated;

    public static TParentType FromFile(string filePath, object defaultConfiguration)
    {
        var config = Read(filePath);
        bool unreadable = config == null;
        config ??= (TParentType)defaultConfiguration;
        config.filePath = filePath;
        if (unreadable) config.Save();
        config.watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
        config.watcher.Changed += config.OnChanged;
        config.watcher.EnableRaisingEvents = true;
        return config;
    }

    public void Save()
    {
        File.WriteAllText(filePath, JsonSerializer.Serialize((TParentType)this, options));
    }

    private static TParentType Read(string filePath)
    {
        try
        {
            return JsonSerializer.Deserialize<TParentType>(File.ReadAllText(filePath));
        }
        catch (Exception e) when (e is IOException || e is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The settings read again take over the file, the watcher and the subscribers. A file caught
    /// half written reads as nothing and waits for the next change.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        var config = Read(filePath);
        if (config == null) return;
        config.filePath = filePath;
        config.watcher = watcher;
        config.ConfigurationUpdated = ConfigurationUpdated;
        watcher.Changed -= OnChanged;
        watcher.Changed += config.OnChanged;
        ConfigurationUpdated?.Invoke(config);
    }
}
