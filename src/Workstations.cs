using BepInEx.Configuration;

namespace Alvelia.Features;

/// <summary>Started by Plugin.Awake; it binds no settings and patches nothing.</summary>
public static class Workstations
{
    public static void Init(ConfigFile cfg)
    {
    }
}
