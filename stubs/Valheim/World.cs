// Stand-in for Valheim's world objects: harvests, plants, building health, zones, portals, wards, effects and sounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab's name of an object: its name without "(Clone)" and copy numbers.</summary>
    public static string GetPrefabName(string name)
    {
        int bracket = name.IndexOf('(');
        return (bracket < 0 ? name : name.Substring(0, bracket)).Trim();
    }
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_respawnTimeMinutes > 0f) InvokeRepeating("UpdateRespawn", 1f, 60f);
    }

    public void SetPicked(bool picked)
    {
        m_nview.GetZDO().Set("picked", picked);
        if (picked) m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
    }

    /// <summary>A picked harvest grows back once its respawn time has passed.</summary>
    private void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_nview.GetZDO().GetBool("picked", false)) return;
        var picked = new DateTime(m_nview.GetZDO().GetLong("picked_time", 0L));
        if ((ZNet.instance.GetTime() - picked).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }
}

public class Plant : MonoBehaviour
{
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L) m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_haveRoof;
    public EffectList m_destroyedEffect = new EffectList();

    /// <summary>
    /// Applies the damage at once on this client, whereas Valheim's WearNTear sends it as an RPC to
    /// the piece's owner.
    /// </summary>
    public void Damage(HitData hit) { RPC_Damage(ZNet.GetUID(), hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>The game's wear update of a piece: rain takes one health a second from a wet one.</summary>
    public void UpdateWear(float time) { if (IsWet()) m_health -= time; }

    /// <summary>A piece that wears in rain is wet while it has no roof.</summary>
    public bool IsWet() { return m_noRoofWear && !m_haveRoof; }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    public void Damage(HitData hit) { RPC_Damage(ZNet.GetUID(), hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}

public enum GlobalKeys { NoWorkbench }

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public bool m_iconAlways, m_iconPlaced;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() { instance = this; }

    public static Vector2i GetZone(Vector3 point) { return new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f)); }

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key); }
    public void SetGlobalKey(GlobalKeys key) { m_globalKeys.Add(key); }

    /// <summary>The map icons of locations that always show, or show once placed.</summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
            if (location.m_location.m_iconAlways || location.m_location.m_iconPlaced && location.m_placed)
                icons[location.m_position] = location.m_location.m_prefabName;
    }
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Sends the player to the portal this one is linked to, in front of it.</summary>
    public void Teleport(Player player)
    {
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetZDOID("target"));
        if (target == null) return;
        player.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward, target.GetRotation(), true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;
    private void Awake() { m_teleportWorld = GetComponentInParent<TeleportWorld>(); }

    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (player == null || Player.m_localPlayer != player) return;
        m_teleportWorld.Teleport(player);
    }
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // Ignores p and waveFactor, so water lies flat at the zone system's level, whereas in
        // Valheim the liquid level rises and falls with the waves at that point.
        return type == LiquidType.Tar || ZoneSystem.instance == null ? -10000f : ZoneSystem.instance.m_waterLevel;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>False when the point lies in an enabled ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
        // Ignores flash and wardCheck, whereas in Valheim flash makes a ward that denies access
        // flash its shield.
        return !m_allAreas.Any(a => a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.m_permitted.Contains(player));
    }
}

public class ArcheryTarget : MonoBehaviour
{
    private ZNetView m_nview;
    private int m_hits;

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_hits = m_nview.GetZDO().GetInt("hits", 0);
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Invoke("DestroyNow", m_timeout);
    }

    /// <summary>Only the owner destroys a networked object; a local one goes at once.</summary>
    private void DestroyNow()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, PropertyContainer> m_containers = new Dictionary<GameObject, PropertyContainer>();
    private void Awake() { instance = this; }

    /// <summary>Sets a colour on every renderer of the object through its property block.</summary>
    public void SetValue(GameObject go, string property, Color value)
    {
        PropertyContainer container;
        if (!m_containers.TryGetValue(go, out container)) m_containers[go] = container = new PropertyContainer(go);
        container.m_colors[property] = value;
        container.UpdateBlock();
    }

    private class PropertyContainer
    {
        public MaterialPropertyBlock m_propertyBlock = new MaterialPropertyBlock();
        public readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Renderer[] m_renderers;
        public PropertyContainer(GameObject go) { m_renderers = go.GetComponentsInChildren<Renderer>(true); }

        public void UpdateBlock()
        {
            foreach (KeyValuePair<string, Color> color in m_colors) m_propertyBlock.SetColor(color.Key, color.Value);
            foreach (Renderer renderer in m_renderers) renderer.SetPropertyBlock(m_propertyBlock);
        }
    }
}

public static class GamepadRumble
{
    /// <summary>The prefab of the short UI vibration object played on a menu selection.</summary>
    public static GameObject m_globalSelectVibration;

    public static void PlayGlobalSelectVibration()
    {
        if (m_globalSelectVibration != null) UnityEngine.Object.Instantiate(m_globalSelectVibration);
    }
}
