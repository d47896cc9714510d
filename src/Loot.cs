using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Alvelia.Core;
using UnityEngine;

namespace Alvelia.Features;

/// <summary>
/// Creature corpses vanish and drop their loot quickly. A short timer is set up front on every
/// ragdoll; player corpses get their original time back.
/// </summary>
public static class Loot
{
    private const string Section = "06 - Loot";

    public static Setting<bool> QuickLoot = null!;
    public static Setting<float> CorpseTime = null!;

    /// <summary>Ragdolls that were shortened, mapped to their original time-to-live.</summary>
    private static readonly Dictionary<Ragdoll, float> Shortened = new();

    public static void Init(ConfigFile cfg)
    {
        QuickLoot = ConfigSync.Bind(cfg, Section, "Quick Loot Enabled", true,
            "Change how long creature corpses stay before turning into loot. Player corpses are not affected.");
        CorpseTime = ConfigSync.Bind(cfg, Section, "Corpse Time", 0.5f,
            "Seconds until a corpse vanishes and drops its loot. Vanilla is a few seconds, depending on the creature.",
            new AcceptableValueRange<float>(0f, 30f));
    }

    private static void Prune()
    {
        var dead = new List<Ragdoll>();
        // Unity reports destroyed ragdolls as null. Their entries are removed here so the map does
        // not grow without limit.
        foreach (var r in Shortened.Keys) if (r == null) dead.Add(r);
        foreach (var r in dead) Shortened.Remove(r);
    }

    /// <summary>
    /// Shorten the corpse's time-to-live on Awake and remember the original value. If the ragdoll
    /// turns out to be a player corpse, that value is handed back (see KeepPlayerCorpse).
    /// </summary>
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Awake))]
    private static class CorpseTimer
    {
        /// <summary>
        /// This runs before Awake, so Awake uses the shortened time.
        /// </summary>
        private static void Prefix(Ragdoll __instance)
        {
            if (!QuickLoot.Value) return;
            // Pruning only starts once more than 64 entries are held.
            if (Shortened.Count > 64) Prune();
            Shortened[__instance] = __instance.m_ttl;
            __instance.m_ttl = CorpseTime.Value;
        }
    }

    /// <summary>Only players get their corpse lifetime back.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
    private static class KeepPlayerCorpse
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            // The entry is removed whichever humanoid is involved. Only ragdolls that were
            // shortened and are still tracked are handled.
            if (ragdoll == null || !Shortened.TryGetValue(ragdoll, out var original)) return;
            Shortened.Remove(ragdoll);
            if (__instance is not Player) return;
            ragdoll.m_ttl = original;
            // Cancels the short DestroyNow timer and schedules it again using the original time.
            ragdoll.CancelInvoke(nameof(Ragdoll.DestroyNow));
            ragdoll.InvokeRepeating(nameof(Ragdoll.DestroyNow), original, 1f);
        }
    }
}
