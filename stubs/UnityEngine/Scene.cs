// Stand-in for UnityEngine.SceneManagement.Scene: the one scene of the stand-in world.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public bool IsValid() => true;
    }
}
