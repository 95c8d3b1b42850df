// Stand-in for UnityEngine.SceneManagement.Scene: the one scene of the stand-in world.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool loaded;
        internal Scene(bool loaded) { this.loaded = loaded; }
        public string name => loaded ? "main" : "";
        /// <summary>False for a prefab asset, which lives in no scene.</summary>
        public bool IsValid() => loaded;
    }
}
