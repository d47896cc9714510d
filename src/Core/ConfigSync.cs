using System;
using BepInEx.Configuration;

namespace Alvelia.Core;

/// <summary>
/// A setting bound in the plug-in's config file. Value reads it; Changed fires when it changes.
/// </summary>
public sealed class Setting<T>
{
    public ConfigEntry<T> Entry { get; }

    public T Value => Entry.Value;

    public event Action Changed;

    internal Setting(ConfigEntry<T> entry)
    {
        Entry = entry;
        entry.SettingChanged += (_, __) => Changed?.Invoke();
    }
}

/// <summary>
/// Binds the settings that the host decides for every player.
/// </summary>
public static class ConfigSync
{
    /// <summary>Fires once after the host's settings have been applied.</summary>
    public static event Action Synced;

    public static Setting<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, string description,
        AcceptableValueBase acceptableValues = null)
    {
        return new Setting<T>(cfg.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues)));
    }
}
