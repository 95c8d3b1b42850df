// Stand-in addition to the game's ZInput for the player's use key: a button pressed this frame (plain, for building and running the plug-in here).
using UnityEngine;

public partial class ZInput
{
    public static bool GetButtonDown(string name) =>
        instance != null && instance.GetButtonDef(name) is ButtonDef def && def.m_key != KeyCode.None && Input.GetKeyDown(def.m_key);
}
