/*
 * Registers the logistics inspector bodies and provides helpers they share. These cover style
 * attachment, mode and draft lookup with gallery overrides, and button builders that handle
 * right-click or swallow events. LogisticsHarvesterBody polls Mode, ModeStamp and Drafts.
 * Overrides take the place of the game's mode and draft store, and each change increments
 * overrideVersion so those polls notice it. LogisticsPopoverLayer keeps at most one popover inside
 * its root and places it above an anchor element.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    public static class LogisticsBodies
    {
        public const string Depot = "logistics-depot";
        public const string DronePad = "logistics-drone-pad";
        public const string Splitter = "logistics-splitter";
        public const string Garage = "logistics-harvester-garage";
        public const string Harvester = "logistics-harvester";
        public const string Refinery = "logistics-titanium-refinery";
        public const string Substrate = "logistics-substrate";

        /// <summary>
        /// Passed as the order value to the three predicate-based registrations below.
        /// </summary>
        public const int OrderOverFamily = 190;
        public const string StylePath = "PerimeterHud/Logistics";

        /// <summary>
        /// Unity runs this at subsystem registration, so the bodies are registered before any scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void OnLoad() { Register(); }

        public static void Register()
        {
            // The Garage and the Harvester map to the same body class, which tells them apart in
            // Bind by the selection's structure type.
            InspectorBodies.Register(Garage, SelectionKind.Entity, (int)StructureType.HarvesterGarage,
                () => new LogisticsHarvesterBody());
            InspectorBodies.Register(Harvester, SelectionKind.Entity, (int)UnitType.Harvester,
                () => new LogisticsHarvesterBody());
            InspectorBodies.Register(Refinery, SelectionKind.Entity, (int)StructureType.TitaniumRefinery,
                () => new LogisticsRefineryBody());
            InspectorBodies.Register(DronePad, SelectionKind.Entity, (int)StructureType.SupplyDronePad,
                () => new LogisticsDronePadBody());

            // These entries match by predicate rather than by type id. Substrate matches a built
            // entity with a non-empty SubstrateState.
            InspectorBodies.Register(Depot, OrderOverFamily,
                v => v.Kind == SelectionKind.Entity && v.Shape == InspectorShape.Depot, () => new LogisticsDepotBody());
            InspectorBodies.Register(Splitter, OrderOverFamily,
                v => v.Kind == SelectionKind.Entity && !v.Unbuilt && TypeTables.IsSplitterType(v.Type),
                () => new LogisticsSplitterBody());
            InspectorBodies.Register(Substrate, OrderOverFamily,
                v => v.Kind == SelectionKind.Entity && !v.Unbuilt && v.Selection.SubstrateState.Length > 0,
                () => new LogisticsSubstrateBody());
        }

        public static void AttachStyle(InspectorFrame frame)
        {
            InspectorBodiesA.AttachStyle(frame);
            // The sheet is loaded once and cached. If loading returns null, the load is retried on
            // the next call.
            if (sheet == null) sheet = Resources.Load<StyleSheet>(StylePath);
            // The Contains check keeps repeated mounts from adding the same sheet to the dock
            // twice.
            if (sheet != null && !frame.Dock.styleSheets.Contains(sheet)) frame.Dock.styleSheets.Add(sheet);
        }

        public static Perimeter.Client.Game.GameMode Mode(InspectorView v)
        {
            // While an override is set it wins over the game's mode. Without a game the mode is
            // Idle.
            if (HasModeOverride) return ModeOverride;
            var game = v == null || v.Context == null ? null : v.Context.Game;
            return game == null ? Perimeter.Client.Game.GameMode.Idle : game.Mode;
        }

        /// <summary>Overrides can alternate between picking and idle without changing the game's mode
        /// version, so they need a synthetic stamp while ordinary mode changes keep their monotonic version.</summary>
        public static int ModeStamp(InspectorView v)
        {
            // For example, the first override gives stamp -1 and the second gives -2. After
            // ResetOverrides the game's version comes back, so that change also triggers a rebind.
            if (HasModeOverride) return -overrideVersion;
            var game = v == null || v.Context == null ? null : v.Context.Game;
            return game == null ? 0 : game.ModeVersion;
        }

        public static HarvesterRouteDrafts Drafts
        {
            get
            {
                // The override store takes precedence. When no override is set and
                // OrdersCore.Input is null, the result is null, which callers treat as having no
                // drafts.
                return DraftsOverride ?? (OrdersCore.Input == null ? null : OrdersCore.Input.Drafts);
            }
        }

        public static Perimeter.Client.Game.GameMode ModeOverride { get; private set; } = Perimeter.Client.Game.GameMode.Idle;
        public static bool HasModeOverride { get; private set; }

        public static void SetModeOverride(Perimeter.Client.Game.GameMode mode)
        {
            HasModeOverride = true;
            ModeOverride = mode;
            // Incrementing the version changes ModeStamp, so bodies that poll it rebind even when
            // the new mode equals the old one.
            overrideVersion++;
        }

        public static HarvesterRouteDrafts DraftsOverride;

        public static void ArmDroneStopForGallery(int padId, int slot, int role)
        {
            SetModeOverride(Perimeter.Client.Game.GameMode.PickDroneStop(padId, slot, role));
        }

        public static void ArmHarvesterStopForGallery(int unitId, bool refinery)
        {
            SetModeOverride(Perimeter.Client.Game.GameMode.PickHarvesterRoute(unitId,
                refinery ? HarvesterStop.Refinery : HarvesterStop.Primary));
        }

        public static void DraftPrimaryForGallery(int unitId, int x, int y)
        {
            // The override store is created lazily on the first gallery draft. Only the primary
            // cell is set; the refinery stays unset.
            DraftsOverride = DraftsOverride ?? new HarvesterRouteDrafts();
            var draft = new HarvesterRouteDraft { HasPrimary = true, PrimaryX = x, PrimaryY = y };
            DraftsOverride.Set(unitId, ref draft);
        }

        public static void ResetOverrides()
        {
            HasModeOverride = false;
            ModeOverride = Perimeter.Client.Game.GameMode.Idle;
            // The reset also increments the version, so bodies drop a gallery mode on their next
            // poll.
            overrideVersion++;
            DraftsOverride = null;
        }

        static StyleSheet sheet;
        static int overrideVersion;

        public static VisualElement Hit(params string[] classes)
        {
            // Position picking lets the element receive pointer events.
            var element = new VisualElement { pickingMode = PickingMode.Position };
            for (var i = 0; i < classes.Length; i++) element.AddToClassList(classes[i]);
            return element;
        }

        public static Button Btn(Action onClick, Action onRightClick, params string[] classes)
        {
            var button = new Button(onClick);
            for (var i = 0; i < classes.Length; i++) button.AddToClassList(classes[i]);
            if (onRightClick != null) OnRightClick(button, onRightClick);
            return button;
        }

        public static void OnRightClick(VisualElement element, Action action)
        {
            element.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Button 1 is the secondary mouse button. Stopping propagation keeps the
                // right-click from reaching ancestor handlers.
                if (evt.button != 1) return;
                evt.StopPropagation();
                action();
            }, TrickleDown.NoTrickleDown);
        }

        /// <summary>Stops pointer down, pointer up and click events from leaving the element.</summary>
        public static void Swallow(VisualElement element)
        {
            element.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            element.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            element.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
        }
    }

    /// <summary>A single popover layer. Hidden popovers are fully removed from the hierarchy.</summary>
    public sealed class LogisticsPopoverLayer
    {
        public LogisticsPopoverLayer(VisualElement host)
        {
            // The layer ignores picking, so clicks outside an open popover pass through to the HUD
            // below.
            Root = new VisualElement { pickingMode = PickingMode.Ignore };
            Root.AddToClassList("logistics-layer");
            host.Add(Root);
        }

        public readonly VisualElement Root;
        VisualElement popover;
        VisualElement anchor;
        bool alignLeft;
        /// <summary>
        /// NaN never compares equal, so the first Place after creation or after Show always writes
        /// both offsets.
        /// </summary>
        float lastLeft = float.NaN;
        float lastBottom = float.NaN;

        public VisualElement Open { get { return popover; } }
        public VisualElement Anchor { get { return anchor; } }

        public void Show(VisualElement content, VisualElement anchorElement, bool left = false)
        {
            // Only a different previous popover is removed. Showing the same content again keeps
            // it in place and re-anchors it.
            if (popover != null && popover != content) popover.RemoveFromHierarchy();
            popover = content;
            anchor = anchorElement;
            alignLeft = left;
            if (content.parent != Root) Root.Add(content);
            // BringToFront draws the layer above the host's other children.
            Root.BringToFront();
            lastLeft = lastBottom = float.NaN;
            Place();
        }

        public void Hide()
        {
            if (popover != null) popover.RemoveFromHierarchy();
            popover = null;
            anchor = null;
        }

        public void Place()
        {
            // Placing needs an open popover and an anchor that is attached to a panel.
            if (popover == null || anchor == null || anchor.panel == null) return;
            var rect = Root.WorldToLocal(anchor.worldBound);
            var height = Root.layout.height;
            // Layout values are NaN before the first layout pass, so placement waits until they
            // resolve.
            if (float.IsNaN(height) || float.IsNaN(rect.x)) return;
            // The left offset is the anchor's left edge when aligning left, otherwise its centre,
            // and the centred class is then set.
            var left = alignLeft ? rect.xMin : rect.center.x;
            // Measures from the layer's bottom to the anchor's top, so the popover sits right
            // above the anchor. For example, height 800 with yMin 600 gives bottom 200.
            var bottom = height - rect.yMin;
            // Each style value is written only when it changes, which avoids needless style
            // updates when Place runs repeatedly.
            if (!left.Equals(lastLeft))
            {
                lastLeft = left;
                popover.style.left = left;
            }
            if (!bottom.Equals(lastBottom))
            {
                lastBottom = bottom;
                popover.style.bottom = bottom;
            }
            HudText.SetClass(popover, "centred", !alignLeft);
        }
    }
}
