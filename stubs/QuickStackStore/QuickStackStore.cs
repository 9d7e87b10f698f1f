/*
 * Stand-in for the Quick Stack mod that Slot Anchor integrates with as a soft dependency: a plugin
 * under its GUID and only the methods that src/ patches, written from those patches. Each reads the
 * inventory lists through m_inventory or GetAllItems() and changes them only through Inventory's
 * methods.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace QuickStackStore;

[BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack", "1.4.16")]
public sealed class Plugin : BaseUnityPlugin { }

public static class SortModule {
    /// <summary>Sorts the items by name into the allowed cells, in their order.</summary>
    public static void SortInternal(Inventory inventory, bool sortHotbar, Player player) {
        var slots = GetAllowedSlots(inventory, sortHotbar, player);
        var items = inventory.GetAllItems().Where(i => ShouldSortItem(i, player, inventory.GetHeight(), inventory.GetWidth(), sortHotbar)).OrderBy(i => i.m_shared.m_name).ToList();
        foreach (var item in items) inventory.RemoveItem(item, item.m_stack);
        for (int k = 0; k < items.Count; k++) inventory.AddItem(items[k], slots[k]);
    }

    /// <summary>The cells that a sort may fill: all but those of the items it keeps in place.</summary>
    public static List<Vector2i> GetAllowedSlots(Inventory inventory, bool sortHotbar, Player player) {
        var kept = inventory.GetAllItems().Where(i => !ShouldSortItem(i, player, inventory.GetHeight(), inventory.GetWidth(), sortHotbar)).Select(i => i.m_gridPos).ToHashSet();
        var slots = new List<Vector2i>();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
                if (!kept.Contains(new Vector2i(x, y))) slots.Add(new Vector2i(x, y));
        return slots;
    }

    /// <summary>A player's hotbar, the first row, stays in place unless sortHotbar is set.</summary>
    public static bool ShouldSortItem(ItemDrop.ItemData item, Player player, int height, int width, bool sortHotbar) =>
        player == null || sortHotbar || item.m_gridPos.y > 0;
}

public static class QuickStackModule {
    /// <summary>Puts the player's items into each container that already holds the same item.</summary>
    public static int DoQuickStack(Player player, List<Container> containers, bool includeHotbar) {
        var all = player.GetInventory().GetAllItems();
        var items = all.Where(i => i.m_gridPos.y > 0).ToList();
        var hotbar = all.Where(i => i.m_gridPos.y == 0).ToList();
        return containers.Sum(c => QuickStackIntoThisContainer(items, hotbar, player.GetInventory(), c.m_inventory, includeHotbar));
    }

    /// <summary>First the items off the hotbar, then with includeHotbar the hotbar's, each into the
    /// container where it holds the same item.</summary>
    public static int QuickStackIntoThisContainer(List<ItemDrop.ItemData> items, List<ItemDrop.ItemData> hotbar, Inventory player, Inventory container, bool includeHotbar) {
        int moved = 0;
        for (int j = container.m_inventory.Count - 1; j >= 0; j--)
            moved += Move(items, container.m_inventory[j].m_shared.m_name, player, container);
        if (includeHotbar)
            for (int j = container.m_inventory.Count - 1; j >= 0; j--)
                moved += Move(hotbar, container.m_inventory[j].m_shared.m_name, player, container);
        return moved;
    }

    static int Move(List<ItemDrop.ItemData> items, string name, Inventory player, Inventory container) =>
        items.RemoveAll(i => i.m_shared.m_name == name && container.MoveItemToThis(player, i));
}

public static class RestockModule {
    /// <summary>Tops up the player's partial stacks from each container.</summary>
    public static void DoRestock(Player player, List<Container> containers) {
        var partial = player.GetInventory().GetAllItems().Where(i => i.m_stack < i.m_shared.m_maxStackSize).ToList();
        foreach (var c in containers) RestockFromThisContainer(partial, player.GetInventory(), c.m_inventory);
    }

    public static void RestockFromThisContainer(List<ItemDrop.ItemData> partial, Inventory player, Inventory container) {
        foreach (var source in container.GetAllItems().ToList()) {
            int left = source.m_stack;
            foreach (var stack in partial.Where(s => s.m_shared.m_name == source.m_shared.m_name)) {
                int n = System.Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                if (n > 0 && player.AddItem(source, n, stack.m_gridPos.x, stack.m_gridPos.y, true)) {
                    container.RemoveItem(source, n);
                    left -= n;
                }
            }
        }
    }
}

public static class StoreTakeAllModule {
    /// <summary>Moves every item of from into to, in list order.</summary>
    public static void MoveAllItemsInOrder(Inventory from, Inventory to) {
        foreach (var item in from.GetAllItems().ToList()) to.MoveItemToThis(from, item);
    }
}

public static class TrashModule {
    /// <summary>Removes the items whose names are marked as trash.</summary>
    public static void QuickTrash(Inventory inventory, ICollection<string> trash) {
        foreach (var item in inventory.GetAllItems().ToList())
            if (trash.Contains(item.m_dropPrefab.name)) inventory.RemoveItem(item, item.m_stack);
    }
}
