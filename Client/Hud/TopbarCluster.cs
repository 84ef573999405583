using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// One top-bar group: placed into its consumer's top-bar slot when that slot exists, floating
    /// at a fixed position on the HUD root until it does.
    public sealed class TopbarCluster
    {
        const int RetryFrames = 30;
        readonly float floatLeft;
        readonly TopbarSlot slot;
        VisualElement target;
        int retry;
        public readonly VisualElement Row;

        public TopbarCluster(TopbarSlot slot, float floatLeft)
        {
            this.slot = slot;
            this.floatLeft = floatLeft;
            Row = new VisualElement { name = "session-slot-" + TopbarSlots.NameOf(slot), pickingMode = PickingMode.Ignore };
            Row.AddToClassList("session-topbar-cluster");
            Row.style.flexDirection = FlexDirection.Row;
            Row.style.alignItems = Align.Stretch;
        }

        /// <summary>
        /// A slot detached from its panel counts as absent, so Place looks for it again.
        /// </summary>
        public bool InSlot => target != null && Row.parent == target && target.panel != null;

        /// Idempotent: installs the group into its consumer's top-bar slot, falling back to
        /// floating while the slot is absent. The slot is looked up again only every RetryFrames
        /// calls once the group is parented.
        public void Place(VisualElement hudRoot)
        {
            if (InSlot) return;
            // The countdown falls on every call: a parented group looks up its slot on every 31st
            // call, an unparented one on every call.
            if (retry-- > 0 && Row.parent != null) return;
            retry = RetryFrames;
            target = TopbarSlots.Get(hudRoot, slot);
            if (target != null)
            {
                // Drops the inline floating styles so the slot's own layout applies.
                Row.style.position = StyleKeyword.Null;
                Row.style.left = StyleKeyword.Null;
                Row.style.top = StyleKeyword.Null;
                Row.style.height = StyleKeyword.Null;
                Row.RemoveFromClassList("floating");
                target.Add(Row);
                return;
            }
            // Already floating: nothing to redo.
            if (Row.parent != hudRoot)
            {
                Row.style.position = Position.Absolute;
                Row.style.left = floatLeft;
                Row.style.top = 0;
                Row.style.height = 56;
                Row.AddToClassList("floating");
                // Index 0 puts the floating group behind the HUD root's other children.
                hudRoot.Insert(0, Row);
            }
        }
    }
}
