// Stand-in additions to the game's StatusEffect for the HUD: its shown name and icon (plain, for building and running the plug-in here).
using UnityEngine;

public partial class StatusEffect
{
    public string m_name = "";
    public Sprite m_icon;
}
