// Stand-in for the CollectionChest mod 1.0.0: chests that gather the items dropped around them.
using BepInEx;
using UnityEngine;

namespace CollectionChest
{
    [BepInPlugin("com.ljindustries.valheim.collectionchest", "CollectionChest", "1.0.0")]
    public class CollectionChestPlugin : BaseUnityPlugin
    {
    }

    /// <summary>On a chest: every second it puts the dropped items within its radius into its container.</summary>
    public class Collector : MonoBehaviour
    {
        public float m_radius = 5f;

        private void Awake() { InvokeRepeating("Collect", 1f, 1f); }

        public void Collect()
        {
            Inventory inventory = GetComponent<Container>().GetInventory();
            foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
                if (Vector3.Distance(drop.transform.position, transform.position) <= m_radius && inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
        }
    }
}
