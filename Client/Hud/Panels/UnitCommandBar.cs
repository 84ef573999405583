using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    //  One well per kind of own unit, each its own click target
    public sealed class UnitCommandBar
    {
        private readonly VisualElement row;
        private InspectorUnitSource source;
        private readonly List<Well> wells = new List<Well>();
        private readonly List<UnitGroup> groups = new List<UnitGroup>(8);
        private int drawnVersion = -1;

        public UnitCommandBar(VisualElement barZone)
        {
            this.row = barZone;
        }

        //  `WellAt(1)` is the second kind drawn, not a unit id
        public Button WellAt(int index) { return wells[index].Root; }
        /// <summary>
        /// This counts groups, not wells: wells only grow, and extras stay hidden in the row.
        /// </summary>
        public int WellCount { get { return groups.Count; } }

        //  Returns whether this call had something to do. Wells are built
        //  once and rebound in place, never rebuilt per call
        public bool Bind(InspectorUnitSource units, bool force)
        {
            // This skips only when not forced, the source is the same and its version was already
            // drawn.
            if (!force && ReferenceEquals(units, source) && units.Version == drawnVersion) return false;
            source = units;
            drawnVersion = units.Version;
            InspectorRules.UnitGroups(units.Types, groups);

            // Wells are added only when more kinds appear, never removed. Hidden wells are reused
            // when the count grows again.
            while (wells.Count < groups.Count)
            {
                Well well = new Well(this);
                wells.Add(well);
                row.Add(well.Root);
            }
            for (int i = 0; i < wells.Count; i++)
            {
                HudText.SetDisplay(wells[i].Root, i < groups.Count);
                if (i >= groups.Count) continue;
                wells[i].Bind(groups[i]);
                //  Only mean something when there is more than one to choose
                //  between - one well is active by definition
                HudText.SetClass(wells[i].Root, "active",
                    groups.Count > 1 && groups[i].Type == units.ActiveType);
            }
            return true;
        }

        //  Narrow a multi-selection to that kind, or (without Ctrl) mark
        //  that group active instead
        public void Pick(int type, bool narrow)
        {
            //  The tooltip is about to say something the press just made false
            TooltipTarget.Current?.HideNow();
            // With Ctrl held this narrows the selection; a plain click only changes the active
            // group.
            if (narrow) source?.SelectGroup?.Invoke(type);
            else source?.ActivateGroup?.Invoke(type);
        }

        private static bool CtrlHeld(EventBase e)
        {
            // The event's own modifiers come first, and Command counts as Ctrl here. The keyboard
            // fallback checks only Ctrl.
            if (e is IPointerEvent p && (p.ctrlKey || p.commandKey)) return true;
            if (e is IMouseEvent m && (m.ctrlKey || m.commandKey)) return true;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            return kb != null && kb.ctrlKey.isPressed;
        }

        //  One kind of unit, built once and rebound in place
        private sealed class Well
        {
            public readonly Button Root;
            private readonly VisualElement art;
            private readonly Label initial;
            private readonly Label count;
            /// <summary>
            /// -1 matches no kind, so the first `Bind` always draws the art and name.
            /// </summary>
            private int type = -1;
            /// <summary>
            /// -1 forces the first count to be written even when it is 0.
            /// </summary>
            private int lastCount = -1;
            private string name = "";

            public Well(UnitCommandBar owner)
            {
                Root = new Button();
                // The handler reads `type` at click time, so a rebound well acts on its current
                // kind.
                Root.clickable.clickedWithEventInfo += e => owner.Pick(type, CtrlHeld(e));
                Root.AddToClassList("unit-group");
                art = InspectorUi.Box("unit-group-art");
                Root.Add(art);
                initial = InspectorUi.Text("unit-group-initial");
                Root.Add(initial);
                count = InspectorUi.Text("unit-group-count");
                Root.Add(count);
                // The tooltip text is built when shown, from the latest name and count.
                TooltipTarget.On(Root, () => Copy.UnitGroupTip(name, lastCount));
            }

            public void Bind(UnitGroup group)
            {
                // Art and letters are redone only when the kind changes; a count change alone
                // touches only the number.
                if (group.Type != type)
                {
                    type = group.Type;
                    name = InspectorRules.NameFor(type, 1);
                    //  The art REPLACES the letters
                    Sprite icon = Icons.ForType(type);
                    Icons.ApplyIcon(art, icon);
                    HudText.SetDisplay(initial, icon == null);
                    // The fallback is the first two letters in upper case. For example, "scout"
                    // becomes "SC", and a name of two letters or fewer is used whole.
                    if (icon == null)
                        initial.text = name.Length > 2
                            ? name.Substring(0, 2).ToUpperInvariant()
                            : name.ToUpperInvariant();
                }
                if (group.Count != lastCount)
                {
                    lastCount = group.Count;
                    count.text = group.Count.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }

}
