// Stand-in additions to the game's Player for the HUD: the guardian power and its cooldown (plain, for building and running the plug-in here).
public partial class Player
{
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }
}
