// Stand-in for BepInEx's UnityInput (plain, for building and running the plug-in here).
using UnityEngine;

namespace BepInEx
{
    /// <summary>The input system the plug-in reads keys from: here Unity's Input.</summary>
    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    internal sealed class LegacyInputSystem : IInputSystem
    {
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    }
}
