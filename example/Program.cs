// The start: does the game's part for the plug-in. It makes the stand-in world, loads the plug-in
// as the loader does, lets the game announce its prefabs, then plays the local player from the
// commands on standard input, one a line, stepping one frame after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FenmeNia.TerrainAdjuster;
using FenmeNia.TerrainAdjuster.Terrain;
using Jotunn.Managers;
using UnityEngine;

// Drives the plug-in without a real game. After the world, the loaded plug-in and the prefab
// announcement, one frame is stepped so that active behaviours get a first Update and LateUpdate
// before any command. Each non-blank input line is then split into words and handed to Run. Run
// matches the first word and the word count against a command, acts on the player or the world,
// and prints its result through Say. When nothing matches, or a number cannot be parsed, Usage is
// printed instead, and a frame is stepped after every non-blank line whether the command worked or
// not.
const string Usage = "usage: craft | give <item> <count> | equip | unequip | list | select <display name> | stand <x> <z> | " +
    "wheel <notches> | place <x> <z> [shift] | workbench <x> <z> | menu open|close | set <Section> <Key> <value> | " +
    "heights <x> <z> | status | quit";

Player player = World.Create();
// Single throws unless the assembly yields exactly one plug-in, so the program stops here rather
// than running without one.
BaseUnityPlugin plugin = Chainloader.Load(typeof(Plugin).Assembly).Single();
PrefabManager.RaiseVanillaPrefabsAvailable();
EngineLoop.Step();
string line;
// Trim lets " quit " end the loop too, but "quit now" reaches Run, matches no case and prints
// Usage.
while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Only spaces separate words and runs of them collapse, so "give  Wood 5" still has three
    // words; a blank line continues before the frame step below, so it costs no frame.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        if (!Run(words)) System.Console.WriteLine(Usage);
    }
    catch (Exception exception) when (exception is FormatException or OverflowException or KeyNotFoundException)
    {
        System.Console.WriteLine(Usage);
    }
    // Stepped even after a failed command, so each command line is exactly one frame.
    EngineLoop.Step();
}
// Destroying the plug-in's object removes every component, and each behaviour that was awoken gets
// OnDestroy.
UnityEngine.Object.Destroy(plugin.gameObject);

bool Run(string[] words)
{
    // Looked up again for each command, so it follows the current inventory; null when no item
    // carries the plug-in's name.
    ItemDrop.ItemData tool = player.GetInventory().GetAllItems().FirstOrDefault(item => item.m_shared.m_name == Plugin.Name);
    switch (words[0])
    {
        case "craft" when words.Length == 1:
            // The recipe test uses the engine's bool conversion, so a missing recipe prints
            // "cannot craft" without calling Craft.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.m_itemData.m_shared.m_name == Plugin.Name);
            Say(recipe && player.Craft(recipe) ? "crafted " + Plugin.Name : "cannot craft " + Plugin.Name);
            return true;
        case "give" when words.Length == 3:
            GameObject prefab = ObjectDB.instance.GetItemPrefab(words[1]);
            if (!prefab) Say("no item " + words[1]);
            else Say("inventory: " + words[1] + " x" + player.GetInventory().AddItem(prefab.GetComponent<ItemDrop>(), int.Parse(words[2])).m_stack);
            return true;
        case "equip" when words.Length == 1:
            if (tool != null) player.EquipItem(tool);
            Say(tool != null ? "equipped " + Plugin.Name : "no " + Plugin.Name + " in the inventory");
            return true;
        case "unequip" when words.Length == 1:
            player.UnequipItem();
            Say("unequipped");
            return true;
        case "list" when words.Length == 1:
            PieceTable table = player.GetBuildTool();
            if (!table) Say("no build tool equipped");
            else for (int i = 0; i < table.m_pieces.Count; i++)
                    Say((i == table.m_selectedPiece ? "* " : "  ") + table.m_pieces[i].GetComponent<Piece>().m_name);
            return true;
        case "select" when words.Length > 1:
            string wanted = string.Join(' ', words.Skip(1));
            // Words after "select" are joined with single spaces, so a display name of several
            // words matches; with no build tool the index is -1 and nothing is selected.
            int index = player.GetBuildTool() ? player.GetBuildTool().m_pieces.FindIndex(p => p.GetComponent<Piece>().m_name == wanted) : -1;
            if (index >= 0) player.SetSelectedPiece(index);
            Say(index >= 0 ? "selected " + wanted : "no entry " + wanted);
            return true;
        case "stand" when words.Length == 3:
            World.Stand(player, Number(words[1]), Number(words[2]));
            Say("standing at " + player.transform.position);
            return true;
        case "wheel" when words.Length == 2:
            Say("the game read from the wheel: " + World.Wheel(int.Parse(words[1])).ToString(CultureInfo.InvariantCulture));
            return true;
        // && binds tighter than ||, so this accepts three words, or four words whose last is
        // "shift"; the shift flag is then just the count of four.
        case "place" when words.Length == 3 || words.Length == 4 && words[3] == "shift":
            World.Place(player, Number(words[1]), Number(words[2]), words.Length == 4);
            return true;
        case "workbench" when words.Length == 3:
            var at = new Vector3(Number(words[1]), 0f, Number(words[2]));
            // The ground height under the point replaces the zero y before the prefab is placed.
            Heightmap.GetHeight(at, out at.y);
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), at, Quaternion.identity);
            Say("workbench built at " + at);
            return true;
        case "menu" when words.Length == 2 && (words[1] == "open" || words[1] == "close"):
            InventoryGui.m_open = words[1] == "open";
            Say("inventory " + (InventoryGui.m_open ? "open" : "closed"));
            return true;
        case "set" when words.Length == 4:
            // The text is converted to the entry's type, and the echo reads the value back, so it
            // shows what the entry actually holds.
            plugin.Config[words[1], words[2]].SetSerializedValue(words[3]);
            Say(words[1] + "." + words[2] + " = " + plugin.Config[words[1], words[2]].GetSerializedValue());
            return true;
        case "heights" when words.Length == 3:
            float x = Number(words[1]), z = Number(words[2]);
            // Prints a 5 by 5 grid of one-metre steps: rows run from z+2 at the top down to z-2,
            // and columns from x-2 to x+2. For "heights 10 20" the top row samples z = 22 at x = 8
            // to 12. Each cell is padded to six characters and shows "-" where GetHeight finds no
            // ground.
            for (int dz = 2; dz >= -2; dz--)
                Say(string.Join(" ", Enumerable.Range(-2, 5).Select(dx =>
                {
                    bool ground = Heightmap.GetHeight(new Vector3(x + dx, 0f, z + dz), out float height);
                    return (ground ? height.ToString("F2", CultureInfo.InvariantCulture) : "-").PadLeft(6);
                })));
            return true;
        case "status" when words.Length == 1:
            Say("radius " + TerrainBrush.EffectiveRadius.ToString(CultureInfo.InvariantCulture) + "m; stamina " +
                player.m_stamina.ToString(CultureInfo.InvariantCulture) + "; durability " +
                (player.RightItem == null ? "-" : player.RightItem.m_durability.ToString(CultureInfo.InvariantCulture)) +
                "; speed " + player.GetRunSpeed().ToString(CultureInfo.InvariantCulture) + "; ring " + RingSize());
            Say("inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack)));
            return true;
    }
    return false;
}

// Reports the start size of the first live particle on the first horizontal-billboard renderer
// under the placement ghost; it gives "-" when there is no ghost, no such renderer or no particle.
string RingSize()
{
    GameObject ghost = player.GetPlacementGhost();
    ParticleSystemRenderer ring = ghost ? ghost.GetComponentsInChildren<ParticleSystemRenderer>()
        .FirstOrDefault(r => r.renderMode == ParticleSystemRenderMode.HorizontalBillboard) : null;
    var particles = new ParticleSystem.Particle[1];
    return ring && ring.GetComponent<ParticleSystem>().GetParticles(particles) == 1
        ? particles[0].startSize.ToString(CultureInfo.InvariantCulture) + "m" : "-";
}

// Invariant culture makes "1.5" parse the same on any locale; a comma counts as a thousands
// separator, so "1,5" gives 15.
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

void Say(string text) => System.Console.WriteLine(text);
