// Stand-in for the TamedRegen plug-in, which heals tamed creatures: its entry in the mod loader's
// list and its prefix on the game's regeneration, installed when it starts and removed when it ends.
using BepInEx;
using HarmonyLib;

namespace TamedRegen
{
    [BepInPlugin("geo.valheim.tamedregen", "TamedRegen", "1.0.0")]
    public class TamedRegenPlugin : BaseUnityPlugin
    {
        /// <summary>The share of a tamed creature's maximum health healed each second, in percent.</summary>
        public const float PercentPerSecond = 5f;
        private readonly Harmony harmony = new Harmony("geo.valheim.tamedregen");

        private void Awake() => harmony.Patch(AccessTools.Method(typeof(BaseAI), "UpdateRegeneration"),
            prefix: new HarmonyMethod(typeof(TamedRegenPlugin), nameof(HealTamed)));

        private void OnDestroy() => harmony.UnpatchSelf();

        /// <summary>Heals a tamed creature at this plug-in's rate in place of the game's regeneration;
        /// other creatures keep the game's.</summary>
        private static bool HealTamed(BaseAI __instance, float dt)
        {
            var character = __instance.GetComponent<Character>();
            if (!character.IsTamed()) return true;
            character.Heal(character.GetMaxHealth() * PercentPerSecond / 100f * dt, false);
            return false;
        }
    }
}
