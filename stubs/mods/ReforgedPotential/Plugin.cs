// Stand-in for the ReforgedPotential mod: crafting and upgrades refused to a player whose ZDO is marked as cheated.
using BepInEx;
using HarmonyLib;

namespace ReforgedPotential
{
    [BepInPlugin("local.valheim.reforgedpotential", "ReforgedPotential", "1.0.0")]
    public class ReforgedPotential : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("local.valheim.reforgedpotential").Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), prefix: new HarmonyMethod(typeof(InventoryGuiPatch), "DoCraftingPrefix"));
        }

        public static class InventoryGuiPatch
        {
            public static bool DoCraftingPrefix(InventoryGui __instance, Player player)
            {
                return !player.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated, false);
            }
        }
    }
}
