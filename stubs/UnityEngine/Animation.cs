// Stand-in for UnityEngine's animation (Animator, AnimationClip, Avatar, RuntimeAnimatorController,
// HumanBodyBones) and the Playables / Animations graph API, plain: nothing is animated; animators keep their
// controller and avatar, avatars map humanoid bones to transforms by name, graphs hold their playables and
// move their clocks.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class AnimationEvent { }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool humanMotion { get; internal set; }
        public bool isLooping { get; internal set; }
        public bool legacy { get; set; }
        /// <summary>Average root motion speed; a clip that stays in place has zero.</summary>
        public Vector3 averageSpeed { get; internal set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>Unity's humanoid bone mapping: which transform name stands for which HumanBodyBones value.</summary>
    public struct HumanBone
    {
        public string boneName;
        /// <summary>The HumanBodyBones name, e.g. "LeftUpperArm" (Unity's spaced names like "Left Thumb Proximal" also read).</summary>
        public string humanName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> bones = new Dictionary<HumanBodyBones, string>();
        public bool isHuman => bones.Count > 0;
        public bool isValid { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>A humanoid avatar for go's skeleton; valid when every mapped bone is found under go.</summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar { name = go.name, isValid = true };
            foreach (HumanBone bone in humanDescription.human)
            {
                avatar.bones[(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), bone.humanName.Replace(" ", ""))] = bone.boneName;
                if (Animator.FindBone(go.transform, bone.boneName) == null) avatar.isValid = false;
            }
            return avatar;
        }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    /// <summary>Plays nothing: it stays in its default state with no clips, and keeps what is set on it.</summary>
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>
        /// Unity reports the state the controller is actually in. Here both the current and the
        /// next state always come back as default, with a zero path hash and zero normalized time.
        /// The clip info is always empty, and IsInTransition is always false.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>The transform under this animator that the avatar maps to humanBoneId, or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.bones.TryGetValue(humanBoneId, out string boneName) ? FindBone(transform, boneName) : null;

        internal static Transform FindBone(Transform root, string boneName)
        {
            if (root.name == boneName) return root;
            foreach (Transform child in root.children)
                if (FindBone(child, boneName) is Transform found) return found;
            return null;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>A graph's state: its playables and outputs; gone once destroyed.</summary>
    internal sealed class GraphData
    {
        internal string Name;
        internal DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
        internal bool Playing, Destroyed;
        internal readonly List<PlayableNode> Playables = new List<PlayableNode>();
        internal readonly List<PlayableOutputNode> Outputs = new List<PlayableOutputNode>();
    }

    internal sealed class PlayableNode
    {
        internal GraphData Graph;
        internal AnimationClip Clip;
        internal double Time, Speed = 1.0;
        internal bool FootIK = true, PlayableIK = true;
    }

    internal sealed class PlayableOutputNode
    {
        internal GraphData Graph;
        internal string Name;
        internal Animator Target;
        internal PlayableNode Source;
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { Name = name } };
        public bool IsValid() => data != null && !data.Destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => data.UpdateMode = value;
        /// <summary>
        /// In Unity a playing graph in GameTime mode moves forward by itself every frame. Here Play
        /// only sets a flag, and the playables' clocks move only when Evaluate is called.
        /// </summary>
        public void Play() => data.Playing = true;

        /// <summary>Moves every playable's clock by deltaTime times its speed; nothing is posed.</summary>
        public void Evaluate(float deltaTime)
        {
            foreach (PlayableNode playable in data.Playables) playable.Time += deltaTime * playable.Speed;
        }

        public void Destroy()
        {
            data.Destroyed = true;
            data.Playing = false;
            data.Playables.Clear();
            data.Outputs.Clear();
        }
    }

    public struct Playable
    {
        internal PlayableNode node;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal PlayableNode node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var node = new PlayableNode { Graph = graph.data, Clip = clip };
            graph.data.Playables.Add(node);
            return new AnimationClipPlayable { node = node };
        }

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable { node = playable.node };

        public bool IsValid() => node != null && !node.Graph.Destroyed;
        public void SetApplyFootIK(bool value) => node.FootIK = value;
        public void SetApplyPlayableIK(bool value) => node.PlayableIK = value;
        public void SetSpeed(double value) => node.Speed = value;
        public void SetTime(double value) => node.Time = value;
    }

    public struct AnimationPlayableOutput
    {
        internal PlayableOutputNode node;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var node = new PlayableOutputNode { Graph = graph.data, Name = name, Target = target };
            graph.data.Outputs.Add(node);
            return new AnimationPlayableOutput { node = node };
        }

        public void SetSourcePlayable(Playable value) => node.Source = value.node;
    }
}
