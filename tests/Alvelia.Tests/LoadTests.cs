/*
 * Checks the plug-in's load report and its config file. The log line must count every class marked
 * [HarmonyPatch] and report none failed. Each feature class's private constant Section must appear
 * as a section header in the written config. The expected count of 21 sections must change
 * whenever a feature class with a Section constant is added or removed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Alvelia.Tests;

[Collection("plugin")]
public class LoadTests
{
    private readonly PluginFixture _plugin;

    public LoadTests(PluginFixture plugin) { _plugin = plugin; }

    [Fact]
    public void LoadAppliesEveryPatchClassAndWritesEachSection()
    {
        var assembly = typeof(Plugin).Assembly;
        // With inherit set to false, only classes that carry the attribute themselves are counted.
        int patchClasses = AccessTools.GetTypesFromAssembly(assembly).Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        Assert.Contains($"Alvelia 1.0.1 loaded: {patchClasses} patches applied, 0 failed.", PluginFixture.Log);

        var cfg = File.ReadAllText(_plugin.ConfigPath);
        var sections = assembly.GetTypes()
            .Where(t => t.Namespace == "Alvelia.Features")
            .Select(t => t.GetField("Section", BindingFlags.NonPublic | BindingFlags.Static)?.GetRawConstantValue() as string)
            .Where(s => s != null)
            .ToList();
        Assert.Equal(21, sections.Count);
        foreach (var section in sections) Assert.Contains("[" + section + "]", cfg);
    }
}
