/*
 * Binds the building settings and patches WearNTear in two places. A postfix scales the
 * support-loss values from GetMaterialProperties. A prefix and finalizer pair clears m_noRoofWear
 * for the length of each UpdateWear call.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace Alvelia.Features;

public static class Building
{
    private const string Section = "03 - Building";

    public static Core.Setting<bool> NoRainDamage;
    public static Core.Setting<bool> StabilityEnabled;
    public static Core.Setting<float> StabilityLoss;

    public static void Init(ConfigFile cfg)
    {
        NoRainDamage = Core.ConfigSync.Bind(cfg, Section, "No Rain Damage", true,
            "Structures without a roof no longer take damage from rain.");
        StabilityEnabled = Core.ConfigSync.Bind(cfg, Section, "Build Stability Enabled", true,
            "Change how fast structural support drops off.");
        // The range is 0.05 to 2; at 0.5, a loss of 0.2 per piece becomes 0.1.
        StabilityLoss = Core.ConfigSync.Bind(cfg, Section, "Stability Loss Multiplier", 0.5f,
            "How much support is lost per piece away from the ground, both upwards and sideways. 1 = vanilla, 0.5 = you can build about twice as high/far, 0.1 = about ten times.",
            new AcceptableValueRange<float>(0.05f, 2f));
    }

    // Scaling the losses returned by GetMaterialProperties scales the
    // horizontal/vertical falloff.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.GetMaterialProperties))]
    private static class StabilityPatch
    {
        /// <summary>
        /// Harmony binds these parameters by name to the out parameters of GetMaterialProperties,
        /// so renaming them breaks the patch.
        /// </summary>
        private static void Postfix(ref float horizontalLoss, ref float verticalLoss)
        {
            if (!StabilityEnabled.Value)
                return;
            horizontalLoss *= StabilityLoss.Value;
            verticalLoss *= StabilityLoss.Value;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    private static class RainPatch
    {
        /// <summary>
        /// __state carries the component's own flag to the finalizer, so the change lasts only for
        /// this one call.
        /// </summary>
        private static void Prefix(WearNTear __instance, out bool __state)
        {
            __state = __instance.m_noRoofWear;
            // With the option off, the flag is left as the component had it.
            if (NoRainDamage.Value)
                __instance.m_noRoofWear = false;
        }

        // Restored whether or not UpdateWear throws, so the flag is never left cleared after
        // turning the option off.
        private static void Finalizer(WearNTear __instance, bool __state)
        {
            __instance.m_noRoofWear = __state;
        }
    }
}
