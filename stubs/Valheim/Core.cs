// Stand-in for the game's assembly (assembly_valheim): small shared types and utilities that src/ names.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates small shared game types with plain public fields. Singletons set instance in Awake, and
/// callers set the static visibility flags directly. Lookups such as DLC ownership, button keys and
/// translations are answered from collections that callers fill beforehand. PrivateArea.CheckAccess
/// refuses a point that lies, on the flat XZ plane, inside the radius of any registered area not
/// marked permitted.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
}

public enum GlobalKeys
{
    NoWorkbench,
    DeathKeepEquip,
    DeathDeleteItems,
    DeathDeleteUnequipped,
}

public static class ZInput
{
    /// <summary>The keys the game binds its buttons to.</summary>
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "AltPlace", KeyCode.LeftShift },
    };

    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
}

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces each $token that has a translation; others stay as written.</summary>
    public string Localize(string text)
    {
        foreach (var pair in m_translations) text = text.Replace("$" + pair.Key, pair.Value);
        return text;
    }
}

public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public PlayerProfile m_playerProfile = new PlayerProfile("Stranger", 1);

    public void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public HashSet<string> m_installed = new HashSet<string>();

    public void Awake() => instance = this;

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2,
    }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    public void Awake() => instance = this;

    /// <summary>
    /// Only records the text; the type is ignored and nothing is drawn, whereas the game's
    /// MessageHud shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    public void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_permitted;

    public void Awake() => m_allAreas.Add(this);

    public void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>False where the point lies inside a ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
            if (area && !area.m_permitted && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius)
                return false;
        return true;
    }
}

public class EffectList
{
    /// <summary>The stand-in has no effect prefabs to spawn.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        new GameObject[0];
}

public class Switch : MonoBehaviour { }

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Immune,
        VeryResistant,
        SlightlyResistant,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
