using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client
{
    /// <summary>One baked tile: its kind and id, the rect it occupies in the atlas and the
    /// Sprite handing it out.</summary>
    [Serializable]
    public class IconCell
    {
        public string    key;   // "type/190", "ground/0", "need/move", "ping/1", "hud/panel"
        public IconGroup group;
        public int       id;
        public RectInt   rect;
        public Sprite    sprite;

        /// <summary>A silhouette - tinted by the caller rather than carrying its own colours.</summary>
        public bool      mask;
    }

    /// <summary>A loose item's swatch tint.</summary>
    [Serializable]
    public class ItemSwatchColor
    {
        public int   type;
        public string name;
        public Color color;
    }

    /// <summary>
    /// The baked icon set - produced at setup time, never at runtime.
    /// </summary>
    public class IconAtlasAsset : ScriptableObject
    {
        public Texture2D texture;
        public List<IconCell> cells = new();

        /// <summary>The build stamp of the bake.</summary>
        public string stamp;
        public string bakedAt;      // informational only
        public int modelCellSize;

        /// <summary>Entity type -> cell index (two ints in asset form).</summary>
        public List<Vector2Int> typeCells = new();

        /// <summary>Loose-item tint swatches.</summary>
        public List<ItemSwatchColor> itemColors = new();
    }

    /// <summary>
    /// Reads the baked icon atlas and hands out Sprites.
    /// </summary>
    public static class Icons
    {
        public const string ResourcePath = "PerimeterIcons";   // Resources/PerimeterIcons.asset

        // Index tables, built at Load time from the asset's cell list.
        static readonly Dictionary<int, IconCell> byType   = new();
        static readonly Dictionary<int, IconCell> byItem   = new();
        static readonly Dictionary<int, IconCell> byNeed   = new();
        static readonly Dictionary<int, IconCell> byPing   = new();
        static readonly Dictionary<string, IconCell> byKey = new();
        static readonly Dictionary<int, Color> itemColors  = new();
        static readonly HashSet<Sprite> masks              = new();
        static IconAtlasAsset asset;
        static bool reported;   // one missing-asset red at first ask, not a Console a frame

        public static bool Loaded => asset != null;
        public static Texture2D Atlas { get { Load(); return asset ? asset.texture : null; } }
        public static IReadOnlyList<IconCell> All { get { Load(); return asset ? asset.cells : Array.Empty<IconCell>(); } }

        /// <summary>The build stamp of the loaded atlas ("" before Load / when missing).</summary>
        public static string Stamp => Loaded ? asset.stamp : "";

        /// <summary>The atlas asset, or a loud red the first time it is missing.</summary>
        public static void Load()
        {
            // This uses Unity's overloaded null test, so a destroyed asset counts as missing and
            // is loaded again.
            if (asset != null) return;
            var a = Resources.Load<IconAtlasAsset>(ResourcePath);
            if (a == null)
            {
                // While the asset is missing, every Load call retries Resources.Load. Only the
                // first failure is logged.
                if (reported) return;
                reported = true;
                Debug.LogError("[Icons] Resources/PerimeterIcons is missing. Run pnpm unity:assets.");
                return;
            }
            Use(a);
        }

        /// <summary>
        /// Installs an atlas and rebuilds the index tables from it.
        /// </summary>
        public static void Use(IconAtlasAsset atlas)
        {
            asset = atlas;
            // The tables are emptied before the null check. Use(null) therefore leaves no stale
            // entries and makes Loaded false, so the next Load tries Resources again.
            byType.Clear(); byItem.Clear(); byNeed.Clear(); byPing.Clear(); byKey.Clear();
            itemColors.Clear(); masks.Clear();
            if (atlas == null) return;
            foreach (var c in atlas.cells)
            {
                if (c == null) continue;
                // A cell that repeats a key, or repeats an id within its group, overwrites the
                // earlier one, so the last one wins.
                if (!string.IsNullOrEmpty(c.key)) byKey[c.key] = c;
                if (c.mask && c.sprite != null) masks.Add(c.sprite);
                // Type cells are not indexed by group here. byType is filled only from typeCells
                // below.
                switch (c.group)
                {
                    case IconGroup.Item:   byItem[c.id] = c;   break;
                    case IconGroup.Need:   byNeed[c.id] = c;   break;
                    case IconGroup.Ping:   byPing[c.id] = c;   break;
                }
            }
            // type cells come from the generated table only
            foreach (var e in atlas.typeCells)
                if (e.y >= 0 && e.y < atlas.cells.Count) byType[e.x] = atlas.cells[e.y];
            foreach (var s in atlas.itemColors) itemColors[s.type] = s.color;
        }

        /// <summary>A raw atlas cell by key ("hud/tab/move"), or null.</summary>
        public static IconCell Cell(string key)
        {
            Load();
            return key != null && byKey.TryGetValue(key, out var c) ? c : null;
        }

        public static Sprite ForType(int simType) => TypeCell(simType)?.sprite;

        /// <summary>The type's atlas record, or null.</summary>
        public static IconCell TypeCell(int simType)
        {
            Load();
            return byType.TryGetValue(simType, out var c) ? c : null;
        }

        public static Sprite Item(int itemType)
        {
            Load();
            return byItem.TryGetValue(itemType, out var c) ? c.sprite : null;
        }

        public static Sprite Need(NeedIcon need)
        {
            Load();
            return byNeed.TryGetValue((int)need, out var c) ? c.sprite : null;
        }

        /// <summary>NeedIcon.Item shows the wanted item's icon when there is one.</summary>
        public static Sprite NeedSymbol(NeedIcon need, int itemType)
        {
            // Item ids of zero or below never get an item icon. Those, and items with no sprite,
            // fall back to the Item glyph.
            if (need == NeedIcon.Item && itemType > 0)
            {
                var s = Item(itemType);
                if (s != null) return s;
            }
            return Need(need);
        }

        /// <summary>The glyph for a ping kind, or null.</summary>
        public static Sprite Ping(int kind)
        {
            Load();
            return byPing.TryGetValue(kind, out var c) ? c.sprite : null;
        }

        /// <summary>A HUD tile by name ("panel", "tab/move") - two slashes for the
        /// hotkey badges ("hud/key/on/M").</summary>
        public static Sprite Hud(string name) => Cell("hud/" + name)?.sprite;

        /// <summary>True when the sprite is a silhouette.</summary>
        public static bool IsMask(Sprite sprite)
        {
            if (sprite == null) return false;
            Load();
            // The lookup is by Sprite reference, so only sprites taken from this atlas count as
            // masks.
            return masks.Contains(sprite);
        }

        /// <summary>The loose item's swatch colour, white resting value when untinted.</summary>
        public static Color ItemColor(int itemType)
        {
            Load();
            return itemColors.TryGetValue(itemType, out var c) ? c : Color.white;
        }

        /// <summary>The sprite's rect as a UV scale/offset in its texture.</summary>
        public static Vector4 UvScaleOffset(Sprite sprite)
        {
            // A missing sprite or texture gives the identity (1,1,0,0), which samples the whole
            // texture.
            if (sprite == null || sprite.texture == null) return new Vector4(1, 1, 0, 0);
            var r = sprite.textureRect;
            float tw = sprite.texture.width, th = sprite.texture.height;
            // Example: a 64x64 rect at (128,256) in a 1024x512 texture gives (0.0625, 0.125,
            // 0.125, 0.5).
            return new Vector4(r.width / tw, r.height / th, r.x / tw, r.y / th);
        }

        /// <summary>Paints an Icon element: the sprite as its centred, contained background.</summary>
        public static void ApplyIcon(VisualElement element, Sprite sprite)
        {
            if (element == null) return;
            // Clearing the image keeps a reused element from showing its previous sprite.
            if (sprite == null) { element.style.backgroundImage = StyleKeyword.None; return; }
            element.style.backgroundImage       = new StyleBackground(sprite);
            element.style.backgroundSize        = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            element.style.backgroundPositionX   = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            element.style.backgroundPositionY   = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            element.style.backgroundRepeat      = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
        }

        /// <summary>
        /// An inventory slot's painted contents: the item's baked icon with no border.
        /// Falls back to the item table's tint color for a type with no sprite.
        /// </summary>
        public static void ApplyItemSwatch(VisualElement element, int itemType)
        {
            if (element == null) return;
            var sprite = Item(itemType);
            if (sprite != null)
            {
                ApplyIcon(element, sprite);
                // Null drops an inline colour left by an earlier swatch fallback, so the
                // stylesheet value applies again.
                element.style.backgroundColor = StyleKeyword.Null;
                element.style.borderTopWidth = 0f; element.style.borderRightWidth = 0f;
                element.style.borderBottomWidth = 0f; element.style.borderLeftWidth = 0f;
                return;
            }
            // This path leaves the borders as styled and clears any earlier icon so the tint
            // shows.
            element.style.backgroundImage = StyleKeyword.None;
            element.style.backgroundColor = ItemColor(itemType);
        }
    }
}
