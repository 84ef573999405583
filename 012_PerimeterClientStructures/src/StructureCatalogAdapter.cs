using System;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    public static class StructureCatalogAdapter
    {
        // Fills what the runtime info lacks from the bundled catalog entry of its type.
        public static void Fill(StructureTypeInfo info)
        {
            // An unknown type leaves the info exactly as it came in.
            var type = Catalog.Get(info.Type);
            if (type == null) return;
            if (string.IsNullOrEmpty(info.Name)) info.Name = type.name ?? "";
            if (info.Kind == EntityKind.Unknown) info.Kind = type.entityKind;
            // A zero or negative catalog height keeps the runtime height.
            if (type.height > 0) info.Height = type.height;
            // Unlike the fields above, the model key always takes the catalog's value.
            info.ModelKey = type.model;
        }
        public static string VariantKey(int type, string shape)
        {
            var t = Catalog.Get(type);
            // An unknown type gives an empty key.
            return t == null ? "" : t.Variant(shape);
        }
    }
}
