// Stand-in for Unity's player loop: runs behaviours' messages by name, as Unity does, and lets a host
// run frames. StandInLoop.RunFrame advances Time, then calls Update, FixedUpdate, LateUpdate and OnGUI
// on live behaviours and steps coroutines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal static void Call(Component c, string message)
        {
            var type = c.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(Component c)
        {
            c.awoken = true;
            Call(c, "Awake");
            if (!c.destroyed && (!(c is Behaviour b) || b.enabled)) Call(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
                if (nowActive && !c.awoken) Awake(c);
                else if (!(c is Behaviour b) || b.enabled) Call(c, nowActive ? "OnEnable" : "OnDisable");
            foreach (Transform child in go.transform) if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static Coroutine Start(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co) => Coroutines.Remove(co);
        internal static void StopAll(MonoBehaviour owner) => Coroutines.RemoveAll(c => c.Owner == (object)owner);

        private static void Step(Coroutine co)
        {
            if (Time.time < co.WaitUntil) return;
            if (!co.Owner || !co.Routine.MoveNext()) { Coroutines.Remove(co); return; }
            co.WaitUntil = co.Routine.Current is WaitForSeconds w ? Time.time + w.Seconds : 0;
        }

        internal static IEnumerable<Behaviour> Live() =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>().ToArray()).ToArray();

        internal static void Each(string message)
        {
            foreach (var b in Live())
                if (b && b.isActiveAndEnabled) Call(b, message);
        }

        internal static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Live())
                if (b is MonoBehaviour m && m && m.isActiveAndEnabled && !m.started) { m.started = true; Call(m, "Start"); }
            Each("FixedUpdate");
            Each("Update");
            foreach (var co in Coroutines.ToArray()) Step(co);
            Each("LateUpdate");
            Each("OnGUI");
            Input.EndFrame();
        }
    }

    /// <summary>The host's way to run the stand-in engine: one call runs one frame.</summary>
    public static class StandInLoop
    {
        public static void RunFrame(float deltaTime = 0.02f) => Lifecycle.RunFrame(deltaTime);

        /// <summary>Ends the scene: destroys every object, prefab assets included.</summary>
        public static void Clear()
        {
            foreach (var go in GameObject.All.ToArray()) Object.DestroyImmediate(go);
        }

        /// <summary>Makes a new object a prefab asset, as the game's prefabs are: it stays asleep
        /// outside the scene, and Instantiate makes live copies of it.</summary>
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.asset = true;
            return prefab;
        }
    }
}
