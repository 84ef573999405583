using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// One appearance of an entity type, keyed by a shape name.
    /// </summary>
    [Serializable]
    public class TypeVariant
    {
        public string name;               // the shape name this variant answers to
        /// <summary>
        /// A whole replacement model stem.
        /// </summary>
        public string model;
    }

    /// <summary>
    /// One entity type's record. Fields stay named exactly as the catalog file writes
    /// them - JsonUtility matches by name.
    /// </summary>
    [Serializable]
    public class TypeInfo
    {
        public int    type;
        public string kind;                 // the body kind, self-describing: structure | unit | enemy | corpse | ground
        public string name;
        /// <summary>
        /// Footprint cells.
        /// </summary>
        public int    footprintW, footprintH;
        public float  height, maxHp, sight;
        public string model;
        public string source, notes;
        [NonSerialized] public EntityKind entityKind; // kind parsed once - KindOf runs per entity per frame
        [NonSerialized] public bool isCorpse;

        /// <summary>The variant's model for a shape name, or "" when it's the base.</summary>
        public string Variant(string shape)
        {
            // When shape names repeat, the first matching variant wins.
            foreach (var v in variants)
                if (v.name == shape) return v.model;
            return "";
        }
        public TypeVariant[] variants = Array.Empty<TypeVariant>();
    }

    [Serializable]
    public class ItemInfo
    {
        public int    type;
        public string name;
        public string model;      // the icon stem - an item type owns one icon
    }

    /// <summary>
    /// The committed type surface (catalog.json) as tables by type id: presentation
    /// metadata looked up at spawn rather than baked into each prefab.
    /// Simulation-free: just the file, parsed.
    /// </summary>
    public static class Catalog
    {
        public const string RelativePath = "Perimeter/Generated/catalog.json";

        [Serializable] class CatalogFile { public TypeInfo[] types; public ItemInfo[] items; }
        static TypeInfo[] all = Array.Empty<TypeInfo>();
        static ItemInfo[] items = Array.Empty<ItemInfo>();
        static TypeInfo[] byType;   // indexed by type id: constant time per spawn/kind/packet
        static ItemInfo[] byItem;

        public static bool Loaded => byType != null;

        /// <summary>
        /// Every entity type.
        /// </summary>
        public static IReadOnlyList<TypeInfo> All { get { Load(); return all; } }
        public static IReadOnlyList<ItemInfo> Items { get { Load(); return items; } }

        public static void Load()
        {
            // byType is assigned before the file check, so a missing file is logged only once.
            // After that, Loaded reads true and every lookup returns null or empty.
            if (byType != null) return;

            // Type ids outside 0..511 and item ids outside 0..63 are left out of the lookup
            // tables. They still appear in All and Items.
            byType       = new TypeInfo[512];
            byItem       = new ItemInfo[64];

            var file = Path.Combine(Application.streamingAssetsPath, RelativePath);
            if (!File.Exists(file))
            {
                Debug.LogError($"[Models] {file} is missing. Run apps/unity-client/Tools~/models/setup.ps1.");
                return;
            }

            var doc = JsonUtility.FromJson<CatalogFile>(File.ReadAllText(file));
            // Either array may be absent from the file. Falling back to empty keeps All and Items
            // non-null.
            all    = doc.types ?? Array.Empty<TypeInfo>();
            items  = doc.items ?? Array.Empty<ItemInfo>();

            foreach (var t in all)
            {
                // derived once here - KindOf runs per entity per frame.
                t.entityKind  = t.kind switch { "structure" => EntityKind.Structure, "unit" => EntityKind.Unit,
                                                "enemy" => EntityKind.Enemy, _ => EntityKind.Unknown };
                t.isCorpse    = t.kind == "corpse";
                // When two records share a type id, the later one wins the lookup.
                if (t.type >= 0 && t.type < byType.Length) byType[t.type] = t;
            }
            foreach (var i in items)
                if (i.type >= 0 && i.type < byItem.Length) byItem[i.type] = i;
        }

        public static TypeInfo Get(int simType)
        {
            Load();
            // An out-of-range or unlisted id gives null rather than throwing.
            return simType >= 0 && simType < byType.Length ? byType[simType] : null;
        }

        /// <summary>What this type's body is - Unknown if unlisted.</summary>
        public static EntityKind KindOf(int simType)
            => Get(simType)?.entityKind ?? EntityKind.Unknown;

        /// <summary>The model stem for a type id, or "" when it has none.</summary>
        public static string ModelKey(int simType) => Get(simType)?.model ?? "";

        /// <summary>The item record for an item type, or null when there is none.</summary>
        public static ItemInfo Item(int itemType)
        {
            Load();
            return itemType >= 0 && itemType < byItem.Length ? byItem[itemType] : null;
        }
    }
}
