// Stand-in for the TerrainTools mod: a terrain piece registered through Jotunn, and descriptions set by prefab name.
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace TerrainTools
{
    [BepInPlugin("local.valheim.terraintools", "TerrainTools", "1.0.0")]
    public class TerrainToolsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var piece = new GameObject("TT_RaiseTerrain");
            piece.SetActive(false);
            piece.AddComponent<Piece>();
            PrefabManager.Instance.AddPrefab(piece);
        }

        /// <summary>Sets the description of the named piece among the scene's prefabs.</summary>
        public static void SetDescription(string prefabName, string description)
        {
            ZNetScene.instance.GetPrefab(prefabName).GetComponent<Piece>().m_description = description;
        }
    }
}
