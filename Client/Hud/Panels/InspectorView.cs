using Perimeter.Client.Game;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// What a body draws this frame: the selection, resources and local-player slices, and the
    /// facts derived from them. Refilled every frame; a body reads it and does not keep it.
    /// </summary>
    public sealed class InspectorView
    {
        /// <summary>The frame's selection slice.</summary>
        public SelectionSlice Selection { get; private set; }
        public ResourceSlice Resources { get; private set; }
        public LocalSlice Local { get; private set; }
        public HudContext Context { get; private set; }
        public SelectionKind Kind { get; private set; }
        public int Id { get; private set; }
        public int Type { get; private set; }
        public int State { get; private set; }
        public bool Own { get; private set; }
        public bool Unbuilt { get; private set; }
        public InspectorShape Shape { get; private set; }
        public BarLook Look { get; private set; }
        public BarHalt Halt { get; private set; }
        public bool IsUnit { get; private set; }
        public bool IsCorpse { get; private set; }

        /// <summary>The context's command funnel, or null without a context.</summary>
        public GameCommands Commands => Context?.Commands;

        /// <summary>The context's controller, or null without a context.</summary>
        public GameController Controller => Context?.Controller;

        /// <summary>Machine overclocking unlocked on the local player, as this frame's snapshot carries it.</summary>
        public bool OverclockUnlocked { get; private set; }

        /// <summary>Filled by the shell each frame before any body runs.</summary>
        internal void Refresh(HudContext context, SelectionSlice s, ResourceSlice resources, LocalSlice local)
        {
            Context = context;
            Selection = s;
            Resources = resources;
            Local = local;

            Kind = s.Kind;
            // Outside an entity selection, id, type and state read 0, shape Basic, look Run and
            // halt None, so bodies need not check the kind first.
            bool entity = s.Kind == SelectionKind.Entity;
            Id = entity ? s.Id : 0;
            Type = entity ? s.Type : 0;
            State = entity ? s.State : 0;
            Own = entity && s.Own;
            Unbuilt = entity && InspectorRules.IsUnbuilt(s.State);
            Shape = entity ? InspectorRules.ShapeFor(s.Type, s.State) : InspectorShape.Basic;
            Look = entity ? InspectorRules.LookFor(s) : BarLook.Run;
            Halt = entity ? InspectorRules.HaltFor(s) : BarHalt.None;
            // Enemy types count as units here too.
            IsUnit = entity && (TypeTables.IsUnitType(s.Type) || TypeTables.IsEnemyType(s.Type));
            IsCorpse = entity && TypeTables.IsCorpseType(s.Type);
            // Read from this frame's local slice, so it tracks each new snapshot.
            OverclockUnlocked = HasUnlock(local.Unlocks, "machine-overclocking");
        }

        /// <summary>
        /// True when the comma-separated unlock ids carry the exact id - an identifier compare,
        /// never a substring of a longer sibling.
        /// </summary>
        public static bool HasUnlock(string packed, string id)
        {
            // An empty id never matches, even against a trailing empty segment.
            if (string.IsNullOrEmpty(packed) || string.IsNullOrEmpty(id))
            {
                return false;
            }

            int start = 0;
            // The <= lets the segment after a final comma be tested; past the last segment start
            // becomes Length + 1 and the loop ends.
            while (start <= packed.Length)
            {
                int comma = packed.IndexOf(',', start);
                if (comma < 0)
                {
                    comma = packed.Length;
                }

                // The length check first keeps "machine-overclocking" (20 chars) from matching
                // "machine-overclocking-2" (22); items are not trimmed, so " x" does not match
                // "x".
                if (comma - start == id.Length
                    && string.CompareOrdinal(packed, start, id, 0, id.Length) == 0)
                {
                    return true;
                }

                start = comma + 1;
            }

            return false;
        }
    }

    /// <summary>
    /// One card's behavior: what to show and which commands to press. The shell owns the pixels
    /// and calls these hooks.
    /// </summary>
    public abstract class InspectorBody
    {
        /// <summary>True when the body's name depends on the shell's resource slice.</summary>
        public virtual bool ReadsResources => false;

        /// <summary>The dock's frame, set by the shell.</summary>
        public InspectorFrame Frame { get; internal set; }

        /// <summary>Build once: a root and its children, nothing bound yet.</summary>
        public virtual void Mount()
        {
        }

        /// <summary>Shows the view's data on the mounted card.</summary>
        public virtual void Bind(InspectorView view)
        {
        }

        /// <summary>Adds this body's facts for the frame.</summary>
        public virtual void CollectFacts(InspectorView view, InspectorFacts facts)
        {
        }

        /// <summary>The body's current name, or null when it has none to show.</summary>
        public virtual string NameFor(InspectorView view)
        {
            return null;
        }

        /// <summary>Net mass per second from this body's own running state, 0 for none.</summary>
        public virtual double BenchMassPerS(InspectorView view)
        {
            return 0d;
        }

        /// <summary>Net energy per second from this body's own running state, 0 for none.</summary>
        public virtual double BenchEnergyPerS(InspectorView view)
        {
            return 0d;
        }

        public virtual void Unmount()
        {
        }
    }
}
