// Stand-in for the DowngradeableIdols mod: a workbench recipe for a lesser idol, added to the item database.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace DowngradeableIdols
{
    [BepInPlugin("local.valheim.downgradeableidols", "DowngradeableIdols", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Adds the lesser idol and its workbench recipe, once.</summary>
        public static void Apply(ObjectDB objectDB)
        {
            if (objectDB.m_recipes.Any(r => r.m_item != null && r.m_item.name == "LesserIdol")) return;
            var idol = new GameObject("LesserIdol");
            idol.SetActive(false);
            objectDB.m_items.Add(idol);
            objectDB.m_recipes.Add(new Recipe { m_item = idol.AddComponent<ItemDrop>(), m_craftingStation = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>() });
        }
    }
}
