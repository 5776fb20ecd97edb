// Stand-in for Valheim's creatures and players: Character, Humanoid, Player, MonsterAI, taming, breeding, skills, hits.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    /// <summary>Maximum health; the current health starts there when the character wakes.</summary>
    public float m_health = 100f;
    public bool m_inAttack;
    protected ZNetView m_nview;
    private float m_currentHealth;
    private bool m_tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// <summary>Every character that has woken and is not destroyed, active or not.</summary>
    public static List<Character> GetAllCharacters() { return s_characters; }

    public virtual bool IsPlayer() { return false; }
    public Faction GetFaction() { return m_faction; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; }
    public bool IsDead() { return m_currentHealth <= 0f; }
    public bool InAttack() { return m_inAttack; }
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, m_health); }
    public float GetHealthPercentage() { return m_currentHealth / m_health; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }
    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_placeMode, m_riding, m_noPlacementCost;
    public CraftingStation m_currentStation;
    private bool m_teleporting;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    public void SetLocalPlayer() { m_localPlayer = this; }
    protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }

    private void Update() { m_teleporting = false; }

    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool IsRiding() { return m_riding; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }

    /// <summary>Moves the player; the teleport ends with the next frame.</summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The move happens at once; Valheim's TeleportTo waits for the destination area to load
        // before moving the player.
        m_teleporting = true;
        transform.position = pos;
        transform.rotation = rot;
    }

    public void AddKnownItem(ItemDrop.ItemData item) { m_knownMaterial.Add(item.m_shared.m_name); }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (MessageHud.instance != null && this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class MonsterAI : MonoBehaviour
{
    public float m_minAttackInterval = 2f;
    public float m_circleTargetDuration = 5f;
    private float m_interceptTime = 1f;
    private Character m_character;
    private Vector3 m_spawnPoint;

    private void Start()
    {
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Hungry when the last feeding is longer ago than the fed duration.</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return true;
        long fed = m_nview.GetZDO().GetLong("TameLastFeeding", 0L);
        return (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }

    public void OnConsumedItem() { m_nview.GetZDO().Set("TameLastFeeding", ZNet.instance.GetTime().Ticks); }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", m_updateInterval, m_updateInterval);
    }

    /// <summary>A fed, tamed creature gains love; with enough of it, its offspring is born beside it.</summary>
    private void Procreate()
    {
        // Needs no partner nearby, no creature cap and no pregnancy chance or waiting time, and
        // the offspring appears at once; Valheim's Procreation checks all of these before a birth.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !ReadyForProcreation()) return;
        ZDO zdo = m_nview.GetZDO();
        int love = zdo.GetInt("lovePoints", 0) + 1;
        if (love < m_requiredLovePoints) { zdo.Set("lovePoints", love); return; }
        zdo.Set("lovePoints", 0);
        if (m_offspring != null) UnityEngine.Object.Instantiate(m_offspring, transform.position + transform.forward, transform.rotation);
    }

    public bool ReadyForProcreation() { return m_character.IsTamed() && !m_tameable.IsHungry(); }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Run = 102, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public Skill(SkillDef info) { m_info = info; }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake() { m_player = GetComponent<Player>(); }

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill)) return skill;
        SkillDef def = m_skills.FirstOrDefault(s => s.m_skill == skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    /// <summary>The console's raiseskill: raises the named skill and reports it.</summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillDef def in m_skills)
        {
            if (!string.Equals(def.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            Skill skill = GetSkill(def.m_skill);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (showMessage) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + def.m_skill + ": " + (int)skill.m_level, 0, def.m_icon);
            Console.instance.Print("Skill " + def.m_skill + " = " + skill.m_level);
            return;
        }
        Console.instance.Print("Skill not found " + name);
    }
}

public struct DamageTypes
{
    public float m_damage;
}

public class HitData
{
    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public Character GetAttacker()
    {
        return m_attacker == ZDOID.None ? null : Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    }
    public float GetTotalDamage() { return m_damage.m_damage; }
}
