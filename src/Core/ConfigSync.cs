using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Alvelia.Core;

/// <summary>
/// A setting bound in the plug-in's config file. Value reads the host's value while this player is
/// on a server that sent one, else the player's own; Changed fires when Value changes.
/// </summary>
public sealed class Setting<T> : ConfigSync.ISynced
{
    private bool _hasHost;
    private T _host;

    public ConfigEntry<T> Entry { get; }

    public T Value => _hasHost ? _host : Entry.Value;

    public event Action Changed;

    internal Setting(ConfigEntry<T> entry)
    {
        Entry = entry;
        entry.SettingChanged += (_, __) =>
        {
            // While the host's value holds, the player's own edits do not change Value.
            if (!_hasHost) Changed?.Invoke();
            ConfigSync.SendToAll();
        };
    }

    ConfigEntryBase ConfigSync.ISynced.Base => Entry;

    /// <summary>Takes the host's value from the file's text, held in range as the file's values are.</summary>
    bool ConfigSync.ISynced.SetHost(string text)
    {
        var value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
        if (Entry.Description.AcceptableValues != null) value = (T)Entry.Description.AcceptableValues.Clamp(value);
        var old = Value;
        _host = value;
        _hasHost = true;
        return !EqualityComparer<T>.Default.Equals(old, Value);
    }

    bool ConfigSync.ISynced.DropHost()
    {
        var old = Value;
        _hasHost = false;
        return !EqualityComparer<T>.Default.Equals(old, Value);
    }

    void ConfigSync.ISynced.RaiseChanged() => Changed?.Invoke();
}

/// <summary>
/// Binds the settings that the host decides for every player. The server sends their values, as
/// the config file's text, to each player who joins and to everyone whenever one changes.
/// </summary>
public static class ConfigSync
{
    private const string Rpc = "Alvelia_ConfigSync";

    internal interface ISynced
    {
        ConfigEntryBase Base { get; }
        bool SetHost(string text);
        bool DropHost();
        void RaiseChanged();
    }

    private static readonly List<ISynced> All = new();

    /// <summary>Fires once after the host's settings have been applied.</summary>
    public static event Action Synced;

    public static Setting<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, string description,
        AcceptableValueBase acceptableValues = null)
    {
        var setting = new Setting<T>(cfg.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues)));
        All.Add(setting);
        return setting;
    }

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;

    internal static void SendToAll()
    {
        if (IsServer) Send(ZRoutedRpc.Everybody);
    }

    private static void Send(long target)
    {
        var pkg = new ZPackage();
        pkg.Write(All.Count);
        foreach (var s in All)
        {
            pkg.Write(s.Base.Section);
            pkg.Write(s.Base.Key);
            pkg.Write(s.Base.GetSerializedValue());
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc, pkg);
    }

    private static void OnReceive(long sender, ZPackage pkg)
    {
        // The server's own broadcast reaches it too; its values are its own already.
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        var changed = new List<ISynced>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string section = pkg.ReadString(), key = pkg.ReadString(), text = pkg.ReadString();
            var setting = All.Find(s => s.Base.Section == section && s.Base.Key == key);
            try
            {
                if (setting != null && setting.SetHost(text)) changed.Add(setting);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Host setting {section}/{key} = {text} could not be read: {e.Message}");
            }
        }
        foreach (var s in changed) s.RaiseChanged();
        Synced?.Invoke();
    }

    /// <summary>
    /// Each ZNet session starts with the player's own values; the server's arrive when it sends them.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class NewSession
    {
        private static void Postfix()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnReceive);
            foreach (var s in All)
                if (s.DropHost()) s.RaiseChanged();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class PeerJoined
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            var peer = __instance.GetPeer(rpc);
            if (IsServer && peer != null) Send(peer.m_uid);
        }
    }
}
