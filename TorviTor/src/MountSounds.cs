/*
 * Loads the whistle and horn clips, plays them from a player's head, and relays accepted calls to
 * nearby players over a routed RPC. Tick re-registers the RPC handler whenever ZRoutedRpc.instance
 * changes and clears per-session state first. PlayAccepted plays locally, or hands the horn to
 * CallingHornAnimation, then sends one package to peers in range. Receive checks size,
 * authentication and the receive gate before playing or authorizing the horn. AudioSources are
 * cached per player id and horn flag under a child object of the player.
 */
using System;using System.Collections.Generic;using System.IO;using System.Reflection;using BepInEx;using HarmonyLib;using UnityEngine;
using TorviTor.Core;
namespace TorviTor
{
    internal static class MountSounds
    {
        /// <summary>
        /// Sources is keyed by player id and horn flag, so a player's whistle and horn can overlap.
        /// Recipients is a reusable buffer, and sequence numbers this client's outgoing calls.
        /// </summary>
        const string SoundRpc="TorviTor.Mount.Sound.v3"; static AudioClip whistle,hornClip; static float whistleGain=1f,hornGain=1f; static readonly WhistleReceiveGate Gate=new WhistleReceiveGate(); static ZRoutedRpc router; static long sequence; static readonly Dictionary<(long actor,bool horn),AudioSource> Sources=new Dictionary<(long,bool),AudioSource>(); static readonly HashSet<long> Recipients=new HashSet<long>();
        internal static void Initialize()
        {
            // Reads MountSettings.WhistleFile.Value, which is null until MountSettings.Initialize
            // has run, so that call must come first.
            whistle=LoadConfigured(MountSettings.WhistleFile.Value,"TorviTor.MountWhistle.wav","mount whistle",out whistleGain);
            hornClip=LoadConfigured(MountSettings.HornFile.Value,"TorviTor.MountHorn.wav","mount horn",out hornGain);
        }
        internal static AudioClip LoadConfigured(string file,string resource,string name,out float gain)
        {
            gain=1f;
            try
            {
                Stream input=null;
                if(!string.IsNullOrWhiteSpace(file))
                {
                    try
                    {
                        // The trailing separator makes the StartsWith test match only true
                        // children, so a sibling folder whose name starts with "config" is
                        // rejected.
                        string root=Path.GetFullPath(Paths.ConfigPath).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                        string candidate=Path.GetFullPath(Path.Combine(root,file));
                        // A path like "../x.wav" resolves outside root and is rejected, as are
                        // rooted paths and other extensions. The throw is caught just below, and
                        // loading falls back to the embedded resource.
                        if(Path.IsPathRooted(file)||!candidate.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetExtension(candidate),".wav",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("El WAV debe estar dentro de BepInEx/config.");
                        using(var custom=File.OpenRead(candidate))return LoadClip(custom,name,out gain);
                    }catch(Exception ex)
                    {
                        // A bad custom file only logs; control continues to the embedded clip.
                        WolfPlugin.Log.LogWarning("Silbido de montura personalizado no disponible: "+ex.Message);
                    }
                }
                input=typeof(MountSounds).Assembly.GetManifestResourceStream(resource);
                // A missing resource throws into the outer catch, which returns null; PlayAt then
                // skips that sound.
                using(input??throw new InvalidDataException("Falta audio de montura."))return LoadClip(input,name,out gain);
            }catch(Exception ex){WolfPlugin.Log.LogWarning("No se pudo cargar audio de montura: "+ex.Message);return null;}
        }
        static AudioClip LoadClip(Stream stream,string name,out float gain)
        {
            // The gain comes from the decoded samples and is kept with the clip for PlayAt's
            // volume calculation.
            var pcm=WhistlePcm.Read(stream);gain=AudioLevelPolicy.Prepare(pcm.Samples);var clip=AudioClip.Create("TorviTor "+name,pcm.Frames,pcm.Channels,pcm.SampleRate,false);
            // On a failed SetData the clip is destroyed so it does not linger, and the throw makes
            // the caller return null.
            if(!clip.SetData(pcm.Samples,0)){UnityEngine.Object.Destroy(clip);throw new InvalidDataException("Audio inválido.");}return clip;
        }
        internal static void Tick()
        {
            // Comparing identities detects a new or vanished router; the handler is registered
            // once per instance, after old state is dropped.
            if(!ReferenceEquals(router,ZRoutedRpc.instance)){ResetNetwork();router=ZRoutedRpc.instance;if(router!=null)router.Register<ZPackage>(SoundRpc,Receive);}
            CallingHornAnimation.Tick();
        }
        internal static void PlayAccepted(Player actor,bool horn)
        {
            // Only the living local player broadcasts, and only with a current router.
            Tick();if(actor==null||actor!=Player.m_localPlayer||actor.IsDead()||router==null)return;
            // If the horn animation cannot start, nothing plays and nothing is sent.
            CallingHornAnimation.ActionInfo action=default;if(horn&&!CallingHornAnimation.TryStart(actor,out action))return;
            // The pre-increment makes the first id 1. A whistle plays at once, while horn audio
            // waits for the animation to authorize it.
            long id=++sequence;if(horn)CallingHornAnimation.AuthorizeAudio(actor,action);else PlayAt(actor,false);
            // Peer ids go into a set, so peers are not repeated. The local id and 0 are skipped,
            // and gathering stops at MaximumPeers.
            Recipients.Clear();foreach(var p in Player.GetAllPlayers())if(p&&p!=actor&&WhistleNetworkPolicy.InRange(Vector3.Distance(actor.transform.position,p.transform.position))){long peer=p.GetOwner();if(peer!=0&&peer!=ZNet.GetUID())Recipients.Add(peer);if(Recipients.Count>=WhistleNetworkPolicy.MaximumPeers)break;}
            // Field order must match Receive exactly: actor id, call id, horn flag, then for a
            // horn the action id, start, emote and item.
            var package=new ZPackage();package.Write(actor.GetPlayerID());package.Write(id);package.Write(horn);if(horn){package.Write(action.Id);package.Write(action.Started);package.Write(action.Emote);package.Write(action.Item);}
            // The same package object is sent to every recipient.
            foreach(var peer in Recipients)router.InvokeRoutedRPC(peer,SoundRpc,package);
            WolfPlugin.Log.LogInfo($"TORVITOR_MOUNT_SOUND actor={actor.GetPlayerID()} horn={horn} listeners={Recipients.Count}");
        }
        static void Receive(long sender,ZPackage package)
        {
            // With 8-byte longs, 4-byte ints and a 1-byte bool, a whistle package is 17 bytes and
            // a horn package 41, both under the 64-byte cap.
            if(!MountSettings.Enabled||package==null||package.Size()>64||Player.m_localPlayer==null)return;
            try
            {
                long actor=package.ReadLong();long id=package.ReadLong();bool horn=package.ReadBool();
                // Gate.Accept is reached only after authentication, and it is given the sender,
                // the call id and the real time.
                var remote=Player.GetPlayer(actor);if(remote==null||!WhistleNetworkPolicy.Authenticated(sender,ZNet.GetUID(),remote.GetOwner(),actor,remote.GetPlayerID(),!remote.IsDead(),Vector3.Distance(remote.transform.position,Player.m_localPlayer.transform.position))
                    ||!Gate.Accept(sender,id,Time.realtimeSinceStartupAsDouble))return;
                // The horn fields are read in write order, and the sender is inserted as the
                // action's third argument.
                if(horn)CallingHornAnimation.AuthorizeAudio(remote,new CallingHornAnimation.ActionInfo(package.ReadLong(),package.ReadLong(),sender,package.ReadInt(),package.ReadInt()));else PlayAt(remote,false);
            }catch(Exception){}
        }
        static void PlayAt(Player actor,bool horn,float offset=0f)
        {
            // The offset must fall within the clip, which lets horn audio resume partway through.
            var clip=horn?hornClip:whistle;if(clip==null||actor==null||actor.IsDead()||!MountSettings.Enabled||offset<0||offset>=clip.length)return;var key=(actor.GetPlayerID(),horn);
            // Reaching 128 cached sources destroys them all first. The local player hears a 2D
            // sound; others get 3D linear rolloff out to AudibleRange, with doppler off.
            if(!Sources.TryGetValue(key,out var source)||source==null){if(Sources.Count>=128)ClearSources();var holder=new GameObject(horn?"TorviTor mount horn":"TorviTor mount whistle");holder.transform.SetParent(actor.transform,false);holder.transform.position=actor.GetHeadPoint();source=holder.AddComponent<AudioSource>();source.playOnAwake=false;source.spatialBlend=actor==Player.m_localPlayer?0f:1f;source.rolloffMode=AudioRolloffMode.Linear;source.minDistance=2.5f;source.maxDistance=WhistleNetworkPolicy.AudibleRange;source.dopplerLevel=0f;Sources[key]=source;}
            // When AudioMan exists, output goes to its GUI mixer group; without a group, the SFX
            // volume is folded into the source volume instead.
            var mixer=AudioMan.instance;source.outputAudioMixerGroup=mixer?mixer.m_guiMixer:null;source.volume=AudioLevelPolicy.SourceVolume(horn?MountSettings.HornVolume.Value:MountSettings.WhistleVolume.Value,horn?hornGain:whistleGain,source.outputAudioMixerGroup?1f:AudioMan.GetSFXVolume());source.clip=clip;
            // Time is set after Play so playback starts at the offset.
            source.Play();if(offset>0f)source.time=offset;
        }
        internal static void PlayHornAudio(Player actor,float offset)=>PlayAt(actor,true,offset);
        internal static void StopHornAudio(Player actor){if(actor!=null&&Sources.TryGetValue((actor.GetPlayerID(),true),out var source)&&source)source.Stop();}
        static void ClearSources(){foreach(var source in Sources.Values)if(source)UnityEngine.Object.Destroy(source.gameObject);Sources.Clear();}
        /// <summary>
        /// Also drops the horn animation state and every cached source, since they belong to the
        /// old session.
        /// </summary>
        static void ResetNetwork(){CallingHornAnimation.Reset();router=null;sequence=0;Gate.Clear();Recipients.Clear();ClearSources();}
        internal static void Shutdown(){
            // Gains reset to 1 together with the clips being destroyed.
            ResetNetwork();if(whistle)UnityEngine.Object.Destroy(whistle);whistle=null;if(hornClip)UnityEngine.Object.Destroy(hornClip);hornClip=null;whistleGain=hornGain=1f;
        }
    }
}
