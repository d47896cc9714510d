// Stand-in for Unity's Time, Input, KeyCode, colliders, renderers and textures: the members src/ names.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// There is no timeScale in this stub, so the unscaled values always equal the scaled ones.
        /// In Unity they differ whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
        }
    }

    public enum KeyCode
    {
        None = 0,
        E = 101,
        G = 103,
        RightShift = 303,
        LeftShift = 304,
        LeftAlt = 308,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Presses or releases a key as the keyboard would; a press reads as down until the frame ends.</summary>
        public static void Hold(KeyCode key, bool pressed)
        {
            if (pressed && Held.Add(key)) Down.Add(key);
            if (!pressed) Held.Remove(key);
        }

        internal static void EndFrame() => Down.Clear();
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshFilter : Component { }

    public class Renderer : Component { }

    public class MeshRenderer : Renderer { }

    public class LODGroup : Component { }

    public class Sprite : Object { }

    public class Texture2D : Object
    {
        public void Apply() { }
    }
}
