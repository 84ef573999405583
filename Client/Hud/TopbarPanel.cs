/*
 * Drives the top HUD strip. Mount instantiates the Topbar layout, wraps each meter and stock cell
 * in a view object, and wires the tooltips, the stock toggle and the layout callbacks that place
 * the tray and the wave slot. Each Frame feeds the economy feed, then re-binds the cells only when
 * the store's resource or local slice version moves. It rebuilds the tray state only when the UI
 * version moves. The stall pulse is applied every frame from the shared clock, and Frame does
 * nothing until Mount has set the context.
 */
using System;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The mass + energy meters, the ammo and charge stock cells, the engineer rating and the STOCK
    /// toggle that opens the depot tray, across the top of the HUD.
    /// Frame: re-bind on change, then the stall pulse on both meters.</summary>
    public sealed class TopbarPanel : IHudPanel
    {
        public const int Order = 100;

        /// <summary>
        /// Half-period of the stall pulse: the phase flips every 550 ms, so one on-off cycle of the
        /// track's pulse class takes 1100 ms.
        /// </summary>
        const double StallPulseMs = 550.0;

        /// <summary>One meter cell: stored / capacity, income and expense rates, and a fill bar with a ghost segment.</summary>
        internal sealed class MeterView
        {
            public readonly VisualElement Cell;
            public TooltipTarget Tip;
            /// <summary>
            /// Last reading passed to Bind; the tooltip callback and Pulse read it later, between
            /// binds.
            /// </summary>
            public MeterReading Reading;

            readonly VisualElement meter;
            readonly VisualElement track;
            readonly VisualElement fill;
            readonly VisualElement ghost;
            readonly HudLabel value, cap, income, expense;

            bool lastPulse;
            /// <summary>
            /// The float caches start at -1 so the first Bind always writes the style, since any
            /// percentage of 0 or more differs from -1 by more than the 0.05 threshold.
            /// </summary>
            float lastFill = -1;
            float lastGhostLeft = -1;
            float lastGhostWidth = -1;
            /// <summary>
            /// Starts true so a first reading without storage still takes the transition branch:
            /// value shows "--" and cap is hidden.
            /// </summary>
            bool lastHadStorage = true;

            public MeterView(VisualElement instance, string kind, string markClass)
            {
                Cell = instance.Q("cell");
                var mark = Cell.Q("mark");
                mark.AddToClassList(markClass);
                HudMarks.Apply(mark, kind);
                meter = instance.Q("meter");
                track = instance.Q("track");
                fill = instance.Q("fill");
                ghost = instance.Q("ghost");
                value = instance.Q<HudLabel>("value");
                value.Tone = HudTone.Hi;
                cap = instance.Q<HudLabel>("cap");
                cap.Tone = HudTone.Muted;
                income = instance.Q<HudLabel>("income");
                income.Tone = HudTone.Good;
                expense = instance.Q<HudLabel>("expense");
                expense.Tone = HudTone.Warn;
            }

            /// <summary>
            /// Stored and capacity are written only while there is storage. Without storage, the
            /// value text is set to "--" once, on the change from storage to none, and cap's
            /// display flips only when HasStorage changes.
            /// </summary>
            public void Bind(MeterReading m)
            {
                Reading = m;
                HudText.SetClass(meter, "stalled", m.Stalled);
                HudText.SetClass(meter, "no-storage", !m.HasStorage);
                if (m.HasStorage)
                {
                    value.SetNumber(m.Stored, HudFormat.LargeFn);
                    cap.SetNumber(m.Capacity, CapFn);
                }
                else if (lastHadStorage) value.Set("--");
                if (m.HasStorage != lastHadStorage) HudText.SetDisplay(cap, m.HasStorage);
                lastHadStorage = m.HasStorage;
                income.SetNumber(m.Income, HudFormat.RateFn);
                // Expense is passed to the formatter negated, so a rate of 2.5 is formatted from
                // -2.5.
                expense.SetNumber(-m.Expense, HudFormat.RateFn);
                SetPercent(fill, (float)m.Fraction * 100f, ref lastFill, false);
                // The ghost segment ends where the fill ends: with Fraction 0.6 and GhostFraction
                // 0.2 the fill is 60% wide, and the ghost starts at 40% and is 20% wide.
                SetPercent(ghost, (float)(m.Fraction - m.GhostFraction) * 100f, ref lastGhostLeft, true);
                var w = (float)m.GhostFraction * 100f;
                // Same 0.05-point threshold as SetPercent, done inline because the ghost needs
                // both its left and its width, each with its own cache.
                if (Math.Abs(w - lastGhostWidth) > 0.05f)
                {
                    lastGhostWidth = w;
                    ghost.style.width = Length.Percent(w);
                }
            }

            /// <summary>
            /// The track's pulse class is on only while the phase is on and the last reading was
            /// stalled, so a meter that stops stalling drops the class on the next call. A call
            /// that gives the same result as the last one touches nothing.
            /// </summary>
            public void Pulse(bool on)
            {
                var v = on && Reading.Stalled;
                if (v == lastPulse) return;
                lastPulse = v;
                HudText.SetClass(track, "pulse", v);
            }

            /// <summary>
            /// Writes a percentage to either style.left or style.width, skipping changes of 0.05
            /// points or less so small jitter does not re-style the element on every bind.
            /// </summary>
            static void SetPercent(VisualElement e, float percent, ref float last, bool left)
            {
                if (Math.Abs(percent - last) <= 0.05f) return;
                last = percent;
                if (left) e.style.left = Length.Percent(percent);
                else e.style.width = Length.Percent(percent);
            }
        }

        /// <summary>One stock cell: the item swatch and name over the VALUE / INCOME / EXPENSE figures.</summary>
        internal sealed class StockView
        {
            public readonly VisualElement Cell;
            public TooltipTarget Tip;

            readonly HudLabel value, income, expense;

            /// <summary>
            /// The item id sets the swatch and the upper-cased name label. There is no storage
            /// state here, so Bind writes all three figures every time.
            /// </summary>
            public StockView(VisualElement instance, int item)
            {
                Cell = instance.Q("cell");
                Cell.Q<ItemSwatch>("mark").Item = item;
                var name = instance.Q<HudLabel>("name");
                name.Tone = HudTone.Muted;
                name.SetUpper(Copy.ItemLabel(item));
                value = instance.Q<HudLabel>("value");
                value.Tone = HudTone.Hi;
                income = instance.Q<HudLabel>("income");
                income.Tone = HudTone.Good;
                expense = instance.Q<HudLabel>("expense");
                expense.Tone = HudTone.Warn;
            }

            public void Bind(double v, double inc, double exp)
            {
                value.SetNumber(v, HudFormat.LargeFn);
                income.SetNumber(inc, HudFormat.RateFn);
                expense.SetNumber(-exp, HudFormat.RateFn);
            }
        }

        HudContext context;
        EconomyFeed economy;

        MeterView mass, energy;
        StockView ammo, charge;
        VisualElement engineer, engineerRule;
        HudLabel engineerValue;
        TooltipTarget engineerTip;

        HudButton stockToggle;
        VisualElement trayLayer;
        DepotTray tray;
        bool trayShown;

        VisualElement waveSlot, waveGap;
        /// <summary>
        /// Last written gap width and slot left, -1 until first placement; PlaceWave compares
        /// against them with a half-pixel threshold.
        /// </summary>
        float lastGapWidth = -1, lastWaveLeft = -1;

        /// <summary>
        /// -1 means never bound, so the first Frame re-binds unless a slice already reports version
        /// -1.
        /// </summary>
        int resourcesVersion = -1, localVersion = -1, uiVersion = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("topbar", Order, () => new TopbarPanel());

        public VisualElement Root { get; private set; }

        /// <summary>The mass cell's tooltip.</summary>
        public TooltipTarget MassTip => mass?.Tip;

        /// <summary>
        /// Null while the tray is closed, even though the DepotTray instance is kept for reuse.
        /// </summary>
        public DepotTray Tray => trayShown ? tray : null;

        public void Mount(HudContext context)
        {
            this.context = context;
            economy = new EconomyFeed(context.Bridge);
            var asset = Resources.Load<VisualTreeAsset>("Topbar");
            var sheet = Resources.Load<StyleSheet>("TopbarStyle");
            // A missing layout asset falls back to an empty element so Mount still produces a
            // root; a missing style sheet is simply not added.
            Root = asset != null ? asset.Instantiate() : new VisualElement();
            Root.name = "topbar-panel";
            // Only the root ignores picking, so the full-width strip lets clicks through while its
            // children keep their own picking modes.
            Root.pickingMode = PickingMode.Ignore;
            Root.style.position = Position.Absolute;
            Root.style.left = 0;
            Root.style.right = 0;
            Root.style.top = 0;
            if (sheet != null) Root.styleSheets.Add(sheet);
            HudMarks.Use(Root);
            context.Root.Add(Root);

            var store = context.Store;

            mass = new MeterView(Root.Q("mass"), "mass", "hud-mark-mass");
            energy = new MeterView(Root.Q("energy"), "energy", "hud-mark-energy");
            // Meter tooltips read the cell's last Reading when invoked, so they show what the last
            // Bind pushed rather than a fresh store read.
            mass.Tip = TooltipTarget.On(mass.Cell, () =>
                MeterTip("Mass", mass.Reading, "Mass: no storage (no Commander in this session)"));
            energy.Tip = TooltipTarget.On(energy.Cell, () =>
                MeterTip("Energy bank", energy.Reading, "Energy bank: no storage on this grid"));

            var ammoItem = 3;
            var chargeItem = 4;
            ammo = new StockView(Root.Q("ammo"), ammoItem);
            charge = new StockView(Root.Q("charge"), chargeItem);
            // Stock tooltips, unlike the meter ones, read the store's current resource slice when
            // they are built.
            ammo.Tip = TooltipTarget.On(ammo.Cell, () =>
            {
                var r = store.Resources.Value;
                return Copy.ResourceTip(Copy.ItemLabel(ammoItem), r.Ammo, r.AmmoIncome, r.AmmoExpense);
            });
            charge.Tip = TooltipTarget.On(charge.Cell, () =>
            {
                var r = store.Resources.Value;
                return Copy.ResourceTip(Copy.ItemLabel(chargeItem), r.Charge, r.ChargeIncome, r.ChargeExpense);
            });

            engineer = Root.Q("engineer");
            engineerRule = Root.Q("engineer-rule");
            HudMarks.Apply(Root.Q("engineer-mark"), "production");
            engineerValue = engineer.Q<HudLabel>("value");
            engineerValue.Tone = HudTone.Hi;
            engineerTip = TooltipTarget.On(engineer,
                () => Copy.EngineerRatingTip(store.Resources.Value.EngineerRating,
                                             store.Local.Value.EngineerRatingCap));

            stockToggle = Root.Q<HudButton>("stock-toggle");
            // The click only flips the UI flag; the tray is attached or detached by BindTray when
            // a later Frame sees the UI version change.
            stockToggle.clicked += () => context.Ui.TrayOpen = !context.Ui.TrayOpen;
            trayLayer = Root.Q("topbar-tray-layer");
            // The tray is realigned whenever the stock group's geometry changes, as well as when
            // it opens.
            Root.Q("stock").RegisterCallback<GeometryChangedEvent>(_ => PlaceTray());

            waveSlot = TopbarSlots.Get(Root, TopbarSlot.Wave);
            waveGap = Root.Q("topbar-wave-gap");
            // Both the slot and its gap re-run PlaceWave, since a change in either one's size or
            // position affects the other.
            waveSlot.RegisterCallback<GeometryChangedEvent>(_ => PlaceWave());
            waveGap.RegisterCallback<GeometryChangedEvent>(_ => PlaceWave());
        }

        /// <summary>
        /// Reserves room for the wave slot and lines it up. The gap spacer takes the slot's width,
        /// then the slot's left is set to the gap's origin in the slot parent's coordinates. Before
        /// the first layout the width is NaN and nothing is placed.
        /// </summary>
        void PlaceWave()
        {
            var width = waveSlot.layout.width;
            if (float.IsNaN(width)) return;
            // The half-pixel threshold keeps a style write, and the GeometryChangedEvent it
            // triggers, from looping on sub-pixel differences.
            if (Mathf.Abs(width - lastGapWidth) > 0.5f)
            {
                lastGapWidth = width;
                waveGap.style.width = width;
            }
            var left = waveGap.ChangeCoordinatesTo(waveSlot.parent, Vector2.zero).x;
            if (!float.IsNaN(left) && Mathf.Abs(left - lastWaveLeft) > 0.5f)
            {
                lastWaveLeft = left;
                waveSlot.style.left = left;
            }
        }

        public void Frame(float deltaSeconds)
        {
            if (context == null) return;
            var store = context.Store;
            // The economy feed advances every frame with the clock and the local player id,
            // whether or not the cells re-bind.
            economy.Frame(context.Clock.NowMs, LocalPlayerId());

            // Either slice moving re-binds everything, because the engineer cell and the tray read
            // both.
            var redraw = store.Resources.Version != resourcesVersion ||
                         store.Local.Version != localVersion;
            if (redraw)
            {
                resourcesVersion = store.Resources.Version;
                localVersion = store.Local.Version;
                BindResources(store.Resources.Value, store.Local.Value);
            }
            if (context.Ui.Version != uiVersion)
            {
                uiVersion = context.Ui.Version;
                BindTray();
            }

            // One square-wave phase shared by both meters, so their stall pulses stay in step.
            var phaseOn = (long)(context.Clock.NowMs / StallPulseMs) % 2 == 0;
            mass.Pulse(phaseOn);
            energy.Pulse(phaseOn);
        }

        /// <summary>
        /// Prefers the game state's local player id, then falls back to the world session id, and
        /// returns an empty string when neither is set.
        /// </summary>
        static string LocalPlayerId()
        {
            var state = GameCore.State;
            if (state != null && !string.IsNullOrEmpty(state.LocalPlayerId))
                return state.LocalPlayerId;
            return World.SessionId ?? "";
        }

        void BindResources(ResourceSlice r, LocalSlice local)
        {
            mass.Bind(MeterReading.Read(r.MassStored, r.MassCapacity, r.MassIncome, r.MassExpense));
            // Energy uses the power supply as its income figure.
            energy.Bind(MeterReading.Read(r.EnergyStored, r.EnergyCapacity, r.PowerSupply, r.EnergyExpense));
            ammo.Bind(r.Ammo, r.AmmoIncome, r.AmmoExpense);
            charge.Bind(r.Charge, r.ChargeIncome, r.ChargeExpense);

            // The rating cell shows only for the engineer role with a rating cap.
            var rated = local.Role == (int)Perimeter.Sim.Role.Commander && local.EngineerRatingCap > 0;
            HudText.SetDisplay(engineer, rated);
            // The rule beside the engineer cell is shown and hidden together with it.
            HudText.SetDisplay(engineerRule, rated);
            if (rated)
            {
                // Packs rating and cap into one number so a single SetNumber call carries both,
                // and EngineerFn splits it back. Rating 7 with cap 12 becomes 7012, decoded as 7
                // and 12; this holds only while the cap stays below 1000.
                engineerValue.SetNumber(r.EngineerRating * 1000 + local.EngineerRatingCap, EngineerFn);
                // The full class is set once the rating reaches or passes the cap.
                HudText.SetClass(engineer, "full", r.EngineerRating >= local.EngineerRatingCap);
                engineerTip.Refresh();
            }

            mass.Tip.Refresh();
            energy.Tip.Refresh();
            ammo.Tip.Refresh();
            charge.Tip.Refresh();
            // A closed tray is not bound here; BindTray binds it on opening.
            if (trayShown) tray.Bind(r, local);
        }

        static readonly Func<double, string> CapFn = v => Copy.MeterCap(v);

        static readonly Func<double, string> EngineerFn = v =>
            Copy.EngineerRating((int)v / 1000, (int)v % 1000);

        /// <summary>
        /// Runs on each UI version change. The toggle's text and selected state always follow
        /// TrayOpen, but the tray is only attached or detached when the open state differs from
        /// what is shown.
        /// </summary>
        void BindTray()
        {
            var open = context.Ui.TrayOpen;
            stockToggle.SetText(open ? "STOCK −" : Copy.StockClosed(DepotTray.ItemCount));
            stockToggle.Selected = open;
            if (open == trayShown) return;
            trayShown = open;
            if (open)
            {
                // The tray is created on first open and reused after that; closing only detaches
                // its root.
                if (tray == null) tray = new DepotTray();
                trayLayer.Add(tray.Root);
                // Bound at once because BindResources skips the tray while it is closed, so its
                // figures may date from before.
                tray.Bind(context.Store.Resources.Value, context.Store.Local.Value);
                PlaceTray();
            }
            else tray?.Root.RemoveFromHierarchy();
        }

        /// <summary>Lines the tray layer's left edge up with the stock group. Re-runs on the stock group's
        /// geometry changes.</summary>
        void PlaceTray()
        {
            var stock = Root.Q("stock");
            // A NaN x means the stock group has not been laid out yet; the geometry callback runs
            // this again once it has been.
            if (stock == null || float.IsNaN(stock.layout.x)) return;
            var right = stock.ChangeCoordinatesTo(trayLayer.parent, Vector2.zero).x;
            trayLayer.style.left = right;
        }

        static string MeterTip(string name, MeterReading m, string noStorage)
        {
            // Cells without storage get the fixed no-storage line instead of the figures.
            if (!m.HasStorage) return noStorage;
            return Copy.MeterTip(name, m.Stored, m.Capacity, m.Income, m.Expense,
                                 m.Stalled, m.SecondsOfCover);
        }
    }
}
