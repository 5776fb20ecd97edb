// Stand-in for the Better Riding mod 1.0.3: companion commands, its compendium page, mount keys, the bonded dragon tracker and the riding skill.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterRiding
{
    [BepInPlugin("Ygg.BetterRiding", "Better Riding", "1.0.3")]
    public class BetterRidingPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Key("5 - Mount Controls", "Flight Toggle Key (Keyboard)", KeyCode.U);
            Key("09 - Aiming", "01 - Aim Toggle Key", KeyCode.K);
            Key("09 - Aiming", "02 - Aim Mode Key", KeyCode.L);
            Key("7 - Mount Attacks", "Third Attack Key", new KeyboardShortcut(KeyCode.N));
            new SkillManager.Skill("Riding");
            var harmony = new Harmony("Ygg.BetterRiding");
            harmony.Patch(AccessTools.Method(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(Patches.CallOwnedPetPatch.Player_Update_Patch), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(Player), "SetLocalPlayer"), postfix: new HarmonyMethod(typeof(Compendium.BetterRidingCompendium), "OnLocalPlayer"));
            harmony.Patch(AccessTools.Method(typeof(Skills), "Awake"), postfix: new HarmonyMethod(typeof(SkillManager.Skill), "AddSkills"));
            harmony.Patch(AccessTools.Method(typeof(Skills), "CheatRaiseSkill"), prefix: new HarmonyMethod(typeof(SkillManager.Skill), "Patch_Skills_CheatRaiseskill"));
            gameObject.AddComponent<Behaviour.BondedDragonMapTracker>();
        }

        /// <summary>A key setting; the compendium page is written again when it changes.</summary>
        void Key<T>(string section, string key, T defaultValue)
        {
            Config.Bind(section, key, defaultValue, "Key of this mount control.").SettingChanged += (sender, args) => Compendium.BetterRidingCompendium.RefreshKnownText(Compendium.BetterRidingCompendium.HelpText);
        }
    }
}

namespace BetterRiding.Patches
{
    public static class CallOwnedPetPatch
    {
        public static class Player_Update_Patch
        {
            /// <summary>Shift+B calls the local player's companions to the player, Shift+F lets them follow, Shift+V makes them stay.</summary>
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !ZInput.GetKey(KeyCode.LeftShift) && !ZInput.GetKey(KeyCode.RightShift)) return;
                if (ZInput.GetKeyDown(KeyCode.B))
                    foreach (Character pet in Companions()) pet.transform.position = __instance.transform.position + __instance.transform.forward;
                if (ZInput.GetKeyDown(KeyCode.F)) Staying.Clear();
                if (ZInput.GetKeyDown(KeyCode.V)) Staying.UnionWith(Companions());
            }

            public static readonly HashSet<Character> Staying = new HashSet<Character>();
            static List<Character> Companions() { return Character.GetAllCharacters().FindAll(c => c.IsTamed() && !c.IsPlayer()); }
        }
    }
}

namespace BetterRiding.Compendium
{
    /// <summary>The mod's page of controls in the player's compendium.</summary>
    public static class BetterRidingCompendium
    {
        public const string HelpText = "<b>Companions</b>\nShift + B - Call your companions\nShift + F - Follow\nShift + V - Stay\n<b>Mount</b>\n<color=#7CFC00>F</color> - Flight\n<color=#7CFC00>Z</color> - Aim\n<color=#7CFC00>X</color> - Aim mode\nV - Third Attack\nMiddle Click - Secondary Attack";
        public static string Text;

        static void OnLocalPlayer() { Unlock(HelpText); }
        public static void Unlock(string body) { Text = body; }
        public static void RefreshKnownText(string body) { if (Text != null) Text = body; }
    }
}

namespace BetterRiding.Behaviour
{
    /// <summary>Keeps the loaded bonded (tamed) dragons for the map, looked up every few frames.</summary>
    public class BondedDragonMapTracker : MonoBehaviour
    {
        public static readonly List<Character> Dragons = new List<Character>();

        private void Update() { if (Time.frameCount % 5 == 0) UpdateLoadedDragons(); }

        private void UpdateLoadedDragons()
        {
            Dragons.Clear();
            foreach (Character character in UnityEngine.Object.FindObjectsOfType<Character>())
                if (character.IsTamed() && character.name.Contains("Dragon")) Dragons.Add(character);
        }
    }
}

namespace SkillManager
{
    /// <summary>A skill the mod adds to the game, under a type made from its name.</summary>
    public class Skill
    {
        public static readonly Dictionary<Skills.SkillType, Skill> skills = new Dictionary<Skills.SkillType, Skill>();
        public string internalSkillName;
        private readonly Skills.SkillDef skillDef;

        public Skill(string englishName)
        {
            internalSkillName = englishName;
            skillDef = new Skills.SkillDef { m_skill = (Skills.SkillType)Math.Abs(englishName.GetStableHashCode()) };
            skills[skillDef.m_skill] = this;
            Localization.instance.AddWord("skill_" + (int)skillDef.m_skill, englishName);
        }

        static void AddSkills(Skills __instance) { foreach (Skill skill in skills.Values) __instance.m_skills.Add(skill.skillDef); }

        /// <summary>The console's raiseskill for the mod's skills, by their internal name.</summary>
        public static bool Patch_Skills_CheatRaiseskill(Skills __instance, string name, float value, Player ___m_player)
        {
            foreach (Skill skill in skills.Values)
            {
                if (!string.Equals(skill.internalSkillName, name, StringComparison.OrdinalIgnoreCase)) continue;
                Skills.Skill raised = __instance.GetSkill(skill.skillDef.m_skill);
                raised.m_level += value;
                ___m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + skill.internalSkillName + ": " + (int)raised.m_level);
                return false;
            }
            return true;
        }
    }
}
