/*
 * Adjusts keybinds of a companion riding mod when it is installed at exactly version 1.0.3. Awake
 * looks the mod up in the chainloader and stores its plugin instance. It then patches that mod's
 * Player.Update postfix with two changes: a prefix that gates the postfix by game context, and a
 * transpiler that moves recall from B to Q. It also prefixes the mod's two compendium text methods
 * so their help text names the keys that are actually configured. Labels fall back to defaults
 * whenever the stored plugin instance is null.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

// Targets exactly Ygg.BetterRiding 1.0.3.
[BepInPlugin("local.profile.keybindcompat", "4P Keybind Compatibility", "1.0.1")]
[BepInDependency("Ygg.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]
public class KeybindCompat : BaseUnityPlugin
{
    static KeybindCompat self;
    /// <summary>
    /// Stays null when the dependency is absent or has the wrong version, so KeyLabel then returns
    /// its fallbacks.
    /// </summary>
    static BaseUnityPlugin riding;
    /// <summary>
    /// Null if Awake returned before patching, which OnDestroy checks.
    /// </summary>
    Harmony harmony;

    void Awake()
    {
        self = this;
        // Soft dependency: when it is missing, nothing is patched and the plugin stays idle.
        if (!Chainloader.PluginInfos.TryGetValue("Ygg.BetterRiding", out var info)) return;
        // Never apply private IL assumptions to a different or renamed dependency.
        if (info.Metadata.Version != new Version(1, 0, 3))
        {
            Logger.LogWarning("Better Riding key correction skipped: only version 1.0.3 is verified.");
            return;
        }
        riding = info.Instance;
        harmony = new Harmony("local.profile.keybindcompat");
        try
        {
            var asm = riding.GetType().Assembly;
            // The true argument makes a missing nested type throw into the catch instead of
            // yielding null.
            var callPatch = asm.GetType("BetterRiding.Patches.CallOwnedPetPatch+Player_Update_Patch", true);
            var recall = AccessTools.Method(callPatch, "Postfix");
            // The transpiler runs while Patch executes, so its exception lands in the catch below.
            harmony.Patch(recall,
                prefix: new HarmonyMethod(typeof(KeybindCompat), nameof(AllowCompanionCommands)),
                transpiler: new HarmonyMethod(typeof(KeybindCompat), nameof(RemapRecall)));

            var compendium = asm.GetType("BetterRiding.Compendium.BetterRidingCompendium", true);
            // Harmony binds the prefix's ref parameter by the name body, so both methods must
            // declare it or Patch throws.
            harmony.Patch(AccessTools.Method(compendium, "Unlock"),
                prefix: new HarmonyMethod(typeof(KeybindCompat), nameof(FixHelpText)));
            harmony.Patch(AccessTools.Method(compendium, "RefreshKnownText"),
                prefix: new HarmonyMethod(typeof(KeybindCompat), nameof(FixHelpText)));
            Logger.LogInfo("Key correction ready: ground recall Shift+Q; existing Shift+F/Shift+V kept; inventory/build/chat contexts excluded; help text reflects configured controls.");
        }
        catch (Exception e)
        {
            // Avoid a half-modified recall sequence if a future patch shape differs.
            harmony.UnpatchSelf();
            Logger.LogError("Key correction could not be applied; original mod left intact: " + e);
        }
    }

    // Prefix for the original Player.Update postfix; returning false skips it.
    public static bool AllowCompanionCommands()
    {
        Player p = Player.m_localPlayer;
        // Any false return suppresses all of the postfix's commands, not only recall.
        if (p == null || p.IsDead() || p.InPlaceMode() || p.IsRiding()) return false;
        if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || Console.IsVisible() ||
            StoreGui.IsVisible() || TextInput.IsVisible()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
        if (ZNet.instance != null && ZNet.instance.InPasswordDialog()) return false;
        // Shift stays allowed so Shift+Q recall reaches the original postfix; Ctrl/Alt do not.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
            Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return false;
        // Returning true lets the postfix run with its remapped recall key.
        return true;
    }

    // Only the recall's hardcoded KeyCode.B becomes KeyCode.Q.
    public static IEnumerable<CodeInstruction> RemapRecall(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        int count = 0, at = -1;
        for (int i = 0; i < code.Count; i++)
        {
            // The i + 2 bound keeps the callee lookup inside the list; a B constant near the end
            // is ignored.
            if (!code[i].LoadsConstant(KeyCode.B) || i + 2 >= code.Count) continue;
            if (code[i + 2].operand is MethodInfo callee &&
                callee.DeclaringType == typeof(ZInput) && callee.Name == "GetKeyDown") { count++; at = i; }
        }
        // Zero or several matches throw, which aborts the whole patch set through the catch in
        // Awake.
        if (count != 1) throw new InvalidOperationException("Expected exactly one hardcoded B recall input; found " + count);
        // The opcode is set to Ldc_I4 because the original load may be a short form that cannot
        // hold the new int operand.
        code[at].opcode = OpCodes.Ldc_I4;
        code[at].operand = (int)KeyCode.Q; // GetKeyDown/ZInput remain vanilla
        return code;
    }

    static string KeyLabel(string section, string key, string fallback)
    {
        // Only reads the dependency's live config; no entry is ever created.
        if (riding == null) return fallback;
        var definition = new ConfigDefinition(section, key);
        if (!riding.Config.ContainsKey(definition)) return fallback;
        object value = riding.Config[definition].BoxedValue;
        if (value is KeyCode code) return code.ToString();
        // For a shortcut such as Shift+U, only the main key U is shown and modifiers are dropped.
        if (value is KeyboardShortcut shortcut) return shortcut.MainKey.ToString();
        return fallback;
    }

    // Replace only the stale recall/control text, preserving its markup and surrounding help.
    public static void FixHelpText(ref string body)
    {
        // Null or empty text passes through unchanged.
        if (string.IsNullOrEmpty(body)) return;
        // Labels come from the dependency's own config entries, with defaults as fallback.
        var flight = KeyLabel("5 - Mount Controls", "Flight Toggle Key (Keyboard)", "U");
        var aim = KeyLabel("09 - Aiming", "01 - Aim Toggle Key", "K");
        var aimMode = KeyLabel("09 - Aiming", "02 - Aim Mode Key", "L");
        var third = KeyLabel("7 - Mount Attacks", "Third Attack Key", "N");
        // These are plain substring replacements, so they only apply where the text matches
        // exactly, spacing and case included.
        body = body
            .Replace("Shift + B", "Shift + Q")
            .Replace("V - Third Attack", third + " - Third Attack")
            .Replace("Middle Click - Secondary Attack", "Your Valheim Secondary Attack key - Secondary Attack");
        // One pass over the three labels, so that a configured key is not replaced again as another's label.
        body = Regex.Replace(body, "<color=#7CFC00>([FZX])</color>", m => "<color=#7CFC00>" + (m.Groups[1].Value == "F" ? flight : m.Groups[1].Value == "Z" ? aim : aimMode) + "</color>");
    }

    void OnDestroy()
    {
        // Removes every patch this instance applied when the plugin is destroyed.
        if (harmony != null) harmony.UnpatchSelf();
    }
}
