// Stand-in for the MagicRevamp mod 1.5.1: summons with their dismiss key and tint, and floating magic items.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MagicRevamp
{
    [BepInPlugin("blacks7ar.MagicRevamp", "MagicRevamp", "1.5.1")]
    public class MagicRevampPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<KeyboardShortcut> _unSummonKey;

        private void Awake() { _unSummonKey = Config.Bind("Summons", "Unsummon Key", new KeyboardShortcut(KeyCode.U), "Dismisses the player's summons."); }

        /// <summary>Looks at every character for summons (BMR_Summon...) and dismisses them when the unsummon key goes down.</summary>
        private void Update()
        {
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
                if (character.name.StartsWith("BMR_Summon") && _unSummonKey.Value.IsDown()) Destroy(character.gameObject);
        }
    }
}

namespace MagicRevamp.Functions
{
    public static class SummonHelper
    {
        /// <summary>Tints every material of the summon with the colour.</summary>
        public static void ChangeColor(GameObject summon, Color color)
        {
            foreach (Renderer renderer in summon.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.materials) material.color = material.color * color;
        }
    }

    /// <summary>Keeps a magic item hovering over the spot where it came to lie, slowing down, rising to its height and turning.</summary>
    public class CustomFloater : MonoBehaviour
    {
        public float m_height = 0.5f, m_lift = 10f, m_damping = 0.9f, m_maxRise = 2f, m_spin = 1f;
        private Rigidbody m_body;
        private float m_ground;

        private void Awake()
        {
            m_body = GetComponent<Rigidbody>();
            m_ground = transform.position.y;
        }

        private void FixedUpdate()
        {
            if (m_body == null) return;
            TerrainCheck();
            float depth = m_ground + m_height - transform.position.y;
            m_body.linearVelocity = m_body.linearVelocity * m_damping;
            if (depth > 0f) m_body.AddForce(Vector3.up * depth * m_lift, ForceMode.Acceleration);
            Vector3 velocity = m_body.linearVelocity;
            if (velocity.y > m_maxRise) m_body.linearVelocity = new Vector3(velocity.x, m_maxRise, velocity.z);
            m_body.angularVelocity = Vector3.up * m_spin;
        }

        /// <summary>An item that fell below its ground is put back on it and stopped.</summary>
        private void TerrainCheck()
        {
            Vector3 position = transform.position;
            if (position.y >= m_ground) return;
            transform.position = new Vector3(position.x, m_ground, position.z);
            m_body.linearVelocity = Vector3.zero;
        }
    }
}
