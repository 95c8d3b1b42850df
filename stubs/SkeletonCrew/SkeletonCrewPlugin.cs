// Stand-in for the SkeletonCrew plug-in, which runs the player's skeletons its own way: its entry
// in the mod loader's list and no more (the plug-in only asks whether it is loaded).
using BepInEx;

namespace SkeletonCrew
{
    [BepInPlugin("com.vash.skeletoncrew", "SkeletonCrew", "1.0.0")]
    public class SkeletonCrewPlugin : BaseUnityPlugin
    {
    }
}
