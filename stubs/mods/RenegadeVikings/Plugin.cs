// Stand-in for the RenegadeVikings mod 1.4.2: viking companions that look through the containers near them.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace RenegadeVikings
{
    [BepInPlugin("blacks7ar.RenegadeVikings", "RenegadeVikings", "1.4.2")]
    public class RenegadeVikingsPlugin : BaseUnityPlugin { }
}

namespace RenegadeVikings.Utilities
{
    public static class Helper
    {
        /// <summary>The containers within range; the food in each is counted too, a count that nothing reads.</summary>
        public static List<Container> GetNearbyContainers(Vector3 center, float range)
        {
            var found = new List<Container>();
            foreach (Container container in Object.FindObjectsOfType<Container>())
            {
                if (Vector3.Distance(center, container.transform.position) > range || container.GetInventory() == null) continue;
                int food = container.GetInventory().GetAllItems().Where(item => item.m_shared.m_food > 0f).Count();
                found.Add(container);
            }
            return found;
        }
    }
}
