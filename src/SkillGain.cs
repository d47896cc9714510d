/*
 * Speeds up or slows down skill gain by multiplying the factor passed to Skills.RaiseSkill before
 * it runs, e.g. factor 1 with the default 1.5 raises the skill as if 1.5 had been passed.
 */
using BepInEx.Configuration;

namespace Alvelia.Features
{
    public static class SkillGain
    {
        private const string Section = "08 - Skills";
        public static Alvelia.Core.Setting<bool> Enabled;
        public static Alvelia.Core.Setting<float> Multiplier;

        public static void Init(ConfigFile cfg)
        {
            Enabled = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Skill Gain Enabled", true, "Change how fast skills level up.");
            Multiplier = Alvelia.Core.ConfigSync.Bind(cfg, Section, "Skill Gain Multiplier", 1.5f,
                "Skill XP multiplier. 1 = vanilla, 2 = twice as fast.", new AcceptableValueRange<float>(0.1f, 20f));
        }

        [HarmonyLib.HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class RaisePatch
        {
            private static void Prefix(ref float factor)
            {
                // Multiplier is at least 0.1, so enabling this slows gain at most but never stops
                // it.
                if (Enabled.Value) factor *= Multiplier.Value;
            }
        }
    }
}
