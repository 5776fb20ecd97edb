// Stand-in for the Jotunn library: the prefab manager that keeps the prefabs that mods register.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public void AddPrefab(GameObject prefab) { prefabs[prefab.name] = prefab; }
        public GameObject GetPrefab(string name) { GameObject prefab; return prefabs.TryGetValue(name, out prefab) ? prefab : null; }
    }
}
