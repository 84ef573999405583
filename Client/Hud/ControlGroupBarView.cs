/*
 * Draws a row of nine control-group cells plus a right-click menu and connects them to the game
 * controller. ControlGroupBarPanel registers itself with HudPanels and mounts the view. Each
 * frame, it rebuilds nine GroupSlotView values only when the group store or selection version
 * changes, then hands them to Bind. Bind touches a cell's count, icon or selected state only where
 * it differs from the value last shown. A left click becomes Group with recall, add or replace; a
 * right press opens the menu, whose Clear button calls Clear for the edited slot. Key labels
 * refresh whenever KeyBindings.Version changes.
 */
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud {
    /// <summary>The nine group cells. Pure rendering; the panel routes interaction.</summary>
    public sealed class ControlGroupBarView {
        public const string StyleSheet = "ControlGroupBar";

        public readonly VisualElement Root;
        public readonly VisualElement Menu;
        /// <summary>
        /// Index 0 to 8 holds slot 1 to 9; slots are one-based everywhere and arrays zero-based.
        /// </summary>
        public readonly HudButton[] Cells = new HudButton[9];
        readonly IControlGroupActions actions;
        readonly HudLabel menuTitle;
        readonly VisualElement[] icons = new VisualElement[9];
        readonly HudLabel[] counts = new HudLabel[9];
        readonly HudLabel[] keyLabels = new HudLabel[9];
        /// <summary>
        /// Cached so the tooltip callback can read the current key text without looking it up.
        /// </summary>
        readonly string[] keys = new string[9];
        int keysVersion = -1;
        /// <summary>
        /// Last value drawn per cell; the seed Count -1 and IconType -2 differ from any real count
        /// or the -1 no-icon value, so the first Bind draws every cell.
        /// </summary>
        readonly GroupSlotView[] shown = new GroupSlotView[9];
        /// <summary>
        /// Slot whose menu is open, or -1 when none.
        /// </summary>
        int editing = -1;

        public ControlGroupBarView(VisualElement parent, IControlGroupActions actions) {
            this.actions = actions;
            Root = HudTree.Box(parent, "control-groups", PickingMode.Ignore);
            Root.name = "control-groups";
            HudPanelStyles.Apply(Root, StyleSheet);
            var row = HudTree.Box(Root, "control-group-row", PickingMode.Ignore);
            for (int i = 0; i < Cells.Length; i++) {
                // Copied per iteration so each callback captures its own slot number.
                int slot = i + 1;
                var button = new HudButton { name = "control-group-" + slot };
                button.AddToClassList("control-group");
                if (i == 0) button.AddToClassList("first");
                icons[i] = HudTree.Box(button, "control-group-icon", PickingMode.Ignore);
                keyLabels[i] = HudTree.Label(button, HudTone.Text, "control-group-key");
                counts[i] = HudTree.Label(button, HudTone.Hi, "control-group-count");
                button.RegisterCallback<ClickEvent>(e => OnClick(slot, e));
                button.RegisterCallback<PointerDownEvent>(e => OnPointerDown(slot, e));
                // Built when shown, from the current key and composition; the composition falls
                // back to "" before the first Bind sets it.
                button.SetTooltip(() => Copy.GroupHint(slot, keys[slot - 1] ?? "", shown[slot - 1].Composition ?? ""));
                shown[i] = new GroupSlotView { Slot = slot, Count = -1, IconType = -2 };
                Cells[i] = button;
                row.Add(button);
            }

            Menu = HudTree.Box(Root, "control-group-menu hud-menu", PickingMode.Position);
            menuTitle = HudTree.Label(Menu, HudTone.Text, "control-group-menu-title");
            var clear = new HudButton(() => {
                // The guard skips the clear when no slot is being edited.
                if (editing > 0) actions.Clear(editing);
                SetEditing(-1);
            });
            clear.AddToClassList("control-group-menu-button");
            clear.SetText("Clear group");
            Menu.Add(clear);
            var close = new HudButton(() => SetEditing(-1));
            close.AddToClassList("control-group-menu-button");
            close.SetText("Close");
            Menu.Add(close);
            HudText.SetDisplay(Menu, false);
            BindKeys();
        }

        public void BindKeys() {
            // Skips relabelling unless the bindings changed since the last call; -1 forces the
            // first one.
            if (keysVersion == KeyBindings.Version) return;
            keysVersion = KeyBindings.Version;
            for (int i = 0; i < keyLabels.Length; i++) {
                keys[i] = KeyBindings.Label("Hotkeys/Group" + (i + 1));
                keyLabels[i].Set(keys[i]);
            }
        }

        /// <summary>The group the menu edits, or -1.</summary>
        public int Editing => editing;

        public void SetEditing(int slot) {
            editing = slot;
            // Any positive slot shows the menu; -1 or 0 hides it.
            HudText.SetDisplay(Menu, slot > 0);
            if (slot > 0) menuTitle.Set(Copy.GroupMenuTitle(slot));
        }

        void OnClick(int slot, ClickEvent e) {
            // Only primary-button clicks act, and they close any open menu.
            if (e.button != 0) return;
            SetEditing(-1);
            TooltipTarget.Current?.HideNow();
            // Ctrl or Command wins over Shift, so Ctrl+Shift sets, as Ctrl+group key does.
            GroupClick click = e.ctrlKey || e.commandKey ? GroupClick.Replace
                              : e.shiftKey ? GroupClick.Add : GroupClick.Recall;
            actions.Group(slot, click);
        }

        void OnPointerDown(int slot, PointerDownEvent e) {
            // A secondary-button press toggles the menu: the same slot closes it, another slot
            // switches to it. Stopping propagation keeps the press from reaching elements behind.
            if (e.button != 1) return;
            TooltipTarget.Current?.HideNow();
            SetEditing(editing == slot ? -1 : slot);
            e.StopPropagation();
        }

        public void Bind(IReadOnlyList<GroupSlotView> slots) {
            BindKeys();
            // Bounded by both lengths: extra slots are ignored, and cells beyond the given list
            // keep what they show.
            for (int i = 0; i < slots.Count && i < Cells.Length; i++) {
                GroupSlotView slot = slots[i];
                GroupSlotView shown = this.shown[i];
                HudButton cell = Cells[i];
                if (slot.Count != shown.Count) {
                    counts[i].Set(slot.Count > 0 ? slot.Count.ToString(CultureInfo.InvariantCulture) : "");
                    HudText.SetDisplay(counts[i], slot.Count > 0);
                    // A zero count hides the number and marks the cell empty.
                    HudText.SetClass(cell, "empty", slot.Count == 0);
                }
                if (slot.IconType != shown.IconType) {
                    // A negative type clears the icon.
                    Sprite icon = slot.IconType >= 0 ? Icons.ForType(slot.IconType) : null;
                    Icons.ApplyIcon(icons[i], icon);
                }
                if (slot.Active != shown.Active) cell.Selected = slot.Active;
                // Stored after the comparisons, so the next Bind diffs against this value.
                this.shown[i] = slot;
            }
        }
    }

    /// <summary>Adapts the control-group bar to the controller.</summary>
    sealed class ControlGroupBarPanel : IHudPanel, IControlGroupActions {
        public const int Order = 110;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the panel is registered
        /// before any HUD is built.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("control-groups", Order,
            () => new ControlGroupBarPanel());

        HudContext ctx;
        ControlGroupBarView view;
        GameUiState bound;
        /// <summary>
        /// Reused across frames; each entry is read, updated and written back.
        /// </summary>
        readonly GroupSlotView[] slots = new GroupSlotView[9];
        readonly Dictionary<int, int> typeCounts = new Dictionary<int, int>();
        readonly List<int> typeOrder = new List<int>();
        readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// -1 forces the first frame with a game to rebuild.
        /// </summary>
        int drawnGroups = -1, drawnSelection = -1;

        public void Mount(HudContext context) {
            ctx = context;
            view = new ControlGroupBarView(context.Root, this);
        }

        public void Frame(float deltaSeconds) {
            GameUiState g = ctx.Game;
            // Hidden until the game is ready, but the slots are still kept up to date.
            HudText.SetDisplay(view.Root, g != null && g.GameReady);
            if (g == null) return;
            // A new game state resets drawnGroups, so the next rebuild recomputes composition and
            // icons.
            if (g != bound) { bound = g; drawnGroups = -1; }
            ControlGroupStore groups = g.Groups;
            view.BindKeys();
            if (groups.Version == drawnGroups && g.Selection.Version == drawnSelection) return;
            // A selection-only change refreshes just the Active flags.
            bool edited = groups.Version != drawnGroups;
            drawnGroups = groups.Version;
            drawnSelection = g.Selection.Version;

            for (int i = 0; i < slots.Length; i++) {
                int slot = i + 1;
                IReadOnlyList<GroupMember> members = groups.Members(slot);
                GroupSlotView view = slots[i];
                view.Slot = slot;
                view.Active = groups.IsActive(slot, g.Selection);
                // The composition and icon only change when the groups are edited.
                if (edited || view.Composition == null) {
                    view.Count = members.Count;
                    // The first member's type supplies the icon; an empty group gets -1, which
                    // Bind shows as no icon.
                    view.IconType = members.Count > 0 ? members[0].Type : -1;
                    view.Composition = Composition(members);
                }
                slots[i] = view;
            }
            view.Bind(slots);
        }

        /// <summary>
        /// Counts members per type in first-seen order; for example, types A, B, A give A's count
        /// of 2 then B's count of 1, joined by ", ".
        /// </summary>
        string Composition(IReadOnlyList<GroupMember> members) {
            if (members.Count == 0) return "";
            typeCounts.Clear();
            typeOrder.Clear();
            for (int i = 0; i < members.Count; i++) {
                int type = members[i].Type;
                if (typeCounts.TryGetValue(type, out int count)) typeCounts[type] = count + 1;
                else { typeCounts[type] = 1; typeOrder.Add(type); }
            }
            sb.Clear();
            for (int i = 0; i < typeOrder.Count; i++) {
                if (i > 0) sb.Append(", ");
                sb.Append(Copy.GroupCount(typeCounts[typeOrder[i]], SessionLabels.Type(typeOrder[i])));
            }
            return sb.ToString();
        }

        public void Group(int slot, GroupClick click) {
            GameController controller = ctx.Controller;
            if (controller == null) return;
            // Any unknown click kind falls back to Recall.
            ControlGroupAction action = click switch {
                GroupClick.Recall  => ControlGroupAction.Recall,
                GroupClick.Add     => ControlGroupAction.Add,
                GroupClick.Replace => ControlGroupAction.Replace,
                _                  => ControlGroupAction.Recall,
            };
            controller.HandleControlGroup(slot, action);
        }

        /// <summary>
        /// Does nothing when there is no controller.
        /// </summary>
        public void Clear(int slot) => ctx.Controller?.HandleControlGroup(slot, ControlGroupAction.Clear);
    }
}
