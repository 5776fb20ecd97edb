// Stand-in for the CraftyCartsRemake mod: a cart's container gets a bigger inventory when it wakes.
using BepInEx;
using HarmonyLib;

namespace CraftyCartsRemake
{
    [BepInPlugin("local.valheim.craftycartsremake", "CraftyCartsRemake", "1.0.0")]
    public class CraftyCartsRemakePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("local.valheim.craftycartsremake").Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(CCR_ChangeContainerInventorySize), "Postfix"));
        }
    }

    public static class CCR_ChangeContainerInventorySize
    {
        public static void Postfix(Container __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Cart") return;
            Inventory inventory = __instance.GetInventory();
            AccessTools.Field(typeof(Inventory), "m_width").SetValue(inventory, 6);
            AccessTools.Field(typeof(Inventory), "m_height").SetValue(inventory, 3);
        }
    }
}
