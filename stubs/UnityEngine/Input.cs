// Stand-in for UnityEngine's input and application state (Input, KeyCode, Application, Camera), plain:
// keys and the mouse are what the host sets; a key is "down" or "up" in the first frame after it changed.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HeldLastFrame = new HashSet<KeyCode>();

        /// <summary>Host side: the mouse position in screen pixels.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldLastFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && HeldLastFrame.Contains(key);

        /// <summary>Host side: press (true) or release (false) a key; mouse buttons are KeyCode.Mouse0 and on.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) Held.Add(key); else Held.Remove(key);
        }

        /// <summary>Called at the end of each frame, so down/up last one frame.</summary>
        internal static void EndFrame()
        {
            HeldLastFrame.Clear();
            HeldLastFrame.UnionWith(Held);
        }
    }

    /// <summary>Unity's key codes (the keyboard's common keys and the mouse buttons), with Unity's values.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Application
    {
        /// <summary>Host side: whether the game window has focus (it has, unless the host says otherwise).</summary>
        public static bool isFocused { get; set; } = true;
    }

    public class Camera : Behaviour
    {
    }
}
