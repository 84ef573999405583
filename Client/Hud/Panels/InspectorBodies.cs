using System;
using System.Collections.Generic;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// How the dock finds a body: by name, match and factory. Entries are tried in order band,
    /// then by name:
    ///
    ///   0 - 99   state-keyed matches
    /// 100 - 199  one exact type
    /// 200 - 299  a type family
    /// 300 - 399  a whole kind (AnyType)
    /// </summary>
    public static class InspectorBodies
    {
        /// <summary>The type a Kind entry matches any type under.</summary>
        public const int AnyType = -1;

        /// <summary>
        /// The first value of each band; state and family entries come only through the match
        /// overload.
        /// </summary>
        public const int OrderState = 0;
        public const int OrderType = 100;
        public const int OrderFamily = 200;
        public const int OrderKind = 300;

        /// <summary>
        /// Registers a body for a kind, optionally narrowed to a type: AnyType matches every
        /// selection of the kind.
        /// </summary>
        public static void Register(string name, SelectionKind kind, int type, Func<InspectorBody> factory)
        {
            Add(new Entry
            {
                Name = name,
                Order = type == AnyType ? OrderKind : OrderType,
                Kind = kind,
                Type = type,
                Factory = factory,
            });
        }

        /// <summary>Registers a body by test over the view, at the given order.</summary>
        public static void Register(string name, int order, Func<InspectorView, bool> match, Func<InspectorBody> factory)
        {
            // A match entry ignores Kind and Type; only the delegate decides.
            Add(new Entry { Name = name, Order = order, Match = match, Factory = factory });
        }

        internal static void Unregister(string name)
        {
            // Add keeps names unique, so at most one entry is removed.
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Name == name)
                {
                    Entries.RemoveAt(i);
                    return;
                }
            }
        }

        public static int Count => Entries.Count;

        /// <summary>The first registration matching a view - its name and factory, or null/null when nothing claims it.</summary>
        public static string Resolve(InspectorView view, out Func<InspectorBody> factory)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                var entry = Entries[i];
                // A specific type only matches entity selections; a typed entry for any other kind
                // never hits.
                bool hit = entry.Match != null
                    ? entry.Match(view)
                    : view.Kind == entry.Kind
                      && (entry.Type == AnyType
                          || (view.Kind == SelectionKind.Entity && view.Type == entry.Type));

                if (hit)
                {
                    factory = entry.Factory;
                    return entry.Name;
                }
            }

            factory = null;
            return null;
        }

        static void Add(Entry entry)
        {
            // Registering a name again replaces the earlier entry rather than adding a second.
            Unregister(entry.Name);
            Entries.Add(entry);
            // Order, then ordinal name, so entries in one band resolve the same way whatever order
            // they were registered in.
            Entries.Sort((a, b) => a.Order != b.Order
                ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Name, b.Name));
        }

        /// <summary>
        /// Static: shared by every dock in the process.
        /// </summary>
        static readonly List<Entry> Entries = new List<Entry>();

        sealed class Entry
        {
            public string Name;
            public int Order;
            public SelectionKind Kind;
            public int Type;
            public Func<InspectorView, bool> Match;
            public Func<InspectorBody> Factory;
        }
    }
}
