/*
 * Adds marker overlays to inventory grid cells whose position has a rule in the inventory's
 * RuleBook. Each cell's overlay is created once, then shown, hidden or refreshed on every Draw and
 * never destroyed. An overlay holds four border strips, a lock badge from a generated texture, and
 * a faint icon of the expected item that appears while the cell is empty. The Unity UI Image type
 * is reached by reflection. Any exception switches overlays off for the rest of the run.
 */
using System.Collections;
using UnityEngine;

namespace SlotAnchor;

/// <summary>Creates retained, visual-only overlays when a grid is drawn.</summary>
internal static class Overlay {
    /// <summary>
    /// Stays null until Init runs on the first Draw of a grid that has an inventory.
    /// </summary>
    private static System.Type imageType;
    private static Sprite lockSprite;
    /// <summary>
    /// Set by the first exception, after which Draw returns at once.
    /// </summary>
    private static bool failed;
    private static readonly Color Cyan = new Color(.25f, .85f, .95f, .8f);

    private static Component Image(string name, Transform parent, Vector2 min, Vector2 max,
            Vector2 offsetMin, Vector2 offsetMax, Color color) {
        var go = new GameObject(name, typeof(RectTransform));
        var r = (RectTransform)go.transform;
        r.SetParent(parent, false);
        r.anchorMin = min; r.anchorMax = max;
        r.offsetMin = offsetMin; r.offsetMax = offsetMax;
        var image = go.AddComponent(imageType);
        Set(image, "color", color);
        // Overlay images must not receive pointer raycasts, or they would block clicks on the slot
        // underneath.
        Set(image, "raycastTarget", false);
        return image;
    }

    /// <summary>
    /// If the property is missing, GetProperty returns null and this line throws. Draw's catch then
    /// disables overlays.
    /// </summary>
    private static void Set(object obj, string p, object v) =>
        obj.GetType().GetProperty(p).SetValue(obj, v, null);

    private static void Init() {
        // Passing true makes a missing UI assembly throw here, inside Draw's try block.
        imageType = System.Type.GetType(
            "UnityEngine.UI.Image, UnityEngine.UI", true);
        var tex = new Texture2D(16, 20, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        // Paints a gold lock. The body fills rows 1 to 11. The shackle's side columns (x 4–5 and
        // 10–11) rise to row 18 and are joined by rows 17–18. A two-pixel-wide keyhole is left
        // clear.
        for (int y = 0; y < 20; y++) {
            for (int x = 0; x < 16; x++) {
                bool body = x >= 2 && x <= 13 && y >= 1 && y <= 11;
                bool shackle = y >= 11 && y <= 18 && x >= 4 && x <= 11
                    && (x <= 5 || x >= 10 || y >= 17);
                bool keyhole = x >= 7 && x <= 8 && y >= 4 && y <= 8;
                tex.SetPixel(x, y, (body || shackle) && !keyhole
                    ? new Color(1f, .8f, .25f, 1f) : Color.clear);
            }
        }
        tex.Apply();
        lockSprite = Sprite.Create(tex, new Rect(0, 0, 16, 20), new Vector2(.5f, .5f));
    }

    public static void Draw(InventoryGrid grid) {
        if (failed) {
            return;
        }
        try {
            var inv = grid.GetInventory();
            if (inv == null) {
                return;
            }
            if (imageType == null) {
                Init();
            }

            RuleBook rules = Plugin.Rules(inv);
            var elements = (IList)Plugin.Field(grid, "m_elements");
            for (int i = 0; i < elements.Count; i++) {
                var el = (Component)elements[i];
                var pos = Plugin.Call(grid, "GetElementPos", el);
                int x = Plugin.X(pos), y = Plugin.Y(pos);
                // On a hit, id is the item the rule expects in this cell.
                bool restricted = rules.Slots.TryGetValue(RuleBook.Key(x, y), out string id);
                var overlay = el.transform.Find("SlotAnchorOverlay");

                if (!restricted) {
                    // The overlay is only hidden, so a later rule on the same cell reuses it.
                    if (overlay) {
                        overlay.gameObject.SetActive(false);
                    }
                    continue;
                }

                if (!overlay) {
                    var root = new GameObject("SlotAnchorOverlay",
                        typeof(RectTransform)).transform as RectTransform;
                    root.SetParent(el.transform, false);
                    root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
                    root.offsetMin = new Vector2(2f, 2f); root.offsetMax = new Vector2(-2f, -2f);
                    overlay = root;
                    Image("Ghost", overlay, Vector2.zero, Vector2.one,
                        new Vector2(6, 6), new Vector2(-6, -6), new Color(1f, 1f, 1f, .25f));
                    // Each border strip is anchored to one edge. For example, Top runs along the
                    // top edge with offsets from -2 to 0, which gives a band 2 px high.
                    Image("Top", overlay, new Vector2(0, 1), Vector2.one,
                        new Vector2(0, -2), Vector2.zero, Cyan);
                    Image("Bottom", overlay, Vector2.zero, new Vector2(1, 0),
                        Vector2.zero, new Vector2(0, 2), Cyan);
                    Image("Left", overlay, Vector2.zero, new Vector2(0, 1),
                        Vector2.zero, new Vector2(2, 0), Cyan);
                    Image("Right", overlay, new Vector2(1, 0), Vector2.one,
                        new Vector2(-2, 0), Vector2.zero, Cyan);
                    // Offsets from -17,-21 to -1,-1 at the top-right corner give a 16 by 20 box,
                    // the size of the lock texture, set 1 px in from the edge.
                    var badge = Image("Lock", overlay, new Vector2(1, 1), Vector2.one,
                        new Vector2(-17, -21), new Vector2(-1, -1), Color.white);
                    Set(badge, "sprite", lockSprite);
                }

                overlay.gameObject.SetActive(true);
                // The overlay is moved to the last sibling so it draws after the cell's other
                // children and stays on top of them.
                overlay.SetAsLastSibling();
                var ghost = overlay.Find("Ghost");
                bool empty = inv.GetItemAt(x, y) == null;
                ghost.gameObject.SetActive(empty);
                // When ObjectDB is loaded, the ghost shows the icon of the prefab registered under
                // id. If that prefab or its ItemDrop is missing, the ghost is hidden.
                if (empty && ObjectDB.instance) {
                    var prefab = ObjectDB.instance.GetItemPrefab(id);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    Set(ghost.GetComponent(imageType), "sprite",
                        drop ? drop.m_itemData.GetIcon() : null);
                    ghost.gameObject.SetActive(drop != null);
                }
            }
        } catch (System.Exception ex) {
            // Setting failed stops every later Draw, so the error is logged once and not on every
            // redraw.
            failed = true;
            UnityEngine.Debug.LogError("Slot Anchor overlay failed: " + ex);
        }
    }
}
