// Stand-in for the game's world as the host makes it: one terrain, the vanilla prefabs (Stone, the
// Hoe with its build menu, the workbench), ZNetScene, ObjectDB, the HUD and the local player.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

public static class World
{
    /// <summary>
    /// Destroys the previous world and its input and menu state, then makes a new one.
    /// </summary>
    public static Player Create()
    {
        EngineLoop.Reset();
        TerrainOp.m_forceDisableTerrainOps = false;
        // Assigning the device type works only in this host. In Unity,
        // SystemInfo.graphicsDeviceType is read-only.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        // Writing the scroll control's value has no counterpart in the Unity Input System, whose
        // control values can only be read.
        Mouse.current.scroll.value = default;
        foreach (KeyCode key in System.Enum.GetValues<KeyCode>()) ZInput.SetKey(key, false);
        Console.m_open = InventoryGui.m_open = Menu.m_open = Minimap.m_open = TextInput.m_open = Hud.m_open = false;
        Chat.instance = null;

        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);
        ItemDrop stone = Prefab<ItemDrop>(prefabs, "Stone");
        stone.m_itemData.m_shared.m_name = "Stone";
        stone.m_itemData.m_shared.m_maxStackSize = 50;

        var atlas = new Texture2D(128, 64, TextureFormat.RGBA32, false) { name = "hoe_icons" };
        var pixels = new Color[128 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i % 128 < 64 ? new Color(.5f, .35f, .2f) : new Color(.3f, .6f, .25f);
        atlas.SetPixels(pixels);

        Piece raise = Prefab<Piece>(prefabs, "raise_v2");
        raise.m_name = "Raise ground";
        raise.m_groundPiece = true;
        raise.m_icon = Sprite.Create(atlas, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64f);
        raise.m_resources = new[] { new Piece.Requirement { m_resItem = stone, m_amount = 2 } };
        raise.gameObject.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_raise = true };

        Piece level = Prefab<Piece>(prefabs, "mud_road_v2");
        level.m_name = "Level ground";
        level.m_groundPiece = true;
        level.m_icon = Sprite.Create(atlas, new Rect(64, 0, 64, 64), new Vector2(.5f, .5f), 64f);
        level.gameObject.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = true, m_smooth = true, m_square = false };
        var ghostOnly = new GameObject("_GhostOnly");
        ghostOnly.transform.parent = level.transform;
        Particles(ghostOnly, "ring", ParticleSystemRenderMode.HorizontalBillboard);
        Particles(ghostOnly, "dust", ParticleSystemRenderMode.Billboard);

        Piece legacy = Prefab<Piece>(prefabs, "level_legacy");
        legacy.m_name = "Level ground (legacy)";
        legacy.m_groundPiece = true;
        TerrainModifier modifier = legacy.gameObject.AddComponent<TerrainModifier>();
        modifier.m_level = modifier.m_playerModifiction = true;

        PieceTable hoeMenu = Prefab<PieceTable>(prefabs, "_HoePieceTable");
        hoeMenu.m_pieces = new List<GameObject> { raise.gameObject, level.gameObject, legacy.gameObject };
        hoeMenu.m_categories.Add(Piece.PieceCategory.Misc);
        hoeMenu.m_categoryLabels.Add("Misc");
        ItemDrop hoe = Prefab<ItemDrop>(prefabs, "Hoe");
        ItemDrop.ItemData.SharedData shared = hoe.m_itemData.m_shared;
        shared.m_name = "Hoe";
        shared.m_buildPieces = hoeMenu;
        shared.m_attack.m_attackStamina = 5f;
        shared.m_useDurability = true;
        shared.m_useDurabilityDrain = 1f;

        CraftingStation workbench = Prefab<CraftingStation>(prefabs, "piece_workbench");
        workbench.m_name = "Workbench";
        workbench.gameObject.AddComponent<Piece>().m_name = "Workbench";

        Active<ZNetScene>("_ZNetScene").m_prefabs = new List<GameObject>
            { stone.gameObject, hoe.gameObject, workbench.gameObject, raise.gameObject, level.gameObject, legacy.gameObject };
        Active<ObjectDB>("_ObjectDB", db =>
        {
            db.m_items = new List<GameObject> { stone.gameObject, hoe.gameObject };
            db.m_terrainOps = new List<TerrainOp> { raise.GetComponent<TerrainOp>(), level.GetComponent<TerrainOp>() };
        });
        Active<MessageHud>("_Hud");
        Active<Heightmap>("Terrain", heightmap =>
        {
            heightmap.gameObject.AddComponent<ZNetView>();
            heightmap.gameObject.AddComponent<TerrainComp>();
        });
        Player player = Active<Player>("Player");
        Player.m_localPlayer = player;
        Stand(player, 0f, 0f);
        return player;
    }

    /// <summary>
    /// Puts the player on the ground at (x, z).
    /// </summary>
    public static void Stand(Player player, float x, float z)
    {
        var point = new Vector3(x, 0f, z);
        Heightmap.GetHeight(point, out point.y);
        player.transform.position = point;
        player.m_aimPoint = point;
    }

    /// <summary>
    /// Holds Ctrl (or not) and turns the wheel, one frame a notch; returns what the game read from it.
    /// </summary>
    public static float Wheel(int notches, bool ctrl = true)
    {
        float read = 0f;
        ZInput.SetKey(KeyCode.LeftControl, ctrl);
        for (int i = 0; i < System.Math.Abs(notches); i++)
        {
            Mouse.current.scroll.value = new Vector2(0f, System.Math.Sign(notches) * 120f);
            EngineLoop.Step();
            read += ZInput.GetMouseScrollWheel();
        }
        Mouse.current.scroll.value = default;
        ZInput.SetKey(KeyCode.LeftControl, false);
        return read;
    }

    /// <summary>
    /// Aims at (x, z) and places the selected piece in one frame, Shift held if asked.
    /// </summary>
    public static void Place(Player player, float x, float z, bool shift)
    {
        player.m_aimPoint = new Vector3(x, 0f, z);
        player.m_placeRequested = true;
        ZInput.SetKey(KeyCode.LeftShift, shift);
        EngineLoop.Step();
        ZInput.SetKey(KeyCode.LeftShift, false);
    }

    private static T Prefab<T>(GameObject container, string name) where T : Component
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = container.transform;
        return prefab.AddComponent<T>();
    }

    private static T Active<T>(string name, System.Action<T> setUp = null) where T : Component
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        T component = gameObject.AddComponent<T>();
        setUp?.Invoke(component);
        gameObject.SetActive(true);
        return component;
    }

    private static void Particles(GameObject parent, string name, ParticleSystemRenderMode mode)
    {
        var holder = new GameObject(name);
        holder.transform.parent = parent.transform;
        ParticleSystem.MainModule main = holder.AddComponent<ParticleSystem>().main;
        main.startSize = 4f;
        main.maxParticles = 1;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystemRenderer renderer = holder.AddComponent<ParticleSystemRenderer>();
        renderer.renderMode = mode;
        renderer.sharedMaterial = new Material { mainTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name } };
    }
}
