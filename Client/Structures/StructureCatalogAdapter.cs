/*
 * Fills a StructureTypeInfo from its type's catalog entry. Name and Kind are set only when empty
 * or Unknown, Height only when positive, and ModelKey is always overwritten. An unknown type
 * leaves the info unchanged, and VariantKey returns "".
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    public static class StructureCatalogAdapter
    {
        // Fills what the runtime info lacks from the bundled catalog entry of its type.
        public static void Fill(StructureTypeInfo info)
        {
            var entry = Catalog.Get(info.Type);
            if (entry == null) return;
            if (string.IsNullOrEmpty(info.Name)) info.Name = entry.name ?? "";
            if (info.Kind == EntityKind.Unknown) info.Kind = entry.entityKind;
            if (entry.height > 0) info.Height = entry.height;
            info.ModelKey = entry.model;
        }
        public static string VariantKey(int type, string shape)
        {
            var t = Catalog.Get(type);
            return t == null ? "" : t.Variant(shape);
        }
    }
}
