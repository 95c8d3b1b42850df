/*
 * Runs a short horn-blowing action for a player holding an accepted horn item, and replicates it
 * to peers through that player's ZDO. On the owning client, TryStart builds an ActionInfo, writes
 * its five fields under the Key constants and force-sends the ZDO. On every peer, the UpdateEmote
 * prefix (BeforeEmote) reads those fields back, checks them against the native emote fields, the
 * owner and the network clock, and keeps one Playback per player in Active. For the item whose
 * hash equals CallingHorn.PrefabHash, an UpperBodyPose blends an evaluated clip onto the real
 * upper-body bones in a LateUpdate postfix; other accepted horns ride the native "toast" emote.
 * Audio may be authorized before or after a playback exists, so AuthorizeAudio parks early
 * authorizations in PendingAudio, where Create picks them up, and Tick plays the audio once its
 * conditions hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace TorviTor
{
    /// <summary>
    /// Native Toast emote under a short simultaneous upper-body playable clip.
    ///
    /// TryStart writes the immutable action into the owner-controlled player ZDO. Before the
    /// original UpdateEmote body runs, every peer validates the current wire values: the native
    /// emote id and state name, ZDO owner, per-session sequence, timestamp, equipped item,
    /// and animator. Audio only plays once it is authorized and, for the upper-body variant,
    /// the pose has actually been entered, so a rejected start cannot emit a ghost horn.
    ///
    /// LateUpdate applies the evaluated upper-body pose after the animator.
    /// </summary>
    internal static class CallingHornAnimation
    {
        /// <summary>
        /// Identity of one horn action exactly as written to the ZDO. Two values count as the same
        /// action only when all five fields are equal (see Same). Started is in network-clock
        /// ticks, Owner is the ZDO owner id, Emote is the native emote id the action expects to
        /// see, and Item is the stable hash of the horn's drop prefab.
        /// </summary>
        internal readonly struct ActionInfo
        {
            internal readonly long Id, Started, Owner;
            internal readonly int Emote, Item;

            internal ActionInfo(long id, long started, long owner, int emote, int item)
            {
                Id = id;
                Started = started;
                Owner = owner;
                Emote = emote;
                Item = item;
            }
        }

        /// <summary>
        /// Per-player runtime state for one active action. Controller and Avatar are snapshots
        /// taken at creation, so Usable and EndReason can detect when the animator's controller or
        /// avatar is swapped. BeforeState and EnteredState exist only for log summaries.
        /// </summary>
        private sealed class Playback
        {
            internal Player Actor;
            internal ZNetView View;
            internal Animator Animator;
            internal RuntimeAnimatorController Controller;
            internal Avatar Avatar;
            internal ActionInfo Action;
            internal UpperBodyPose Pose;
            internal bool AudioAuthorized, AudioPlayed, Entered;
            internal string BeforeState, EnteredState;
        }

        /// <summary>
        /// Harmony field and method accessors that reach non-public Character and Player members by
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly Action<Player> StopEmote = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "StopEmote"));
        /// <summary>
        /// One Playback per player. Create refuses new entries once MaximumActions are held, so
        /// this never grows past 64.
        /// </summary>
        private static readonly Dictionary<Player, Playback> Active = new Dictionary<Player, Playback>();
        /// <summary>
        /// Audio authorizations that arrived before a matching Playback existed. AuthorizeAudio
        /// only adds a new player while fewer than MaximumActions are parked; Tick drops entries
        /// that have expired.
        /// </summary>
        private static readonly Dictionary<Player, ActionInfo> PendingAudio = new Dictionary<Player, ActionInfo>();
        /// <summary>
        /// Reused snapshot of dictionary keys, so End can remove entries from Active while the
        /// loops in Tick and Reset walk the players.
        /// </summary>
        private static readonly List<Player> Scratch = new List<Player>();
        /// <summary>
        /// Id of the last action that ended or failed to start for each player. BeforeEmote checks
        /// it so the same ZDO action is not rebuilt every frame after it was torn down. A weak
        /// table does not keep destroyed players alive.
        /// </summary>
        private static ConditionalWeakTable<Player, FailedAction> Failed = new ConditionalWeakTable<Player, FailedAction>();
        private static ConditionalWeakTable<Player, LastAction> Last = new ConditionalWeakTable<Player, LastAction>();
        /// <summary>
        /// Incremented before each use, so the first id is the current UTC ticks plus one. That
        /// value is always above zero, as ValidAction requires, and it differs between game
        /// sessions.
        /// </summary>
        private static long sequence = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Most recent audio receipt for a non-local player, kept only for LogDiagnostics.
        /// </summary>
        private static string lastRemoteReceipt;
        private static double lastRemoteAt;

        private sealed class FailedAction { internal long Id; }
        private sealed class LastAction { internal string Summary; internal double FinishedAt; }

        /// <summary>
        /// Length of an action in seconds of network time. Past this age, ValidAction rejects the
        /// action and it ends as "completed".
        /// </summary>
        internal const double Duration = 2.7;

        /// <summary>
        /// Audio starts once the action's age reaches this many seconds. ValidAction also accepts a
        /// Started value up to this far ahead of the local clock.
        /// </summary>
        internal const double SoundDelay = 0.5;
        internal const string ActionKey = "torvitor_horn_action";
        internal const string StartedKey = "torvitor_horn_started";
        internal const string EmoteKey = "torvitor_horn_emote";
        internal const string ItemKey = "torvitor_horn_item";
        internal const string OwnerKey = "torvitor_horn_owner";
        private const int MaximumActions = 64;

        /// <summary>
        /// Current network time in ticks. It is 0 when there is no ZNet instance, and every caller
        /// treats 0 as an invalid clock.
        /// </summary>
        internal static long NetworkTicks
        {
            get
            {
                return ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
            }
        }

        /// <summary>
        /// Seconds since the action's start on the network clock. A Started value 15,000,000 ticks
        /// before now gives 1.5; a Started value in the future gives a negative age.
        /// </summary>
        private static double Age(ActionInfo action, long now)
        {
            return (now - action.Started) / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// True only for the upper-body variant. Other items that CallingHorn.Accepts are legacy
        /// horns, which use the native toast emote.
        /// </summary>
        private static bool Own(ActionInfo action)
        {
            return action.Item == CallingHorn.PrefabHash;
        }

        /// <summary>
        /// Checks that all fields are set, the item is accepted, the clock is running, and the age
        /// lies in [-0.5, 2.7). For example, an age of -0.4 passes, while -0.6 and 2.7 both fail.
        /// </summary>
        internal static bool ValidAction(ActionInfo action, long now)
        {
            return action.Id > 0L && action.Started > 0L && action.Owner != 0L &&
                   CallingHorn.Accepts(action.Item) &&
                   now > 0L && Age(action, now) >= -SoundDelay && Age(action, now) < Duration;
        }

        private static bool Same(ActionInfo a, ActionInfo b)
        {
            return a.Id == b.Id && a.Started == b.Started && a.Owner == b.Owner &&
                   a.Emote == b.Emote && a.Item == b.Item;
        }

        /// <summary>
        /// Local-player entry point. It returns true with the action only after the ZDO holds it,
        /// the native emote matches, and the ZDO has been pushed to peers. Every failure path
        /// leaves action at its default value.
        /// </summary>
        internal static bool TryStart(Player actor, out ActionInfo action)
        {
            action = default(ActionInfo);
            if (!MountSettings.Enabled || actor == null || actor != Player.m_localPlayer ||
                actor.IsDead() || actor.IsTeleporting() || actor.IsRiding() || actor.IsAttached() ||
                actor.IsAttachedToShip() || actor.InAttack() || actor.InDodge() || actor.IsDrawingBow() ||
                actor.IsStaggering() || !actor.CanMove())
            {
                return false;
            }

            ItemDrop.ItemData weapon = actor.GetCurrentWeapon();
            if (!CallingHorn.IsHorn(weapon))
            {
                return false;
            }

            ZNetView nview = View(actor);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }

            ZDO data = nview.GetZDO();
            long now = NetworkTicks;
            if (now <= 0L)
            {
                return false;
            }

            // The item hash comes from the drop prefab name, the same hash that Create compares
            // with the ZDO's right-hand item.
            int item = weapon.m_dropPrefab.name.GetStableHashCode();
            bool own = item == CallingHorn.PrefabHash;
            if (own && actor.InEmote())
            {
                // Do not interrupt a native emote just to add a second puff.
                return false;
            }

            Playback previous;
            // A previous action is ended with stop set, which clears its ZDO keys before the new
            // action's keys are written.
            if (Active.TryGetValue(actor, out previous))
            {
                End(previous, true, "replaced");
            }

            // The upper-body variant starts no native emote, so it expects the current emote id. A
            // legacy horn predicts the id one higher after StartEmote; the Matches check below
            // rejects the start if the native id turns out different.
            int baseEmote = data.GetInt(ZDOVars.s_emoteID, 0);
            action = new ActionInfo(++sequence, now, data.GetOwner(), own ? baseEmote : baseEmote + 1, item);
            // The Playback is built before anything is written, so a Create failure leaves the ZDO
            // untouched.
            Playback playback = Create(actor, action);
            if (playback == null)
            {
                action = default(ActionInfo);
                return false;
            }

            // The keys are written and Active is filled before StartEmote, so the failure branches
            // below can undo both through End.
            data.Set(ActionKey, action.Id);
            data.Set(StartedKey, action.Started);
            data.Set(OwnerKey, action.Owner);
            data.Set(EmoteKey, action.Emote);
            data.Set(ItemKey, action.Item);
            Active[actor] = playback;
            if (!own && !actor.StartEmote("toast", true))
            {
                End(playback, false, "native-start-rejected");
                action = default(ActionInfo);
                return false;
            }

            // Re-reads everything from the ZDO, including the native emote id and name that
            // StartEmote should have set.
            if (!Matches(data, action))
            {
                End(playback, false, "native-start-mismatch");
                action = default(ActionInfo);
                return false;
            }

            // Sends the updated ZDO to peers at once rather than waiting for the next regular
            // sync.
            ZDOMan manager = ZDOMan.instance;
            if (manager != null)
            {
                manager.ForceSendZDO(data.m_uid);
            }

            return true;
        }

        /// <summary>
        /// Marks an action's audio as allowed for a player. It ignores dead players, owner
        /// mismatches, invalid or expired actions, and actions already recorded as failed. If the
        /// matching Playback exists, its flag is set; otherwise the action waits in PendingAudio
        /// until Create finds it. Repeated calls for the same action are no-ops apart from the
        /// first receipt.
        /// </summary>
        internal static void AuthorizeAudio(Player actor, ActionInfo action)
        {
            if (actor == null || actor.IsDead() || actor.GetOwner() != action.Owner || !ValidAction(action, NetworkTicks))
            {
                return;
            }

            FailedAction failed;
            if (Failed.TryGetValue(actor, out failed) && failed.Id == action.Id)
            {
                return;
            }

            Playback playback;
            if (Active.TryGetValue(actor, out playback) && Same(playback.Action, action))
            {
                if (!playback.AudioAuthorized)
                {
                    Receipt(actor, action, "pose-first");
                }

                playback.AudioAuthorized = true;
                return;
            }

            ActionInfo pending;
            if (PendingAudio.TryGetValue(actor, out pending) && Same(pending, action))
            {
                return;
            }

            // A player already present may always be overwritten with a newer action. A new player
            // is only admitted while fewer than 64 players are waiting.
            if (PendingAudio.Count < MaximumActions || PendingAudio.ContainsKey(actor))
            {
                PendingAudio[actor] = action;
                Receipt(actor, action, "audio-first");
            }
        }

        /// <summary>
        /// Logs an audio-authorized line. The order field is "pose-first" when the Playback already
        /// existed and "audio-first" when the action was parked. Receipts for other players are
        /// also kept for LogDiagnostics.
        /// </summary>
        private static void Receipt(Player actor, ActionInfo action, string order)
        {
            string receipt = string.Format("action={0} actor={1} owner={2} local={3} order={4} age={5:F3}",
                action.Id, actor.GetPlayerID(), action.Owner, actor == Player.m_localPlayer, order, Age(action, NetworkTicks));
            if (WolfPlugin.Log != null)
            {
                WolfPlugin.Log.LogInfo("TORVITOR_HORN_ACTION event=audio-authorized " + receipt);
            }

            if (actor != Player.m_localPlayer)
            {
                lastRemoteReceipt = receipt;
                lastRemoteAt = Time.realtimeSinceStartupAsDouble;
            }
        }

        /// <summary>
        /// Checks the native emote fields. The upper-body variant only needs the emote id to match;
        /// a legacy horn also needs the native emote name to be "toast".
        /// </summary>
        private static bool NativeMatches(ZDO data, ActionInfo action)
        {
            return data.GetInt(ZDOVars.s_emoteID, 0) == action.Emote && (Own(action) || data.GetString(ZDOVars.s_emote, "") == "toast");
        }

        /// <summary>
        /// Checks that the ZDO still carries exactly this action: same owner, all five custom keys
        /// equal, and the native fields consistent. A cleared or newer action fails here.
        /// </summary>
        private static bool Matches(ZDO data, ActionInfo action)
        {
            return data != null && data.GetOwner() == action.Owner &&
                   data.GetLong(ActionKey, 0L) == action.Id &&
                   data.GetLong(StartedKey, 0L) == action.Started &&
                   data.GetLong(OwnerKey, 0L) == action.Owner &&
                   data.GetInt(EmoteKey, 0) == action.Emote &&
                   data.GetInt(ItemKey, 0) == action.Item &&
                   NativeMatches(data, action);
        }

        /// <summary>
        /// Runs before the native UpdateEmote. Returning false makes Harmony skip the original
        /// method. The result is true when there is no view, no action or no native match, and for
        /// a valid action. For an invalid or disabled action, or one that cannot be created, it
        /// returns Own(action): the upper-body variant lets the native code run, and a legacy horn
        /// skips it for that frame.
        /// </summary>
        internal static bool BeforeEmote(Player actor)
        {
            ZNetView nview = actor ? View(actor) : null;
            if (nview == null || !nview.IsValid())
            {
                return true;
            }

            ZDO data = nview.GetZDO();
            Playback current;
            // A Playback that has become unusable is ended before the ZDO is read again, so a
            // replacement can be built below on the same frame.
            if (Active.TryGetValue(actor, out current) && !Usable(current))
            {
                End(current, true, EndReason(current));
            }
            long actionId = data.GetLong(ActionKey, 0L);
            if (actionId <= 0L)
            {
                return true;
            }

            ActionInfo action = new ActionInfo(
                actionId, data.GetLong(StartedKey, 0L), data.GetLong(OwnerKey, 0L),
                data.GetInt(EmoteKey, 0), data.GetInt(ItemKey, 0));
            // If the native emote fields no longer match, the stored action is treated as
            // unrelated to the current emote and left alone.
            if (!NativeMatches(data, action))
            {
                return true;
            }

            // A stale or invalid action is cleared only by the owner, because only the owner may
            // write the ZDO. Other peers simply stop honouring it.
            if (!MountSettings.Enabled || !Matches(data, action) || !ValidAction(action, NetworkTicks))
            {
                if (nview.IsOwner())
                {
                    ClearOwned(actor, nview, action, true);
                }

                return Own(action);
            }

            // This is how remote peers start their local replica. The Failed id stops a Create
            // that has already failed, or an action that has already ended, from being retried
            // every frame.
            if (!Active.ContainsKey(actor))
            {
                FailedAction rejected;
                if (Failed.TryGetValue(actor, out rejected) && rejected.Id == action.Id)
                {
                    return Own(action);
                }

                Playback playback = Create(actor, action);
                if (playback == null)
                {
                    Failed.GetValue(actor, _ => new FailedAction()).Id = action.Id;
                    return Own(action);
                }

                Active[actor] = playback;
            }

            return true;
        }

        /// <summary>
        /// Builds a Playback or returns null. It applies the same actor-state checks as TryStart
        /// (without CanMove), requires the ZDO's right-hand item to equal the action's item, and
        /// for the upper-body variant also requires a valid humanoid avatar and a UpperBodyPose
        /// that constructs without throwing. Any audio already parked for this exact action is
        /// moved onto the new Playback.
        /// </summary>
        private static Playback Create(Player actor, ActionInfo action)
        {
            if (Active.Count >= MaximumActions || !CallingHorn.Accepts(action.Item) ||
                actor == null || actor.IsDead() || actor.IsTeleporting() || actor.IsRiding() ||
                actor.IsAttached() || actor.IsAttachedToShip() || actor.InAttack() || actor.InDodge() ||
                actor.IsStaggering())
            {
                return null;
            }

            ZNetView nview = View(actor);
            Animator animator = AnimatorOf(actor);
            // Remote peers cannot query the player's inventory, so the replicated right-hand item
            // hash stands in as the proof that the horn is equipped.
            if (nview == null || !nview.IsValid() || animator == null || animator.runtimeAnimatorController == null ||
                nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0) != action.Item)
            {
                return null;
            }

            Playback playback = new Playback
            {
                Actor = actor,
                View = nview,
                Animator = animator,
                Action = action,
                Controller = animator.runtimeAnimatorController,
                Avatar = animator.avatar,
                BeforeState = DescribeAnimator(animator)
            };
            if (Own(action))
            {
                // The pose needs a ready clip and a valid humanoid avatar to retarget onto.
                if (!CallingHorn.Ready || !animator.isHuman || animator.avatar == null || !animator.avatar.isValid)
                {
                    return null;
                }

                try
                {
                    playback.Pose = new UpperBodyPose(animator);
                }
                catch (Exception ex)
                {
                    if (WolfPlugin.Log != null)
                    {
                        WolfPlugin.Log.LogWarning("TORVITOR_CALLING_HORN gesture unavailable: " + ex.Message);
                    }

                    return null;
                }
            }

            ActionInfo pending;
            if (PendingAudio.TryGetValue(actor, out pending) && Same(pending, action))
            {
                playback.AudioAuthorized = true;
                PendingAudio.Remove(actor);
            }

            return playback;
        }

        /// <summary>
        /// Decides whether a Playback may continue. The player must be loaded and in a free state,
        /// the pose and its animator snapshots must be intact, and the ZDO must still match with
        /// the horn in the right hand. For the local player, the current weapon is also checked,
        /// because the inventory is only visible locally.
        /// </summary>
        private static bool Usable(Playback playback)
        {
            Player actor = playback.Actor;
            if (!MountSettings.Enabled || actor == null || playback.View == null || !playback.View.IsValid() ||
                playback.Animator == null || actor.IsDead() || actor.IsTeleporting() || actor.IsRiding() ||
                actor.IsAttached() || actor.IsAttachedToShip() || actor.InAttack() || actor.InDodge() || actor.IsStaggering())
            {
                return false;
            }

            if (playback.Pose != null && (!playback.Pose.Valid || playback.Animator.runtimeAnimatorController != playback.Controller ||
                                          playback.Animator.avatar != playback.Avatar))
            {
                return false;
            }

            ZDO data = playback.View.GetZDO();
            if (!Matches(data, playback.Action) || data.GetInt(ZDOVars.s_rightItem, 0) != playback.Action.Item)
            {
                return false;
            }

            ItemDrop.ItemData weapon = actor == Player.m_localPlayer ? actor.GetCurrentWeapon() : null;
            return actor != Player.m_localPlayer ||
                   (weapon != null && weapon.m_dropPrefab != null && weapon.m_dropPrefab.name.GetStableHashCode() == playback.Action.Item);
        }

        /// <summary>
        /// Runs after Player.LateUpdate, so the blended rotations overwrite what the animator wrote
        /// for this frame. It only acts on upper-body playbacks, and ends the playback on the same
        /// checks Tick uses.
        /// </summary>
        internal static void ApplyPose(Player actor)
        {
            Playback playback;
            if (actor == null || !Active.TryGetValue(actor, out playback) || playback.Pose == null)
            {
                return;
            }

            if (!Usable(playback))
            {
                End(playback, true, EndReason(playback));
                return;
            }

            // Age is read before the validity check so the end reason can tell "completed" (age at
            // or past 2.7) apart from a bad clock.
            double age = Age(playback.Action, NetworkTicks);
            if (!ValidAction(playback.Action, NetworkTicks))
            {
                End(playback, true, age >= Duration ? "completed" : "invalid-clock");
                return;
            }

            playback.Pose.Apply(age);
            // The first applied frame sets Entered, which Tick requires before it plays audio for
            // the upper-body variant.
            if (!playback.Entered)
            {
                playback.Entered = true;
                playback.EnteredState = DescribeAnimator(playback.Animator);
                if (WolfPlugin.Log != null)
                {
                    WolfPlugin.Log.LogInfo(string.Format(
                        "TORVITOR_HORN_ACTION action={0} event=entered mode=upper-body local={1} age={2:F3} state=[{3}]",
                        playback.Action.Id, actor == Player.m_localPlayer, age, playback.EnteredState));
                }
            }
        }

        /// <summary>
        /// Per-frame upkeep. It ends playbacks that have become unusable or expired, plays audio
        /// once per playback, and drops expired parked authorizations. Audio needs authorization,
        /// an age of at least 0.5, and, for the upper-body variant, a pose that has been entered.
        /// </summary>
        internal static void Tick()
        {
            if (Active.Count == 0 && PendingAudio.Count == 0)
            {
                return;
            }

            long now = NetworkTicks;
            Scratch.Clear();
            Scratch.AddRange(Active.Keys);
            foreach (Player actor in Scratch)
            {
                Playback playback;
                if (!Active.TryGetValue(actor, out playback))
                {
                    continue;
                }

                double age = Age(playback.Action, now);
                if (!Usable(playback))
                {
                    End(playback, true, EndReason(playback));
                }
                else if (!ValidAction(playback.Action, now))
                {
                    End(playback, true, age >= Duration ? "completed" : "invalid-clock");
                }
                else if (playback.AudioAuthorized && !playback.AudioPlayed && age >= SoundDelay && (playback.Pose == null || playback.Entered))
                {
                    playback.AudioPlayed = true;
                    MountSounds.PlayHornAudio(actor, (float)(age - SoundDelay));
                    if (WolfPlugin.Log != null)
                    {
                        WolfPlugin.Log.LogInfo(string.Format(
                            "TORVITOR_HORN_ACTION action={0} event=audio-requested local={1} age={2:F3} offset={3:F3}",
                            playback.Action.Id, actor == Player.m_localPlayer, age, age - SoundDelay));
                    }
                }
            }

            Scratch.Clear();
            Scratch.AddRange(PendingAudio.Keys);
            // Expired entries, entries for unloaded players and entries whose ZDO owner has
            // changed are discarded. Reads from PendingAudio are safe here because Scratch holds a
            // copy of the keys.
            foreach (Player actor in Scratch)
            {
                if (actor == null || !MountSettings.Enabled || !ValidAction(PendingAudio[actor], now) || actor.GetOwner() != PendingAudio[actor].Owner)
                {
                    PendingAudio.Remove(actor);
                }
            }

            Scratch.Clear();
        }

        /// <summary>
        /// Only the owner writes, and only while the ZDO still holds this action's id, so clearing
        /// an old action cannot wipe a newer one. stop only affects legacy horns whose native toast
        /// is still showing.
        /// </summary>
        private static void ClearOwned(Player actor, ZNetView view, ActionInfo action, bool stop)
        {
            if (actor == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO data = view.GetZDO();
            if (data.GetLong(ActionKey, 0L) != action.Id)
            {
                return;
            }

            // New own-item actions are independent pose/audio events over the existing Toast
            // emote; stopping here would cut off the normal gesture. Legacy horns
            // retain the full-emote native behaviour.
            if (stop && !Own(action) && NativeMatches(data, action))
            {
                StopEmote(actor);
            }
            data.Set(ActionKey, 0L);
            data.Set(StartedKey, 0L);
            data.Set(OwnerKey, 0L);
            data.Set(EmoteKey, 0);
            data.Set(ItemKey, 0);
        }

        /// <summary>
        /// Returns the first failing condition, in order, for the log. "interrupted" covers
        /// whatever remains, such as an actor state change, a local weapon mismatch, or a pose that
        /// has gone invalid.
        /// </summary>
        private static string EndReason(Playback playback)
        {
            if (!MountSettings.Enabled)
            {
                return "disabled";
            }

            if (playback.Actor == null || playback.View == null || !playback.View.IsValid() || playback.Animator == null)
            {
                return "unloaded";
            }

            if (playback.Actor.IsDead())
            {
                return "dead";
            }

            ZDO data = playback.View.GetZDO();
            if (data.GetOwner() != playback.Action.Owner)
            {
                return "owner-changed";
            }

            if (!NativeMatches(data, playback.Action))
            {
                return "native-emote-changed";
            }

            if (playback.Pose != null && (playback.Animator.runtimeAnimatorController != playback.Controller ||
                                          playback.Animator.avatar != playback.Avatar))
            {
                return "controller-or-avatar-replaced";
            }

            return data.GetInt(ZDOVars.s_rightItem, 0) != playback.Action.Item ? "unequipped" : "interrupted";
        }

        /// <summary>
        /// One-line snapshot of layer 0 for the logs: state hashes, normalized time, transition
        /// flag, and at most four current clips with their weights.
        /// </summary>
        private static string DescribeAnimator(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return "unavailable";
            }

            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);
            string clips = "";
            AnimatorClipInfo[] currentClips = animator.GetCurrentAnimatorClipInfo(0);
            for (int i = 0; i < currentClips.Length && i < 4; i++)
            {
                clips += (i == 0 ? "" : ",") + currentClips[i].clip.name + ":" + currentClips[i].weight.ToString("F2");
            }

            return string.Format(
                "controller={0} current={1} normalized={2:F3} transition={3} next={4} clips={5}",
                animator.runtimeAnimatorController.name, current.fullPathHash, current.normalizedTime,
                animator.IsInTransition(0), next.fullPathHash, clips);
        }

        /// <summary>
        /// Tears down a Playback in a fixed order. It removes the entry from Active, records its id
        /// in Failed so BeforeEmote will not rebuild it, drops parked audio only for this same id,
        /// clears the owned ZDO keys, stops the horn audio, disposes the pose, and then stores and
        /// logs a summary for LogDiagnostics.
        /// </summary>
        private static void End(Playback playback, bool stop, string reason)
        {
            Active.Remove(playback.Actor);
            Failed.GetValue(playback.Actor, _ => new FailedAction()).Id = playback.Action.Id;
            ActionInfo pending;
            if (PendingAudio.TryGetValue(playback.Actor, out pending) && pending.Id == playback.Action.Id)
            {
                PendingAudio.Remove(playback.Actor);
            }

            ClearOwned(playback.Actor, playback.View, playback.Action, stop);
            MountSounds.StopHornAudio(playback.Actor);
            if (playback.Pose != null)
            {
                playback.Pose.Dispose();
                playback.Pose = null;
            }

            string summary = string.Format(
                "action={0} mode={1} local={2} reason={3} age={4:F3} entered={5} audioAuthorized={6} audioPlayed={7} controllerUnchanged={8} before=[{9}] enteredState=[{10}] endState=[{11}]",
                playback.Action.Id, Own(playback.Action) ? "upper-body" : "legacy-toast", playback.Actor == Player.m_localPlayer,
                reason, Age(playback.Action, NetworkTicks),
                playback.Entered, playback.AudioAuthorized, playback.AudioPlayed,
                playback.Animator && playback.Animator.runtimeAnimatorController == playback.Controller,
                playback.BeforeState, playback.EnteredState ?? "none", DescribeAnimator(playback.Animator));
            LastAction last = Last.GetValue(playback.Actor, _ => new LastAction());
            last.Summary = summary;
            last.FinishedAt = Time.realtimeSinceStartupAsDouble;
            if (WolfPlugin.Log != null)
            {
                WolfPlugin.Log.LogInfo("TORVITOR_HORN_ACTION event=ended " + summary);
            }
        }

        /// <summary>
        /// Ends every playback with the "session-reset" reason, then empties pending audio and
        /// replaces both weak tables, so failed ids and summaries from the previous session no
        /// longer apply.
        /// </summary>
        internal static void Reset()
        {
            Scratch.Clear();
            Scratch.AddRange(Active.Keys);
            foreach (Player actor in Scratch)
            {
                Playback playback;
                if (Active.TryGetValue(actor, out playback))
                {
                    End(playback, true, "session-reset");
                }
            }

            Scratch.Clear();
            PendingAudio.Clear();
            Failed = new ConditionalWeakTable<Player, FailedAction>();
            Last = new ConditionalWeakTable<Player, LastAction>();
            lastRemoteReceipt = null;
        }

        /// <summary>
        /// Logs the local player's horn state. The phase is "raising" below 0.5 seconds, "sounding"
        /// below 2.15, and "lowering" after that. It also logs the last local summary and the last
        /// remote receipt, with how long ago each happened.
        /// </summary>
        internal static void LogDiagnostics()
        {
            Player player = Player.m_localPlayer;
            string item = !player ? "no-player" : (player.GetCurrentWeapon() != null && player.GetCurrentWeapon().m_dropPrefab != null ? player.GetCurrentWeapon().m_dropPrefab.name : "none");
            Playback playback = null;
            if (player)
            {
                Active.TryGetValue(player, out playback);
            }

            string phase = "idle";
            long now = NetworkTicks;
            if (playback != null)
            {
                phase = Age(playback.Action, now) < SoundDelay ? "raising" : (Age(playback.Action, now) < 2.15 ? "sounding" : "lowering");
            }

            if (WolfPlugin.Log != null)
            {
                WolfPlugin.Log.LogInfo(string.Format(
                    "TORVITOR_CALLING_HORN_STATE ready={0} equipped={1} active={2} age={3:F3} phase={4} upperBody={5} audioAuthorized={6} audioPlayed={7} replicas={8} pendingAudio={9}",
                    CallingHorn.Ready, item, playback != null, playback == null ? -1.0 : Age(playback.Action, now),
                    phase, playback != null && playback.Pose != null, playback != null && playback.AudioAuthorized,
                    playback != null && playback.AudioPlayed, Active.Count, PendingAudio.Count));
                LastAction last;
                if (player && Last.TryGetValue(player, out last))
                {
                    WolfPlugin.Log.LogInfo(string.Format(
                        "TORVITOR_CALLING_HORN_LAST secondsAgo={0:F1} {1}",
                        Time.realtimeSinceStartupAsDouble - last.FinishedAt, last.Summary));
                }

                if (lastRemoteReceipt != null)
                {
                    WolfPlugin.Log.LogInfo(string.Format(
                        "TORVITOR_CALLING_HORN_REMOTE secondsAgo={0:F1} {1}",
                        Time.realtimeSinceStartupAsDouble - lastRemoteAt, lastRemoteReceipt));
                }
            }
        }

        /// <summary>
        /// Prefix on Player.UpdateEmote; its bool result decides whether the original method runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateEmote")]
        private static class PrepareNativeEmote
        {
            private static bool Prefix(Player __instance)
            {
                return BeforeEmote(__instance);
            }
        }

        /// <summary>
        /// Postfix on Player.LateUpdate, which runs after the animator has posed the bones for this
        /// frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "LateUpdate")]
        private static class ApplyUpperBody
        {
            private static void Postfix(Player __instance)
            {
                ApplyPose(__instance);
            }
        }

        /// <summary>
        /// Evaluates the horn clip on a detached copy of the humanoid skeleton and blends the
        /// actual upper-body bones towards it.
        /// </summary>
        private sealed class UpperBodyPose : IDisposable
        {
            /// <summary>
            /// Hidden, non-saved root of the mirrored skeleton, driven by its own Animator.
            /// </summary>
            private GameObject root;
            private PlayableGraph graph;
            private AnimationClipPlayable clip;
            /// <summary>
            /// Pairs of (real bone, mirrored bone). Apply copies rotation from Item2 onto Item1.
            /// </summary>
            private readonly List<Tuple<Transform, Transform>> upper = new List<Tuple<Transform, Transform>>(48);
            internal bool Valid
            {
                get
                {
                    return root != null && graph.IsValid() && clip.IsValid();
                }
            }

            /// <summary>
            /// Mirrors every human bone and its ancestors up to the animator's root, gives the copy
            /// its own Animator with the same avatar, and drives it from a manually updated graph
            /// that plays CallingHorn.UseClip. Any exception disposes what was built and rethrows;
            /// Create catches it and returns null.
            /// </summary>
            internal UpperBodyPose(Animator actual)
            {
                try
                {
                    root = new GameObject("TorviTor horn pose");
                    root.SetActive(false);
                    root.hideFlags = HideFlags.HideAndDontSave;
                    Dictionary<Transform, Transform> copies = new Dictionary<Transform, Transform>
                    {
                        [actual.transform] = root.transform
                    };
                    // Bones are mirrored through Mirror so that each bone's parents are copied
                    // first and shared by its children.
                    for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
                    {
                        Transform source = actual.GetBoneTransform((HumanBodyBones)i);
                        if (source != null)
                        {
                            Mirror(source);
                        }
                    }

                    Animator pose = root.AddComponent<Animator>();
                    pose.avatar = actual.avatar;
                    pose.applyRootMotion = false;
                    pose.fireEvents = false;
                    pose.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // The root is activated only after its Animator is configured.
                    root.SetActive(true);

                    graph = PlayableGraph.Create("TorviTor horn pose");
                    // Manual update mode and zero speed mean the clip time only moves through
                    // SetTime in Apply.
                    graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                    clip = AnimationClipPlayable.Create(graph, CallingHorn.UseClip);
                    clip.SetApplyFootIK(false);
                    clip.SetApplyPlayableIK(false);
                    clip.SetSpeed(0.0);
                    AnimationPlayableOutput.Create(graph, "Upper body", pose).SetSourcePlayable(clip);
                    graph.Play();

                    // Spine and everything above it follow the clip, except toes, eyes and jaw.
                    // Hips and legs stay entirely native.
                    for (int i = (int)HumanBodyBones.Spine; i < (int)HumanBodyBones.LastBone; i++)
                    {
                        HumanBodyBones bone = (HumanBodyBones)i;
                        if (bone == HumanBodyBones.LeftToes || bone == HumanBodyBones.RightToes ||
                            bone == HumanBodyBones.LeftEye || bone == HumanBodyBones.RightEye || bone == HumanBodyBones.Jaw)
                        {
                            continue;
                        }

                        Transform actualBone = actual.GetBoneTransform(bone);
                        if (actualBone == null)
                        {
                            continue;
                        }

                        Transform poseBone = pose.GetBoneTransform(bone);
                        if (poseBone == null)
                        {
                            // A partial copy would freeze an unmirrored spine or chest.
                            throw new InvalidOperationException("Falta un hueso del avatar del cuerno.");
                        }

                        upper.Add(new Tuple<Transform, Transform>(actualBone, poseBone));
                    }

                    // Fewer than 20 upper-body pairs counts as a broken avatar and fails
                    // construction.
                    if (upper.Count < 20)
                    {
                        throw new InvalidOperationException("Avatar humanoide incompleto.");
                    }

                    // Recursive copy keyed by source transform. It returns an existing copy when
                    // one exists, and otherwise copies the parent first and then this transform's
                    // local values. Reaching a null parent means the bone is not under the
                    // animator root. The hierarchy is capped at 128 copies.
                    Transform Mirror(Transform source)
                    {
                        if (source == null)
                        {
                            throw new InvalidOperationException("El avatar no comparte la raíz del animador.");
                        }

                        if (copies.TryGetValue(source, out Transform existing))
                        {
                            return existing;
                        }

                        if (copies.Count >= 128)
                        {
                            throw new InvalidOperationException("Jerarquía de avatar demasiado grande.");
                        }

                        Transform parent = Mirror(source.parent);
                        Transform copy = new GameObject(source.name).transform;
                        copy.SetParent(parent, false);
                        copy.localPosition = source.localPosition;
                        copy.localRotation = source.localRotation;
                        copy.localScale = source.localScale;
                        copies[source] = copy;
                        return copy;
                    }
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Samples the clip at the clamped age, then slerps each real bone's local rotation
            /// towards its pose bone; positions are untouched. The blend rises over the first 0.12
            /// seconds and falls over the last 0.18. For example, an age of 0.06 gives min(0.5,
            /// 14.67) = 0.5, and an age of 2.61 gives min(21.75, 0.5) = 0.5.
            /// </summary>
            internal void Apply(double age)
            {
                clip.SetTime(Math.Max(0.0, Math.Min(Duration, age)));
                graph.Evaluate(0.0f);
                // A short rise off the native pose and a short fall at the very end.
                float blend = Mathf.Clamp01((float)Math.Min(age / 0.12, (Duration - age) / 0.18));
                // Smoothstep turns a raw blend of 0.5 into 0.5 and 0.25 into 0.15625, easing both
                // ends of the blend.
                blend = blend * blend * (3.0f - 2.0f * blend);
                foreach (Tuple<Transform, Transform> pair in upper)
                {
                    // Pairs whose transforms were destroyed are skipped rather than throwing.
                    if (pair.Item1 && pair.Item2)
                    {
                        pair.Item1.localRotation = Quaternion.Slerp(pair.Item1.localRotation, pair.Item2.localRotation, blend);
                    }
                }
            }

            /// <summary>
            /// Called from End and from a failed constructor. A graph or root that is already gone
            /// is skipped, so calling it again does nothing further.
            /// </summary>
            public void Dispose()
            {
                if (graph.IsValid())
                {
                    graph.Destroy();
                }

                if (root != null)
                {
                    Object.Destroy(root);
                }

                root = null;
                upper.Clear();
            }
        }
    }
}
