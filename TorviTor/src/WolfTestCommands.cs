/*
 * Registers two console commands. torvitor_grow forces a tamed wolf cub that the host is looking
 * at within 5 m to grow through the game's own Growup update, invoked by reflection, and then
 * checks the adult's inherited state. Before the invoke, Run sets the thread-static expectedCub;
 * ObserveGrowth records an adult only when its source is that exact cub, and the finally block
 * restores the grow time and clears both fields. torvitor_perf hands off to WolfPerf.Start.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TorviTor.Core;
using static Terminal;

namespace TorviTor
{
    internal static class WolfTestCommands
    {
        /// <summary>
        /// Reflection handles into Growup; Initialize throws if any of them is missing.
        /// </summary>
        private static readonly MethodInfo? GrowUpdate = AccessTools.Method(typeof(Growup), "GrowUpdate");
        private static readonly FieldInfo? GrowView = AccessTools.Field(typeof(Growup), "m_nview");
        private static readonly FieldInfo? GrowAi = AccessTools.Field(typeof(Growup), "m_baseAI");
        private static bool initialized;
        [ThreadStatic] private static Character? expectedCub;
        [ThreadStatic] private static WolfState? createdAdult;

        internal static void Initialize()
        {
            // Repeat calls do nothing once both commands are registered.
            if (initialized) return;
            if (GrowUpdate is null || GrowView is null || GrowAi is null)
                throw new MissingMemberException("No se encontraron las API de crecimiento necesarias para " +
                    "torvitor_grow.");
            _ = new ConsoleCommand("torvitor_grow", "Prueba: convierte en adulta la " +
                "cría de lobo domesticada que miras a menos de 5 m. Solo anfitrión con devcommands; no cambia el " +
                "reloj del mundo.", Run, true, false, true, false, false, true);
            _ = new ConsoleCommand("torvitor_perf", "Mide 15 segundos de fotogramas y navegación local de " +
                "SagaCompanions.", WolfPerf.Start);
            initialized = true;
        }

        internal static void ObserveGrowth(Character source, WolfState adult)
        {
            // Reference equality, so an adult is only recorded when it grows from the cub under
            // test.
            if (ReferenceEquals(source, expectedCub)) createdAdult = adult;
        }
        private static void Run(ConsoleEventArgs args)
        {
            void Reply(string text) => args.Context.AddString("SagaCompanions: " + text);
            if (!Settings.Enabled) { Reply("Activa SagaCompanions antes de realizar esta prueba."); return; }
            // Requires the server with a local player, meaning the host playing in their own
            // session.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Player.m_localPlayer)
            { Reply("Esta prueba solo puede ejecutarla el anfitrión desde su propia partida."); return; }
            if (!args.Context.IsCheatsEnabled()) { Reply("Activa devcommands antes de usar torvitor_grow."); return; }
            // A length of 1 means the command name alone with no arguments.
            if (args.Length != 1)
            { Reply("Uso: torvitor_grow, mirando una cría domesticada a menos de 5 m."); return; }

            Player player = Player.m_localPlayer;
            if (player.IsDead() || player.IsTeleporting())
            { Reply("Debes estar vivo y fuera de un teletransporte."); return; }
            Character cub = player.GetHoverCreature();
            if (!cub || cub.IsDead() || !cub.IsTamed() ||
                WolfState.PrefabName(cub.gameObject) != "Wolf_cub")
            { Reply("Mira una cría de lobo domesticada; esta orden no afecta a adultos ni a otras especies."); return; }
            Vector3 growthPosition = cub.transform.position;
            if (!WolfState.IsFinite(growthPosition) ||
                !WolfState.IsFinite(player.transform.position) ||
                Vector3.Distance(growthPosition, player.transform.position) > 5f)
            { Reply("Acércate a menos de 5 m de la cría que estás mirando."); return; }
            WolfState? source = WolfState.For(cub);
            // Ownership is never taken over here; if another peer simulates the cub, the command
            // refuses.
            if (!source || !source!.IsOwner)
            { Reply("Otro jugador está simulando esta cría. No se cambia su autoridad; repite cuando la " +
                "simule el anfitrión."); return; }
            // Initializes first, so a cub whose state was never seeded can become Ready before the
            // check below.
            source.EnsureInitialized();
            // Reads Growup's view and AI through reflection and requires a valid view that this
            // peer owns, plus a BaseAI.
            if (!source.Ready || !cub.TryGetComponent(out Growup growup) ||
                GrowView!.GetValue(growup) is not ZNetView growView ||
                !growView.IsValid() || !growView.IsOwner() ||
                GrowAi!.GetValue(growup) is not BaseAI)
            { Reply("La cría todavía no está preparada para crecer. Espera un " +
                "momento y vuelve a probar."); return; }
            // A leftover expectedCub means another growth test is still running.
            if (expectedCub)
            { Reply("Ya hay una prueba de crecimiento en curso."); return; }

            // The cub's ID, level, tamed name and grow time are captured before growth, to compare
            // against the adult afterwards and to restore the grow time.
            ZDOID cubId = cub.GetZDOID();
            int cubLevel = cub.GetLevel();
            string cubName = source.Data!.GetString(ZDOVars.s_tamedName, string.Empty);
            float growthTime = growup.m_growTime;
            expectedCub = cub;
            createdAdult = null;
            WolfPlugin.Log.LogInfo($"TORVITOR_TEST_GROW before cub={cubId} position={growthPosition} " +
                $"home=unassigned level={cubLevel}");
            try
            {
                // Sets the grow time to −1 and then calls GrowUpdate directly; the finally block
                // puts the original grow time back.
                growup.m_growTime = -1f;
                GrowUpdate!.Invoke(growup, null);
                WolfState? adult = createdAdult;
                if (!adult || !adult!.Ready)
                { Reply("No se confirmó el adulto mediante el ciclo de crecimiento. Revisa el " +
                    "registro antes de repetir la prueba."); WolfPlugin.Log.LogWarning(
                        $"TORVITOR_TEST_GROW no lifecycle result for cub={cubId}"); return; }
                // The adult passes if it is Active with no commander, its home is within 0.05 m of
                // where the cub stood, and its level and tamed name match the cub's.
                bool verified = adult.Mode == WolfMode.Active && adult.CommanderId == 0 &&
                    Vector3.Distance(adult.Home, growthPosition) < 0.05f &&
                    adult.Character.GetLevel() == cubLevel &&
                    adult.Data!.GetString(ZDOVars.s_tamedName, string.Empty) == cubName;
                WolfPlugin.Log.LogInfo($"TORVITOR_TEST_GROW after cub={cubId} adult={adult.Character.GetZDOID()} " +
                    $"position={adult.transform.position} home={adult.Home} mode={adult.Mode} commander={adult.CommanderId} " +
                    $"level={adult.Character.GetLevel()} verified={verified}");
                Reply(verified
                    ? "El lobo ya es adulto y guarda el lugar donde creció. Conserva su nombre y estrellas; el tiempo del mundo no cambió."
                    : "El lobo creció, pero alguna comprobación no coincide. Revisa el registro; no repitas sobre otra cría todavía.");
            }
            catch (Exception exception)
            {
                // Reflection's Invoke wraps exceptions, so the inner exception is logged when
                // there is one.
                Exception? real = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
                WolfPlugin.Log.LogError($"TORVITOR_TEST_GROW failed cub={cubId}: {real}");
                Reply("La prueba de crecimiento falló. Revisa el registro antes de repetirla.");
            }
            finally
            {
                // The Unity null check skips the restore if growth has destroyed the cub's Growup.
                if (growup) growup.m_growTime = growthTime;
                expectedCub = null;
                createdAdult = null;
            }
        }
    }
}
