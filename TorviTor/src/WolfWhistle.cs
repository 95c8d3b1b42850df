/*
 * Plays a wolf whistle clip for the local player and for players within range. WolfWhistle loads
 * the clip once, keeps one AudioSource per player ID and sets its volume on each play; Play starts
 * from the local living player, plays at once, then calls WolfWhistleNetwork.Send. The network
 * class registers its handler on each new ZRoutedRpc instance, sends the actor's ID and a
 * per-session sequence to in-range peers, and on receipt checks the policy and the gate before
 * PlayAt. Reset, also called by Shutdown, clears session state and sources.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using TorviTor.Core;

namespace TorviTor
{
    /// <summary>
    /// The wolf whistle heard when a group order is accepted: played for the local player and, through
    /// WolfWhistleNetwork, for nearby players. Loads through the mount sounds' loader: a configured WAV
    /// inside BepInEx/config, or else the embedded whistle.
    /// </summary>
    internal static class WolfWhistle
    {
        const string Resource = "TorviTor.MountWhistle.wav";
        static ConfigEntry<string> file;
        static ConfigEntry<float> volume;
        /// <summary>
        /// clip and gain are set together by MountSounds.LoadConfigured; gain feeds every source's
        /// volume in PlayAt and goes back to 1 in Shutdown.
        /// </summary>
        static AudioClip clip;
        static float gain = 1f;
        /// <summary>
        /// One AudioSource per player ID, reused so a repeated whistle from the same player
        /// restarts its source instead of adding another.
        /// </summary>
        static readonly Dictionary<long, AudioSource> Sources = new Dictionary<long, AudioSource>();

        internal static bool Loaded => clip;

        internal static void Initialize(ConfigFile config)
        {
            file = config.Bind("Audio local", "WhistleFile", "", "Archivo WAV PCM16 mono o estéreo de hasta 10 s, relativo a BepInEx/config, para el silbido de lobos. Vacío usa el silbido incluido. Reinicia el juego para aplicar un cambio de archivo.");
            volume = config.Bind("Audio local", "WolfWhistleVolume", 1f, new ConfigDescription("Volumen local del silbido al aceptar una orden de grupo, propio y de jugadores cercanos: 0 silencia y 1 conserva el nivel incluido. Hasta 2, limitado por el margen del WAV para no saturar sus muestras. Respeta los efectos del juego y se aplica al próximo silbido.", new AcceptableValueRange<float>(0, 2)));
            // Loads only while no clip exists, so a second Initialize keeps the current clip and
            // only binds the two entries again.
            if (!clip) clip = MountSounds.LoadConfigured(file.Value, Resource, "wolf whistle", out gain);
        }

        /// <summary>The living local player whistles here and to the players within earshot.</summary>
        internal static void Play(Player actor)
        {
            // Only the local, living player starts a whistle; other players' whistles reach PlayAt
            // through WolfWhistleNetwork.Receive.
            if (actor == null || actor != Player.m_localPlayer || actor.IsDead()) return;
            PlayAt(actor);
            WolfWhistleNetwork.Send(actor);
        }

        /// <summary>The local player hears a 2D source, others a 3D source fading linearly to 35 m.</summary>
        internal static void PlayAt(Player actor)
        {
            if (clip == null || actor == null || actor.IsDead() || !Settings.Enabled) return;
            long key = actor.GetPlayerID();
            // A source whose holder was destroyed, for example along with its parent player
            // object, compares equal to null and is rebuilt.
            if (!Sources.TryGetValue(key, out var source) || source == null)
            {
                // At 128 cached sources all of them are destroyed and the cache starts over, which
                // bounds its size.
                if (Sources.Count >= 128) ClearSources();
                var holder = new GameObject("TorviTor wolf whistle");
                holder.transform.SetParent(actor.transform, false);
                holder.transform.position = actor.GetHeadPoint();
                source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // The local player's own whistle is 2D (blend 0) and a remote player's is fully 3D
                // (blend 1); this is set once, when the source is created.
                source.spatialBlend = actor == Player.m_localPlayer ? 0f : 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2.5f;
                source.maxDistance = WhistleNetworkPolicy.AudibleRange;
                source.dopplerLevel = 0f;
                Sources[key] = source;
            }
            var mixer = AudioMan.instance;
            source.outputAudioMixerGroup = mixer ? mixer.m_guiMixer : null;
            // The mixer group is read again on each play and is AudioMan's GUI group when AudioMan
            // exists. Without a group the SFX volume is passed as the third factor, and with one
            // it is 1. The setting counts as 1 before Initialize binds it.
            source.volume = AudioLevelPolicy.SourceVolume(volume?.Value ?? 1f, gain, source.outputAudioMixerGroup ? 1f : AudioMan.GetSFXVolume());
            source.clip = clip;
            source.Play();
        }

        internal static void ClearSources()
        {
            foreach (var source in Sources.Values)
                if (source) UnityEngine.Object.Destroy(source.gameObject);
            Sources.Clear();
        }

        internal static void Shutdown()
        {
            // Reset runs first and also destroys the sources, before the clip they play is
            // destroyed; a later Initialize can load the clip again.
            WolfWhistleNetwork.Reset();
            if (clip) UnityEngine.Object.Destroy(clip);
            clip = null;
            gain = 1f;
        }
    }

    /// <summary>
    /// Relays the wolf whistle through a routed RPC to the players within WhistleNetworkPolicy's range.
    /// </summary>
    internal static class WolfWhistleNetwork
    {
        const string WhistleRpc = "TorviTor.Wolf.Whistle.v1";
        /// <summary>
        /// Gets the sender, sequence id and real time of each whistle that passed authentication,
        /// and decides whether it plays.
        /// </summary>
        static readonly WhistleReceiveGate Gate = new WhistleReceiveGate();
        static readonly HashSet<long> Recipients = new HashSet<long>();
        static ZRoutedRpc router;
        /// <summary>
        /// Pre-incremented in Send, so the first whistle of a session carries 1.
        /// </summary>
        static long sequence;
        static int sent, received;

        /// <summary>A changed ZRoutedRpc.instance is a new session: reset, then register on the new router.</summary>
        internal static void Tick()
        {
            if (ReferenceEquals(router, ZRoutedRpc.instance)) return;
            Reset();
            router = ZRoutedRpc.instance;
            if (router != null) router.Register<ZPackage>(WhistleRpc, Receive);
        }

        internal static void Send(Player actor)
        {
            Tick();
            if (router == null) return;
            Recipients.Clear();
            foreach (var p in Player.GetAllPlayers())
            {
                if (!p || p == actor || !WhistleNetworkPolicy.InRange(Vector3.Distance(actor.transform.position, p.transform.position))) continue;
                long peer = p.GetOwner();
                if (peer != 0 && peer != ZNet.GetUID()) Recipients.Add(peer);
                if (Recipients.Count >= WhistleNetworkPolicy.MaximumPeers) break;
            }
            // Receive reads the player ID, then the sequence.
            var package = new ZPackage();
            package.Write(actor.GetPlayerID());
            package.Write(++sequence);
            foreach (var peer in Recipients) router.InvokeRoutedRPC(peer, WhistleRpc, package);
            sent++;
            WolfPlugin.Log.LogInfo($"TORVITOR_WOLF_WHISTLE actor={actor.GetPlayerID()} listeners={Recipients.Count}");
        }

        static void Receive(long sender, ZPackage package)
        {
            // Packages over 32 bytes are dropped unread, and nothing plays while there is no local
            // player.
            if (!Settings.Enabled || package == null || package.Size() > 32 || Player.m_localPlayer == null) return;
            // Any exception while reading or playing, such as a package too short for two longs,
            // is caught below, and the whistle is dropped.
            try
            {
                long actor = package.ReadLong();
                long id = package.ReadLong();
                var remote = Player.GetPlayer(actor);
                // The || short-circuits: the gate is called only when the player exists and
                // authentication passed, so rejected packages never reach it.
                if (remote == null || !WhistleNetworkPolicy.Authenticated(sender, ZNet.GetUID(), remote.GetOwner(), actor, remote.GetPlayerID(), !remote.IsDead(), Vector3.Distance(remote.transform.position, Player.m_localPlayer.transform.position))
                    || !Gate.Accept(sender, id, Time.realtimeSinceStartupAsDouble)) return;
                received++;
                WolfWhistle.PlayAt(remote);
            }
            catch (Exception) { }
        }

        /// <summary>The sequence and gate restart with each session.</summary>
        internal static void Reset()
        {
            router = null;
            sequence = 0;
            Gate.Clear();
            Recipients.Clear();
            WolfWhistle.ClearSources();
        }

        internal static void LogDiagnostics()
        {
            WolfPlugin.Log.LogInfo($"TORVITOR_WOLF_WHISTLE_STATUS clip={WolfWhistle.Loaded} registered={router != null} sent={sent} received={received}");
        }
    }
}
