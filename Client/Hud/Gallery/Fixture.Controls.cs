/*
 * Builds three HUD surfaces into the gallery stage for screenshot states: the control-group bar,
 * the idle-engineers button beside an empty bar, and the sandbox banner with its debug tools. Each
 * Build constructs fresh views on stage.Root, binds hand-made data chosen by the state slug, then
 * forces hover or focus where a state calls for it. The first two switch the root to position
 * picking and register a Cleanup that sets it back to Ignore; the sandbox fixture leaves picking
 * as it found it.
 */
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// The control bar in its states: every slot empty, three configured slots, a hovered cell,
    /// and the editing menu open on a slot.
    /// </summary>
    internal sealed class ControlGroupsFixture : GalleryFixture
    {
        public override string Name { get { return "session-control-groups"; } }
        public override string[] States { get { return new[] { "empty", "configured", "hover", "menu" }; } }

        private ControlGroupBarView view;

        public override void Build(GalleryStage stage, string state)
        {
            stage.Root.pickingMode = PickingMode.Position;

            view = new ControlGroupBarView(stage.Root, new NoActions());
            // Nine placeholder slots numbered 1 to 9, each with IconType -1 and an empty
            // composition, stand for unassigned groups; the "empty" state binds them unchanged.
            GroupSlotView[] slots = new GroupSlotView[9];
            for (int index = 0; index < 9; index++)
                slots[index] = new GroupSlotView { Slot = index + 1, IconType = -1, Composition = "" };
            if (state != "empty")
            {
                // Every state but "empty" overwrites array indexes 0, 1 and 4, that is slots 1, 2
                // and 5, and leaves the other six as placeholders.
                slots[0] = new GroupSlotView { Slot = 1, Count = 4, Active = true, IconType = 153, Composition = "4 Picket" };
                slots[1] = new GroupSlotView { Slot = 2, Count = 12, IconType = 154, Composition = "12 Dragoon" };
                slots[4] = new GroupSlotView { Slot = 5, Count = 1, IconType = 2, Composition = "1 Smelter" };
            }
            view.Bind(slots);
            // Cells[1] lines up with index 1 of the bound array, the configured slot 2, so the
            // forced hover falls on a filled cell.
            if (state == "hover")
                view.Cells[1].ForceHover = true;
            if (state == "menu")
                view.SetEditing(2);

            stage.Cleanup = delegate { stage.Root.pickingMode = PickingMode.Ignore; };
        }
    }

    /// <summary>
    /// The idle-engineers button beside an empty control bar, with three, one and no idle engineers,
    /// and with the button hovered.
    /// </summary>
    internal sealed class IdleEngineersFixture : GalleryFixture
    {
        public override string Name { get { return "session-idle-engineers"; } }

        public override string[] States { get { return new[] { "three", "one", "none", "hover" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            stage.Root.pickingMode = PickingMode.Position;

            ControlGroupBarView slotsView = new ControlGroupBarView(stage.Root, new NoActions());
            GroupSlotView[] slots = new GroupSlotView[9];
            for (int index = 0; index < 9; index++)
                slots[index] = new GroupSlotView { Slot = index + 1, IconType = -1, Composition = "" };
            slotsView.Bind(slots);

            IdleEngineerView idle = new IdleEngineerView(stage.Root, null);
            // "one" binds 1 and "none" binds 0; "three" and "hover" both fall through to 3, so the
            // hovered button shows three idle engineers.
            idle.Bind(state == "one" ? 1 : state == "none" ? 0 : 3);
            if (state == "hover")
                idle.Button.ForceHover = true;

            stage.Cleanup = delegate { stage.Root.pickingMode = PickingMode.Ignore; };
        }
    }

    /// <summary>The sandbox banner with its controls in their states: kind selected, meteor armed, and a hover.</summary>
    internal sealed class SandboxFixture : GalleryFixture
    {
        public override string Name { get { return "session-sandbox"; } }

        public override string[] States { get { return new[] { "on", "armed", "hover" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            new SandboxBannerView(stage.Root).Bind(true);
            DebugToolsView tools = new DebugToolsView(stage.Root, new NoActions());
            int[] kinds = DebugToolsView.EnemyTypes();
            // Only "armed" passes true and the second entry of EnemyTypes, so that array needs at
            // least two entries; every other state passes kind 0.
            tools.Bind(true, state == "armed", state == "armed" ? kinds[1] : 0);

            if (state == "hover")
            {
                tools.Meteor.ForceHover = true;
                tools.Enemies[0].ForceHover = true;
                tools.Drone.ForceFocus = true;
            }
        }
    }
}
