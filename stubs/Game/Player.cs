// Stand-in for the game's characters, the local player with inventory, equipment, piece placement
// and its ghost, status-effect speed, and the input, menu and HUD state that the host sets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class SEMan
{
    private readonly Character m_character;
    public SEMan(Character character) => m_character = character;

    /// <summary>
    /// The stand-in world has no status effects, so the speed passes unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed) { }
}

public class Character : MonoBehaviour
{
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    public bool m_teleporting;
    private readonly SEMan m_seman;

    public Character() => m_seman = new SEMan(this);
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;

    public float GetRunSpeed()
    {
        float speed = m_runSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        return speed;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public ItemDrop.ItemData AddItem(ItemDrop prefab, int amount)
    {
        // Merges the whole amount into the first stack of a stackable item, with no cap at
        // m_maxStackSize and no slot limit. The game's inventory fills a fixed grid and splits
        // stacks at their maximum size.
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(item =>
            item.m_shared.m_name == prefab.m_itemData.m_shared.m_name && item.m_shared.m_maxStackSize > 1);
        if (stack != null)
        {
            stack.m_stack += amount;
            return stack;
        }
        ItemDrop.ItemData added = prefab.m_itemData.Clone();
        added.m_stack = amount;
        added.m_durability = added.m_shared.m_maxDurability;
        added.m_dropPrefab = prefab.gameObject;
        m_inventory.Add(added);
        return added;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public bool HaveRequirements(Piece.Requirement[] resources) =>
        resources.All(resource => CountItems(resource.m_resItem.m_itemData.m_shared.m_name) >= resource.m_amount);

    public void ConsumeResources(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement resource in resources) RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public Vector3 m_aimPoint;
    public bool m_placeRequested;
    private readonly Inventory m_inventory = new();
    private GameObject m_placementGhost;
    private GameObject m_ghostSource;

    public ItemDrop.ItemData RightItem { get; private set; }
    public Inventory GetInventory() => m_inventory;
    public GameObject GetPlacementGhost() => m_placementGhost;
    public PieceTable GetBuildTool() => RightItem?.m_shared.m_buildPieces;

    public Piece GetSelectedPiece()
    {
        PieceTable table = GetBuildTool();
        return table ? table.GetSelectedPiece() : null;
    }

    public void SetSelectedPiece(int index) => GetBuildTool().m_selectedPiece = index;
    public void EquipItem(ItemDrop.ItemData item) => RightItem = m_inventory.GetAllItems().Contains(item) ? item : RightItem;
    public void UnequipItem() => RightItem = null;
    public static bool IsPlacementGhost(GameObject obj) => m_localPlayer && obj && m_localPlayer.m_placementGhost == obj;

    /// <summary>
    /// Crafts by the recipe: its resources are taken and the item put into the inventory.
    /// </summary>
    public bool Craft(Recipe recipe)
    {
        if (!m_inventory.HaveRequirements(recipe.m_resources)) return false;
        m_inventory.ConsumeResources(recipe.m_resources);
        m_inventory.AddItem(recipe.m_item, recipe.m_amount);
        return true;
    }

    private void Update() => UpdatePlacement(true);

    /// <summary>
    /// Keeps the ghost of the selected piece at the aim point and, when asked, places the piece:
    /// a ground piece at the standing height (Shift: the aimed height, where the piece allows it).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput)
    {
        Piece piece = GetSelectedPiece();
        UpdatePlacementGhost(piece);
        if (!takeInput || !m_placeRequested) return;
        m_placeRequested = false;
        if (!piece) return;
        Vector3 point = m_aimPoint;
        Heightmap.GetHeight(point, out point.y);
        if (piece.m_groundPiece && !(piece.m_allowAltGroundPlacement && ZInput.GetKey(KeyCode.LeftShift))) point.y = transform.position.y;
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, point))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Requires a " + piece.m_craftingStation.m_name + " nearby");
            return;
        }
        if (!m_inventory.HaveRequirements(piece.m_resources))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        float stamina = RightItem.m_shared.m_attack.m_attackStamina;
        if (m_stamina < stamina)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Not enough stamina");
            return;
        }
        m_inventory.ConsumeResources(piece.m_resources);
        m_stamina -= stamina;
        if (RightItem.m_shared.m_useDurability) RightItem.m_durability -= RightItem.m_shared.m_useDurabilityDrain;
        Instantiate(piece.gameObject, point, Quaternion.identity);
    }

    private void UpdatePlacementGhost(Piece piece)
    {
        if (m_placementGhost && (!piece || m_ghostSource != piece.gameObject))
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (piece && !m_placementGhost)
        {
            TerrainOp.m_forceDisableTerrainOps = true;
            try { m_placementGhost = Instantiate(piece.gameObject, m_aimPoint, Quaternion.identity); }
            finally { TerrainOp.m_forceDisableTerrainOps = false; }
            m_ghostSource = piece.gameObject;
        }
        if (m_placementGhost) m_placementGhost.transform.position = m_aimPoint;
    }
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> held = new();
    public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Mouse.current.scroll.ReadValue().y;
}

public static class Console { public static bool m_open; public static bool IsVisible() => m_open; }
public static class InventoryGui { public static bool m_open; public static bool IsVisible() => m_open; }
public static class Menu { public static bool m_open; public static bool IsVisible() => m_open; }
public static class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }
public static class TextInput { public static bool m_open; public static bool IsVisible() => m_open; }
public static class Hud { public static bool m_open; public static bool IsPieceSelectionVisible() => m_open; }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Only the text reaches standard output, and type, amount, icon and the flags are ignored.
    /// Nothing is drawn, whereas the game shows the message on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyOnly = false, bool forceShow = false) =>
        System.Console.WriteLine("[HUD] " + text);
}
