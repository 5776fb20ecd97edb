// Stand-in for the Recycle N Reclaim mod 1.4.5: items taken apart into what their recipe took; its recipe look-up.
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace Recycle_N_Reclaim
{
    [BepInPlugin("Azumatt.Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.4.5")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin
    {
        public static readonly ManualLogSource Recycle_N_ReclaimLogger = BepInEx.Logging.Logger.CreateLogSource("Recycle_N_Reclaim");
    }
}

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public static class Reclaimer
    {
        /// <summary>The recipe that makes the item, or null, which a debug line tells.</summary>
        public static Recipe TryFindRecipeForItem(ItemDrop.ItemData item)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
            if (recipe == null) Recycle_N_ReclaimPlugin.Recycle_N_ReclaimLogger.LogDebug("No recipe found for " + item.m_shared.m_name);
            return recipe;
        }
    }
}
