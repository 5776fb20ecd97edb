// Stand-in for Valheim's user interface and input: HUD, crafting, map, menus, console, chat, messages, text and keys.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class ZInput
{
    /// <summary>Which device the player used last: gamepad, touch, or keyboard and mouse when neither.</summary>
    public static bool m_gamepadActive, m_touchActive;
    public static bool IsGamepadActive() { return m_gamepadActive; }
    public static bool IsTouchActive() { return m_touchActive; }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private GameObject[] m_requirementItems = new GameObject[0];
    private void Awake() { instance = this; }

    /// <summary>Shows one requirement row for each resource of the selected piece and one for its station.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        foreach (GameObject row in m_requirementItems) row.SetActive(false);
        if (piece == null) return;
        for (int i = 0; i < piece.m_resources.Length; i++) m_requirementItems[i].SetActive(true);
        if (piece.m_craftingStation != null) m_requirementItems[piece.m_resources.Length].SetActive(true);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>Crafts the selected recipe, or upgrades the selected item, paying its requirements.</summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.NoCostCheat() && !player.HaveRequirements(m_craftRecipe, false, quality)) return;
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else
        {
            ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
            item.m_stack = m_craftRecipe.m_amount;
            item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            player.GetInventory().AddItem(item);
        }
        if (player.NoCostCheat()) return;
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
            if (requirement.m_resItem != null) player.GetInventory().RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_open;
    private readonly bool[] m_explored = new bool[2048 * 2048];
    private void Awake() { instance = this; }
    public static bool IsOpen() { return instance != null && instance.m_open; }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; }
    public List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData closest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float d = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (d < best) { best = d; closest = pin; }
        }
        return closest;
    }
    /// <summary>The open map shows the world from above, one screen unit a metre: (x, y) on screen is (x, 0, y).</summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) { return new Vector3(mousePos.x, 0f, mousePos.y); }
    private void Update() { if (m_open && Input.GetKeyDown(KeyCode.Mouse0)) OnMapLeftClick(); }
    /// <summary>A click on the map crosses a pin out or in.</summary>
    private void OnMapLeftClick()
    {
        // The click point comes from a fixed one-metre-per-unit mapping here, whereas Valheim's
        // map converts the mouse position through its current zoom and pan.
        PinData pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), 5f);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>Marks a pixel of the map explored; true when it was not before.</summary>
    public bool Explore(int x, int y)
    {
        if (m_explored[x + y * 2048]) return false;
        m_explored[x + y * 2048] = true;
        return true;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public bool IsVisible() { return m_visible; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    public bool HasFocus() { return m_focused; }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    public readonly List<string> m_chatBuffer = new List<string>();
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[Console] " + text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    private void Awake() { instance = this; }
    /// <summary>
    /// Only records the text and ignores type, amount and icon, whereas Valheim's MessageHud shows
    /// the message on screen at the place the type picks.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { m_messages.Add(text); }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public static Localization instance { get { return m_instance ?? (m_instance = new Localization()); } }
    public void AddWord(string key, string text) { m_translations[key] = text; }

    /// <summary>Replaces each $token with its translation; an unknown token shows as [token].</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => { string word; return m_translations.TryGetValue(m.Groups[1].Value, out word) ? word : "[" + m.Groups[1].Value + "]"; });
    }
}
