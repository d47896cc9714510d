using BepInEx.Configuration;

namespace Alvelia.Features
{
    // Removes the black screen while sleeping: you watch the night fast-forward and wake up
    // at morning, instead of losing 12 seconds behind the fade.
    public static class Sleep
    {
        private const string Section = "19 - Sleep";

        public static Alvelia.Core.Setting<bool> VisibleSleep;
        public static Alvelia.Core.Setting<float> NightDuration;
        private static bool _inBlackScreen;

        public static void Init(ConfigFile cfg)
        {
            VisibleSleep = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Watch Time Pass While Sleeping", true,
                "No black screen while sleeping: you watch the night fast-forward from your bed.");
            NightDuration = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Sleep Duration", 20f,
                "Real seconds it takes to sleep until morning. Vanilla is 12 (hidden behind the black screen).",
                new AcceptableValueRange<float>(3f, 120f));
        }

        // Scale the skip speed by the remaining time, so whatever the night length,
        // sleeping ends after NightDuration seconds.
        [HarmonyLib.HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
        private static class Speed
        {
            private static void Postfix(EnvMan __instance)
            {
                double remaining = __instance.m_skipToTime - ZNet.instance.GetTimeSeconds();
                // E.g. 36000 game seconds left over 20 real seconds gives a speed of 1800. Nothing
                // is changed once the target time has passed.
                if (remaining > 0) __instance.m_timeSkipSpeed = remaining / NightDuration.Value;
            }
        }

        // Hide sleeping only inside the method that drives the black screen, so the
        // other fades still work.
        [HarmonyLib.HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class NoBlackScreen
        {
            /// <summary>
            /// The flag holds only while UpdateBlackScreen runs, so IsSleeping is faked for that
            /// method alone.
            /// </summary>
            private static void Prefix() { _inBlackScreen = VisibleSleep.Value; }
            /// <summary>
            /// The finalizer also runs when the method throws, so the flag can't get stuck and hide
            /// sleep from other code.
            /// </summary>
            private static void Finalizer() { _inBlackScreen = false; }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "IsSleeping")]
        private static class SleepingCheck
        {
            private static void Postfix(ref bool __result)
            {
                if (_inBlackScreen) __result = false;
            }
        }
    }
}
