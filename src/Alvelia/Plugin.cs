/*
 * Binds every feature's settings to the plug-in's BepInEx config file, applies each Harmony patch
 * class in this assembly separately, and reloads the config while the game runs when the file
 * changes. The file watcher's events arrive on another thread and only set a volatile flag.
 * Update, on the game thread, turns that flag into a reload half a second later and then ignores
 * further changes for one second. OnDestroy stops the watcher and removes this plug-in's patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Alvelia.Features;

namespace Alvelia;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "alvelia.valheim";
    public const string Name = "Alvelia";
    public const string Version = "1.0.1";

    internal static ManualLogSource Log = null!;
    internal static Plugin Instance = null!;

    private Harmony _harmony = null!;
    private FileSystemWatcher? _watcher;
    private volatile bool _fileChanged; // flipped on a watcher thread, drained on the game thread in Update()
    /// <summary>
    /// Flags seen before this time are dropped; a reload at t=10 sets it to 11, so a change flagged
    /// at t=10.5 schedules nothing.
    /// </summary>
    private float _ignoreUntil;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        // Settings are bound before any patch is applied, because the patch methods read these
        // fields and would find them null otherwise.
        PlayerTweaks.Init(Config);
        Workstations.Init(Config);
        Building.Init(Config);
        Fires.Init(Config);
        Portals.Init(Config);
        Loot.Init(Config);
        Items.Init(Config);
        SkillGain.Init(Config);
        Production.Init(Config);
        Sailing.Init(Config);
        Tames.Init(Config);
        Death.Init(Config);
        Food.Init(Config);
        Powers.Init(Config);
        NearbyChests.Init(Config);
        Trash.Init(Config);
        Farming.Init(Config);
        Travel.Init(Config);
        Sleep.Init(Config);
        FreeBuild.Init(Config);
        FillMax.Init(Config);
        MultiUserChest.Init(Config);
        SharedMap.Init(Config);
        // One Harmony instance keyed by the plugin GUID, so UnpatchAll(Guid) in OnDestroy removes only
        // these patches.
        _harmony = new Harmony(Guid);
        PatchEachClass();
        WatchConfigFile();
    }

    // Edit the .cfg while the game runs and the settings update without a restart.
    private void WatchConfigFile()
    {
        // If the watcher cannot be created, the plug-in still runs, only without live reloading.
        try
        {
            var path = Config.ConfigFilePath;
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };
            _watcher.Changed += (_, __) => _fileChanged = true;
            _watcher.Created += (_, __) => _fileChanged = true; // editors that save by delete+recreate
            _watcher.Renamed += (_, __) => _fileChanged = true;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e)
        {
            Log.LogWarning("Config file watching unavailable, changes apply after a restart: " + e.Message);
        }
    }

    private void Update()
    {
        if (_fileChanged)
        {
            // The flag is cleared even inside the ignore window, so a change seen then is consumed
            // rather than kept for later.
            _fileChanged = false;
            // Each new flag pushes the reload later: writes flagged at 0.0, 0.2 and 0.4 give a
            // single reload at 0.9.
            if (Time.unscaledTime >= _ignoreUntil)
                _reloadAt = Time.unscaledTime + 0.5f; // editors write in bursts; reload once it settles
        }

        // A negative _reloadAt means no reload is scheduled.
        if (_reloadAt < 0f || Time.unscaledTime < _reloadAt)
            return;
        // Cleared before reloading, so a Reload that throws is not retried every frame.
        _reloadAt = -1f;

        try { Config.Reload(); Log.LogInfo("Config file changed, settings reloaded."); }
        catch (Exception e) { Log.LogWarning("Could not reload config: " + e.Message); }

        _ignoreUntil = Time.unscaledTime + 1f;
    }

    private float _reloadAt = -1f;

    private void PatchEachClass()
    {
        int ok = 0, failed = 0;
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            // The attribute must sit on the type itself (inherit false); nested patch classes are
            // found too, because every type in the assembly is listed.
            if (!type.IsDefined(typeof(HarmonyPatch), false))
                continue;
            // Each class is patched on its own, so one failure disables only that class's feature.
            try { _harmony.CreateClassProcessor(type).Patch(); ok++; }
            catch (Exception e)
            {
                failed++;
                Log.LogError($"Patch {type.FullName} failed, that feature is inactive: " + e.GetBaseException().Message);
            }
        }
        Log.LogInfo($"{Name} {Version} loaded: {ok} patches applied, {failed} failed.");
    }

    // UnpatchAll with this GUID reverses only this plug-in's patches.
    private void OnDestroy()
    {
        // The watcher goes first, so no change flag is set while patches are being removed.
        _watcher?.Dispose();
        _harmony?.UnpatchAll(Guid);
    }
}
