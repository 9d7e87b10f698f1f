/*
 * Stand-in for the game and its loader, as a console program: it makes the local player, the
 * inventory GUI and a few item prefabs, loads SlotAnchor.dll through the loader stand-in, then
 * turns one typed command a line into the player's action. Each line is one frame: the action,
 * then every plugin's Update, then UpdateGui of the grids that are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using QuickStackStore;
using UnityEngine;

/// <summary>
/// Host builds the scene in its constructor in a set order: it clears the static PluginInfos
/// registry so that a new Host starts with no plugins registered, creates the ObjectDB and its
/// prefabs before any item is made, and sets up the player and both grids before the plugins load
/// and get Start. Run dispatches on the first word of a line, and runs the Quick Stack commands
/// only when that plugin's GUID is registered. Show and Cell print the grids, reading the
/// SlotAnchorOverlay child of each cell's element, and Dispose sends OnDestroy to every loaded
/// plugin.
/// </summary>
public sealed class Host : IDisposable {
    readonly List<BaseUnityPlugin> plugins = new();
    public readonly Player Player;
    public readonly InventoryGui Gui;
    public readonly Chat Chat;
    public readonly Dictionary<string, Container> Containers = new();

    /// <summary>--qss VERSION loads the Quick Stack stand-in first, registered under that version.</summary>
    public Host(params string[] args) {
        Chainloader.PluginInfos.Clear();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (var (name, stack) in new[] { ("Wood", 50), ("Stone", 50), ("Resin", 100), ("Sword", 1) }) {
            var prefab = new GameObject(name, typeof(ItemDrop));
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = stack;
            shared.m_icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
            shared.m_icon.name = name;
            db.m_items.Add(prefab);
        }
        Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Chat = new GameObject("Chat").AddComponent<Chat>();
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Gui.m_playerGrid = Grid("PlayerGrid");
        Gui.m_playerGrid.m_inventory = Player.GetInventory();
        Gui.m_containerGrid = Grid("ContainerGrid");
        Gui.Hide();
        var manager = new GameObject("BepInEx_Manager");
        if (Array.IndexOf(args, "--qss") is var i and >= 0) {
            plugins.AddRange(Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "QuickStackStore.dll"), manager));
            var qss = Chainloader.PluginInfos[SlotAnchor.Plugin.QssId];
            qss.Metadata = new BepInPlugin(qss.Metadata.GUID, qss.Metadata.Name, args[i + 1]);
        }
        plugins.AddRange(Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "SlotAnchor.dll"), manager));
        foreach (var p in plugins) p.SendMessage("Start");
        Containers["chest"] = MakeContainer("chest", true);
        Containers["remote"] = MakeContainer("remote", false);
    }

    InventoryGrid Grid(string name) {
        var grid = new GameObject(name, typeof(RectTransform)).AddComponent<InventoryGrid>();
        grid.transform.SetParent(Gui.transform, false);
        return grid;
    }

    /// <summary>The view goes on first, so that the container's Awake finds it.</summary>
    static Container MakeContainer(string name, bool owner, params Type[] parts) {
        var go = new GameObject(name, parts);
        go.AddComponent<ZNetView>().m_owner = owner;
        return go.AddComponent<Container>();
    }

    Inventory Open => Gui.m_currentContainer ? Gui.m_currentContainer.m_inventory : null;
    InventoryGrid GridOf(string which) => which == "chest" ? Gui.m_containerGrid : Gui.m_playerGrid;
    Inventory InventoryOf(string which) => which == "chest" ? Open : Player.GetInventory();

    /// <summary>Runs one command line as one frame.</summary>
    public void Run(string line) {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a.FirstOrDefault()) {
            case null: break;
            case "give": InventoryOf(a.Length > 3 ? a[3] : "player").AddItem(ObjectDB.instance.CreateItem(a[1], int.Parse(a[2]))); break;
            case "show": Show(); break;
            case "inv": Gui.Show(null); break;
            case "open": Gui.Show(Containers[a[1]]); break;
            case "close": Gui.Hide(); break;
            case "hover":
                Gui.m_playerGrid.m_hovered = Gui.m_containerGrid.m_hovered = null;
                GridOf(a[1]).m_hovered = GridOf(a[1]).m_elements.ElementAtOrDefault(int.Parse(a[3]) * InventoryOf(a[1]).GetWidth() + int.Parse(a[2]));
                break;
            case "press": Input.Down.Add(Enum.Parse<KeyCode>(a[1])); break;
            case "chat": Chat.m_focus = a[1] == "on"; break;
            case "put":
                if (!InventoryOf(a[1]).AddItem(ObjectDB.instance.CreateItem(a[4], int.Parse(a[5])), int.Parse(a[5]), int.Parse(a[2]), int.Parse(a[3]), true))
                    Console.WriteLine("put refused");
                break;
            case "click" or "move":
                var pos = new Vector2i(int.Parse(a[2]), int.Parse(a[3]));
                Gui.OnSelectedItem(GridOf(a[1]), InventoryOf(a[1]).GetItemAt(pos.x, pos.y), pos, a[0] == "move");
                break;
            case "takeall": Gui.m_currentContainer.RPC_TakeAllResponse(Player.m_playerID, true); break;
            case "stackall": Console.WriteLine("stacked " + Open.StackAll(Player.GetInventory())); break;
            case "relog":
                var pkg = new ZPackage();
                Player.GetInventory().Save(pkg);
                pkg.SetPos(0);
                Player.GetInventory().Load(pkg);
                break;
            case "die":
                var grave = Containers["grave"] = MakeContainer("grave", true, typeof(TombStone));
                grave.GetComponent<TombStone>().m_owner = Player.m_playerID;
                grave.m_inventory.MoveAll(Player.GetInventory());
                break;
            case "sort" or "quickstack" or "restock" or "storeall" or "takeallqss" or "trash" when !Chainloader.PluginInfos.ContainsKey(SlotAnchor.Plugin.QssId):
                Console.WriteLine("Quick Stack is not installed");
                break;
            case "sort": SortModule.SortInternal(InventoryOf(a[1]), false, a[1] == "player" ? Player : null); break;
            case "quickstack": QuickStackModule.DoQuickStack(Player, new() { Gui.m_currentContainer }, true); break;
            case "restock": RestockModule.DoRestock(Player, new() { Gui.m_currentContainer }); break;
            case "storeall": StoreTakeAllModule.MoveAllItemsInOrder(Player.GetInventory(), Open); break;
            case "takeallqss": StoreTakeAllModule.MoveAllItemsInOrder(Open, Player.GetInventory()); break;
            case "trash": TrashModule.QuickTrash(Player.GetInventory(), new[] { a[1] }); break;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
        foreach (var p in plugins) p.SendMessage("Update");
        Input.Down.Clear();
        foreach (var grid in new[] { Gui.m_playerGrid, Gui.m_containerGrid })
            if (grid.gameObject.activeInHierarchy) grid.UpdateGui();
    }

    /// <summary>Each shown grid row by row: a cell's item and stack, "#" where its lock overlay is
    /// shown and the ghost's sprite in brackets where that is shown.</summary>
    void Show() {
        foreach (var name in new[] { "player", "chest" }) {
            var inv = InventoryOf(name);
            if (inv == null) continue;
            Console.WriteLine(name + ":");
            for (int y = 0; y < inv.GetHeight(); y++)
                Console.WriteLine(string.Join("|", Enumerable.Range(0, inv.GetWidth()).Select(x => Cell(GridOf(name), inv, x, y).PadRight(10))).TrimEnd());
        }
    }

    static string Cell(InventoryGrid grid, Inventory inv, int x, int y) {
        var item = inv.GetItemAt(x, y);
        string text = item == null ? "." : item.m_dropPrefab.name + " " + item.m_stack;
        var overlay = grid.m_elements.Count > 0 ? grid.m_elements[y * inv.GetWidth() + x].transform.Find("SlotAnchorOverlay") : null;
        if (!overlay || !overlay.gameObject.activeSelf) return text;
        var ghost = overlay.Find("Ghost");
        return "#" + (ghost.gameObject.activeSelf ? "(" + ghost.GetComponent<UnityEngine.UI.Image>().sprite?.name + ")" : text);
    }

    public void Dispose() {
        foreach (var p in plugins) p.SendMessage("OnDestroy");
    }

    static void Main(string[] args) {
        using var host = new Host(args);
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) host.Run(line);
    }
}
