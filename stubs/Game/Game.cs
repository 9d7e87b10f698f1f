/*
 * Stand-in for the game's own types (global namespace): only the members that src/, the host and
 * the Quick Stack stand-in call, each doing its plain work. Moves add to the destination before
 * they remove from the source, and the methods that the plugin rewrites read their item lists only
 * through m_inventory or GetAllItems() and change them only through other methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("QuickStackStore")]

public struct Vector2i {
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new();
    public class ItemData {
        public class SharedData { public string m_name; public int m_maxStackSize = 1; public Sprite m_icon; }
        public SharedData m_shared = new();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Sprite GetIcon() => m_shared.m_icon;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

/// <summary>A binary package, read back from the start after SetPos(0).</summary>
public sealed class ZPackage {
    readonly MemoryStream stream = new();
    public void Write(int v) => new BinaryWriter(stream).Write(v);
    public void Write(string v) => new BinaryWriter(stream).Write(v);
    public int ReadInt() => new BinaryReader(stream).ReadInt32();
    public string ReadString() => new BinaryReader(stream).ReadString();
    public void SetPos(int pos) => stream.Position = pos;
}

public class Inventory {
    internal List<ItemDrop.ItemData> m_inventory = new();
    readonly int m_width, m_height;
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);

    /// <summary>The first cell without an item, scanning rows from the top or from the bottom.</summary>
    public Vector2i FindEmptySlot(bool topFirst) {
        if (topFirst) {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new(x, y);
        } else {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new(x, y);
        }
        return new(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name) {
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize) return i;
        return null;
    }

    public int FindFreeStackSpace(string name) {
        int space = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name) space += i.m_shared.m_maxStackSize - i.m_stack;
        return space;
    }

    /// <summary>A pickup, taking the item itself: tops up free stacks of the same item, then puts
    /// the rest in an empty slot; false, with nothing changed, where there is not room for all.</summary>
    public bool AddItem(ItemDrop.ItemData item) {
        string name = item.m_shared.m_name;
        if (FindFreeStackSpace(name) < item.m_stack && FindEmptySlot(true).x < 0) return false;
        for (ItemDrop.ItemData s; item.m_stack > 0 && (s = FindFreeStackItem(name)) != null;) {
            int n = Math.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += n;
            item.m_stack -= n;
        }
        if (item.m_stack > 0) {
            item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        return true;
    }

    /// <summary>Puts amount of the item into a free cell, or with allowMerge tops up the same item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge) {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var old = GetItemAt(x, y);
        if (old == null) {
            var copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new(x, y);
            m_inventory.Add(copy);
            return true;
        }
        if (!allowMerge || old.m_shared.m_name != item.m_shared.m_name || old.m_stack + amount > old.m_shared.m_maxStackSize) return false;
        old.m_stack += amount;
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    public void RemoveItem(ItemDrop.ItemData item, int amount) {
        if (amount < item.m_stack) item.m_stack -= amount;
        else m_inventory.Remove(item);
    }

    /// <summary>Each item goes to its own cell where it can, else in as a pickup.</summary>
    public void MoveAll(Inventory from) {
        foreach (var item in from.m_inventory.ToList())
            if (!MoveItemToThis(from, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) MoveItemToThis(from, item);
    }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item) {
        if (!AddItem(item.Clone())) return false;
        from.RemoveItem(item, item.m_stack);
        return true;
    }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y) {
        if (!AddItem(item, amount, x, y, true)) return false;
        from.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves in every item of from that this inventory already holds; returns how many.</summary>
    public int StackAll(Inventory from) {
        int moved = 0;
        foreach (var item in from.m_inventory.ToList())
            if (ContainsItemByName(item.m_shared.m_name) && MoveItemToThis(from, item)) moved++;
        return moved;
    }

    public void Save(ZPackage pkg) {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory) {
            pkg.Write(i.m_dropPrefab.name);
            pkg.Write(i.m_stack);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg) => Load(pkg, true);

    /// <summary>Puts each saved item back at its saved cell, after emptying the inventory when clear is set.</summary>
    public void Load(ZPackage pkg, bool clear) {
        if (clear) m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) {
            var item = ObjectDB.instance.CreateItem(pkg.ReadString(), pkg.ReadInt());
            AddItem(item, new Vector2i(pkg.ReadInt(), pkg.ReadInt()));
        }
    }
}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
    public ItemDrop.ItemData CreateItem(string name, int stack) {
        var prefab = GetItemPrefab(name);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return item;
    }
}

public class ZDO {
    readonly Dictionary<string, string> strings = new();
    public string GetString(string key, string defaultValue) => strings.TryGetValue(key, out var v) ? v : defaultValue;
    public void Set(string key, string value) => strings[key] = value;
}

public class ZNetView : MonoBehaviour {
    public ZDO m_zdo = new();
    public bool m_owner = true;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_owner;
}

public class Container : MonoBehaviour {
    public Inventory m_inventory;
    public ZNetView m_nview;
    void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(8, 4);
    }
    /// <summary>When granted, the container's items go into the local player's inventory.</summary>
    public void RPC_TakeAllResponse(long uid, bool granted) {
        if (granted) Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }
}

public class TombStone : MonoBehaviour {
    public long m_owner;
    public bool IsOwner() => Player.m_localPlayer && m_owner == Player.m_localPlayer.m_playerID;
}

public class MessageHud {
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour {
    public static Player m_localPlayer;
    public long m_playerID = 1;
    public Dictionary<string, string> m_customData = new();
    readonly Inventory m_inventory = new(8, 4);
    public Inventory GetInventory() => m_inventory;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine(msg);
}

public class Chat : MonoBehaviour {
    public static Chat instance;
    public bool m_focus;
    void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public class InventoryGrid : MonoBehaviour {
    public Inventory m_inventory;
    /// <summary>One element a cell, row by row.</summary>
    public List<Component> m_elements = new();
    public Component m_hovered;
    public Inventory GetInventory() => m_inventory;
    public Vector2i GetElementPos(Component element) {
        int i = m_elements.IndexOf(element), w = m_inventory.GetWidth();
        return i < 0 ? new(-1, -1) : new(i % w, i / w);
    }
    public Component GetHoveredElement() => m_hovered;

    /// <summary>Onto a free cell or the same item it moves; onto a different item the two swap.</summary>
    public bool DropItem(Inventory from, ItemDrop.ItemData item, int amount, Vector2i pos) {
        var old = m_inventory.GetItemAt(pos.x, pos.y);
        if (old == item) return true;
        if (old == null || old.m_shared.m_name == item.m_shared.m_name) return m_inventory.MoveItemToThis(from, item, amount, pos.x, pos.y);
        var src = item.m_gridPos;
        m_inventory.RemoveItem(old, old.m_stack);
        from.RemoveItem(item, item.m_stack);
        return m_inventory.AddItem(item, item.m_stack, pos.x, pos.y, true) & from.AddItem(old, old.m_stack, src.x, src.y, true);
    }

    /// <summary>Makes an element for each cell that has none yet.</summary>
    public void UpdateGui() {
        while (m_elements.Count < m_inventory.GetWidth() * m_inventory.GetHeight()) {
            var element = new GameObject("element", typeof(RectTransform)).transform;
            element.SetParent(transform, false);
            m_elements.Add(element);
        }
    }
}

public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public Container m_currentContainer;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.gameObject.activeSelf;

    /// <summary>Opens the player's inventory, beside the container where one is given.</summary>
    public void Show(Container container) {
        gameObject.SetActive(true);
        m_currentContainer = container;
        m_containerGrid.gameObject.SetActive(container);
        if (container) m_containerGrid.m_inventory = container.m_inventory;
    }

    public void Hide() {
        gameObject.SetActive(false);
        m_currentContainer = null;
        m_dragItem = null;
    }

    /// <summary>Drops a dragged item here, or with move sends the item to the other open inventory,
    /// or picks the item up.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, bool move) {
        if (m_dragItem != null) {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragItem.m_stack, pos)) m_dragItem = null;
        } else if (item != null && move) {
            var other = grid == m_playerGrid ? m_currentContainer?.m_inventory : m_playerGrid.m_inventory;
            other?.MoveItemToThis(grid.m_inventory, item);
        } else if (item != null) {
            m_dragItem = item;
            m_dragInventory = grid.m_inventory;
        }
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }

    /// <summary>The dragged item is dropped out of the inventory.</summary>
    public void OnDropOutside() {
        m_dragInventory.RemoveItem(m_dragItem, m_dragItem.m_stack);
        m_dragItem = null;
    }

    public void OnReleasedItem() => m_dragItem = null;
}
