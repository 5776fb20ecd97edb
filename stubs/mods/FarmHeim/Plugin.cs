// Stand-in for the FarmHeim mod 0.4.0: farm plants whose growth cycle length is drawn between two bounds and kept in the plant's ZDO.
using BepInEx;
using UnityEngine;

namespace FarmHeim
{
    [BepInPlugin("marlthon.FarmHeim", "FarmHeim", "0.4.0")]
    public class FarmHeimPlugin : BaseUnityPlugin { }

    public class FarmPlantSystem : MonoBehaviour
    {
        public float m_minCycleMinutes = 60f, m_maxCycleMinutes = 120f;
        private ZNetView m_nview;
        private static readonly System.Random random = new System.Random();

        private void Awake() { m_nview = GetComponent<ZNetView>(); }

        /// <summary>Draws the next cycle's length in seconds and, when asked, keeps it as the current one.</summary>
        public float SortearDuracaoDoCiclo(bool salvar)
        {
            float seconds = (m_minCycleMinutes + (float)random.NextDouble() * (m_maxCycleMinutes - m_minCycleMinutes)) * 60f;
            if (salvar && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("FH_CycleDuration", seconds);
            return seconds;
        }

        /// <summary>The kept length of the current cycle in seconds; none without a ZDO.</summary>
        public double ObterDuracaoAtualDoCiclo()
        {
            return m_nview == null || !m_nview.IsValid() ? 0d : m_nview.GetZDO().GetFloat("FH_CycleDuration", 0f);
        }
    }
}
