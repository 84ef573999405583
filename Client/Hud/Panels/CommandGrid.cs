/*
 * Builds a fixed three-row, five-column block of order slots under a titled box, and keeps it in
 * step with the game once per Bind call. Bind rereads the slot key labels only when the input
 * action set or the binding version has changed. It then has CommandGridRules.Fill write the
 * command-indexed cells array in place and pushes each cell into the slot that CommandGridLayout
 * maps to that command. A slot whose command is negative is a hole with no button. Slot buttons
 * (through Press) and keyboard keys (through TryKey) raise Pressed only for a cell that is shown
 * and not disabled.
 */
using System;
using System.Globalization;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The order grid: 15 slots, five columns by three rows. Stable slots: a command lives in one
    /// cell, and an empty cell is kept rather than removed, so the layout never reflows. The
    /// disposition comes from CommandGridRules.Fill; this class draws the fill and owns hover,
    /// disabled state, badges, cooldowns and tooltips.
    /// </summary>
    public sealed class CommandGrid
    {
        public const string StylePath = "PerimeterHud/CommandGrid";

        public readonly VisualElement Root;

        /// <summary>
        /// Two index spaces: slots is indexed by grid position (row * 5 + column), while cells is
        /// indexed by the GridCommand value, so lookups by command go through
        /// CommandGridLayout.SlotOf for slots and a plain cast for cells.
        /// </summary>
        readonly Slot[] slots;
        readonly GridCell[] cells;

        /// <summary>The action set and key version the slot keys were last read under.</summary>
        object keysFrom = KeysUnread;
        int keysVersion = -1;

        /// <summary>
        /// A private sentinel that equals no action set, null included, so the first Bind always
        /// reads the keys; keysVersion starting at -1 forces the same.
        /// </summary>
        static readonly object KeysUnread = new object();

        public Button ButtonOf(GridCommand command)
        {
            return slots[CommandGridLayout.SlotOf(command)].Button;
        }

        public VisualElement SlotOf(GridCommand command)
        {
            return slots[CommandGridLayout.SlotOf(command)].Root;
        }

        public TooltipTarget TipOf(GridCommand command)
        {
            return slots[CommandGridLayout.SlotOf(command)].Tip;
        }

        /// <summary>The key text a slot currently shows.</summary>
        public string KeyTextOf(GridCommand command)
        {
            return slots[CommandGridLayout.SlotOf(command)].KeyText;
        }

        public GridCell CellOf(GridCommand command)
        {
            // Reflects whatever the last Bind's Fill wrote; before any Bind the cells hold their
            // default values.
            return cells[(int) command];
        }

        /// <summary>True when any command is offered this frame.</summary>
        public bool Shown { get; private set; }

        public event Action<GridCommand> Pressed;

        public CommandGrid()
        {
            slots = new Slot[15];
            // Fill writes into this array in place each Bind, and TryKey bounds-checks command
            // indices against its length.
            cells = new GridCell[13];

            Root = InspectorUi.Box("inspector-side", "cmd-grid-side");
            Root.name = "command-grid";

            var sheet = Resources.Load<StyleSheet>(StylePath);
            if (sheet != null)
            {
                Root.styleSheets.Add(sheet);
            }

            var head = InspectorUi.Box("inspector-side-head");
            head.Add(InspectorUi.Glyph("glyph-target", "inspector-side-glyph"));
            var title = InspectorUi.Text("inspector-side-title");
            title.text = "Orders".ToUpperInvariant();
            head.Add(title);
            Root.Add(head);

            var grid = InspectorUi.Box("cmd-grid");
            Root.Add(grid);
            for (int r = 0; r < 3; r++)
            {
                var row = InspectorUi.Box("cmd-row");
                if (r == 0)
                {
                    row.AddToClassList("first");
                }

                grid.Add(row);
                for (int c = 0; c < 5; c++)
                {
                    // Row-major position, e.g. row 1, column 2 gives slot 7; only column 0 gets
                    // the "first" class.
                    int slot = r * 5 + c;
                    var slot_ = new Slot(this, CommandGridLayout.CommandAt(slot), c == 0);
                    slots[slot] = slot_;
                    row.Add(slot_.Root);
                }
            }

            // The grid stays hidden until a Bind finds at least one shown cell.
            HudText.SetDisplay(Root, false);
        }

        public void Bind(GridSelection selection)
        {
            // Keys: re-read only when the action set or a binding changed.
            object actions = PerimeterInput.Actions;
            // Reference comparison on the action set object, so swapping in a new set or bumping
            // KeyBindings.Version triggers a full reread of every slot's key text.
            if (actions != keysFrom || KeyBindings.Version != keysVersion)
            {
                keysFrom = actions;
                keysVersion = KeyBindings.Version;
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i].ReadKey();
                }
            }

            CommandGridRules.Fill(selection, cells);

            bool any = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                // A negative command marks a hole; it has no button, so binding it would fail.
                if (slot.Command < 0)
                {
                    continue; // empty cells stay empty
                }

                var filled = cells[slot.Command];
                slot.Bind(in filled);
                // Any single shown cell keeps the whole grid displayed.
                any |= filled.Shown;
            }

            Shown = any;
            HudText.SetDisplay(Root, any);
        }

        /// <summary>A grid key: a command the grid offers now and that is not disabled.</summary>
        public bool TryKey(GridCommand command)
        {
            int index = (int) command;
            // Checks run left to right. A false Shown blocks every key even if stale cells say
            // otherwise, and the bounds test guards the array read that follows.
            if (!Shown || index < 0 || index >= cells.Length || !cells[index].Shown || cells[index].Disabled)
            {
                return false;
            }

            // Returns true even when nothing subscribes to Pressed, so the caller treats the key
            // as consumed.
            Pressed?.Invoke(command);
            return true;
        }

        /// <summary>Sets or clears a slot's hover class, so a keyboard press lights the same slot a pointer would.</summary>
        public void ForceHover(GridCommand command, bool hover)
        {
            HudText.SetClass(slots[CommandGridLayout.SlotOf(command)].Root, "is-hover", hover);
        }

        void Press(int command)
        {
            // Reached only from slot buttons, which exist only for non-negative commands. Unlike
            // TryKey it does not consult the grid-wide Shown flag.
            if (command >= 0 && cells[command].Shown && !cells[command].Disabled)
            {
                Pressed?.Invoke((GridCommand) command);
            }
        }

        sealed class Slot
        {
            public readonly VisualElement Root;
            public readonly Button Button;
            public readonly TooltipTarget Tip;
            public readonly int Command;

            readonly Label key;
            readonly Label badge;
            readonly VisualElement cooldown;

            GridCell cell;
            int lastBadge = -1;
            float lastCooldown = -1f;

            public Slot(CommandGrid owner, int command, bool first)
            {
                Command = command;

                // Starts empty and not pickable. A hole stays this way for good, while a command
                // slot changes only when Bind gets a shown cell.
                Root = new VisualElement { pickingMode = PickingMode.Ignore };
                Root.AddToClassList("cmd-slot");
                Root.AddToClassList("empty");
                if (first)
                {
                    Root.AddToClassList("first");
                }

                if (command < 0)
                {
                    // The hole reserves its place and stays inert and silent.
                    return;
                }

                var which = (GridCommand) command;
                // The lambda captures the constructor parameter, so each button presses its own
                // command.
                Button = new Button(() => owner.Press(command))
                {
                    name = "cmd-" + which.ToString().ToLowerInvariant(),
                };
                Button.AddToClassList("cmd-cell");
                Button.Add(InspectorUi.Glyph(CommandGridLayout.GlyphOf(which), "cmd-glyph"));

                key = InspectorUi.Text("cmd-key");
                Button.Add(key);

                cooldown = new VisualElement { pickingMode = PickingMode.Ignore };
                cooldown.AddToClassList("cmd-cooldown");
                Button.Add(cooldown);
                HudText.SetDisplay(cooldown, false);

                badge = InspectorUi.Text("cmd-badge");
                Button.Add(badge);

                Root.Add(Button);

                // The tooltip hangs on the slot, not the button.
                Tip = TooltipTarget.On(Root, TipText);
                // Places the tooltip relative to the whole grid's root rather than the single
                // slot.
                Tip.PlaceBy = owner.Root;

                Root.pickingMode = PickingMode.Ignore;
                HudText.SetDisplay(Button, false);
            }

            /// <summary>The key text as drawn.</summary>
            public string KeyText => key?.text ?? "";

            public void ReadKey()
            {
                if (key != null)
                {
                    key.text = CommandGridLayout.KeyOf((GridCommand) Command);
                }
            }

            public void Bind(in GridCell value)
            {
                // Kept so TipText, which the tooltip calls later, reads the most recently bound
                // cell.
                cell = value;

                // An unshown cell keeps its slot but goes empty and stops picking.
                bool shown = value.Shown;
                HudText.SetClass(Root, "empty", !shown);
                HudText.SetDisplay(Button, shown);
                Root.pickingMode = shown ? PickingMode.Position : PickingMode.Ignore;
                if (!shown)
                {
                    // Hides a tooltip that is under the pointer at once, so it does not linger
                    // over a slot that just went empty.
                    if (Tip.Hovered)
                    {
                        Tip.HideNow();
                    }

                    return;
                }

                HudText.SetClass(Button, "on", value.On && !value.Disabled);
                HudText.SetClass(Root, "dead", value.Disabled);

                // Touch the enabled state only when it changes.
                if (Button.enabledSelf == value.Disabled)
                {
                    Button.SetEnabled(!value.Disabled);
                }

                // lastBadge starts at -1, so the first bind always writes. A badge of 0 hides the
                // label, though its text is still set.
                if (value.Badge != lastBadge)
                {
                    lastBadge = value.Badge;
                    HudText.SetDisplay(badge, value.Badge > 0);
                    badge.text = value.Badge.ToString(CultureInfo.InvariantCulture);
                }

                // Exact float comparison, with -1 forcing the first write. For example, 0.25 shows
                // the overlay at 25% width, and 0 hides it.
                if (value.Cooldown01 != lastCooldown)
                {
                    lastCooldown = value.Cooldown01;
                    HudText.SetDisplay(cooldown, value.Cooldown01 > 0f);
                    cooldown.style.width = Length.Percent(value.Cooldown01 * 100f);
                }

                Tip.Refresh();
            }

            string TipText()
            {
                // A null name or hint from the rules falls back to the per-command default copy.
                var name = cell.Name ?? Copy.GridCommandNames[Command];
                // Precedence: a disabled cell's reason comes first. Next, for Refit only, a
                // positive badge shows the waiting count. Otherwise the hint is used. For example,
                // a disabled Refit with no reason and badge 3 shows the waiting text for 3.
                string state = cell.Disabled && cell.Reason != null
                    ? cell.Reason
                    : Command == (int) GridCommand.Refit && cell.Badge > 0
                        ? Copy.GridRefitWaiting(cell.Badge)
                        : cell.Hint ?? Copy.GridCommandHints[Command];
                // Safe to read key here because tooltips are attached only to non-hole slots, and
                // those always create the key label.
                return Copy.GridTip(name, key.text, state);
            }
        }
    }
}
