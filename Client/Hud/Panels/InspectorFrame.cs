/*
 * Loads a layout and style sheet from Resources and builds the inspector dock under a parent
 * element. It looks up the named cards once, so callers get fixed references to each card's shell
 * and body. A mounted body fills the zones and registers per-frame leaves, and ClearBody empties
 * the four body zones and both leaf lists together. The portrait, alert, title and stat setters
 * keep the last values they painted and change the element tree only when something differs. The
 * stat line is a pool of StatView rows that only grows: each row binds to a fact or a chip, and
 * rows past the needed count are hidden.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>The Inspector's Element tree: the dock, its three cards, and the leaves that live in them.</summary>
    public sealed class InspectorFrame
    {
        /// <summary>
        /// Both paths are Resources.Load keys with no file extension. The constructor throws if
        /// either asset does not load.
        /// </summary>
        public const string LayoutPath = "PerimeterHud/InspectorLayout";
        public const string StylePath = "PerimeterHud/Inspector";

        public readonly VisualElement Dock;     // The whole thing, show/hide.
        public readonly VisualElement Panel;

        // A shell is a whole card; a zone is the body inside it. Zones are the bodies' mount targets.
        public readonly VisualElement ModeZone;    // The mode card's body.
        internal readonly VisualElement ModeShell; // The mode card.
        public readonly VisualElement BodyZone;    // The main body.
        public readonly VisualElement ControlsZone; // The controls card's body.
        internal readonly VisualElement ControlsShell; // The controls card.
        internal readonly VisualElement UnitBarZone; // The multi-select unit bar.
        public readonly VisualElement SideZone;    // The side card's body.
        internal readonly VisualElement SideShell; // The side card; the command card mounts here.

        /// <summary>
        /// The outer cards that UpdateZones hides when nothing inside them is showing.
        /// </summary>
        readonly VisualElement mode;
        readonly VisualElement controls;
        readonly VisualElement alert;
        readonly Label alertText;
        /// <summary>
        /// The caller's alert text before it is upper-cased, passed by ref to HudText.SetUpper. The
        /// alert tooltip reads it, and SetAlert sets it back to null when the alert clears.
        /// </summary>
        string lastAlertSource;
        readonly Label title;
        string lastTitleSource;
        readonly VisualElement stats;
        /// <summary>
        /// Rows are added but never removed; SetStats hides any surplus instead.
        /// </summary>
        readonly List<StatView> statViews = new List<StatView>();

        // Per-frame leaves registered by the mounted body.
        readonly List<WorkColumn> leaves = new List<WorkColumn>();
        /// <summary>
        /// Each callback gets (nowTick, dtMs, nowMs) in the same order as WorkColumn.Frame. Both
        /// lists belong to the current body and are cleared with it.
        /// </summary>
        readonly List<Action<double, float, double>> frameLeaves = new List<Action<double, float, double>>();

        readonly VisualElement portrait;
        readonly VisualElement portraitArt;
        readonly VisualElement portraitIntegrity;
        readonly HudSegments portraitSegments;
        readonly Label portraitFigure;
        Sprite lastPortrait;
        /// <summary>
        /// Tells "never set" apart from a cached null sprite, so the first SetPortrait applies its
        /// sprite even when that sprite is null.
        /// </summary>
        bool portraitSet;
        /// <summary>
        /// int.MinValue means nothing is painted yet, so the first call with a positive top always
        /// repaints. The integrity tooltip also reads these two values.
        /// </summary>
        int lastPortraitNow = int.MinValue;
        int lastPortraitTop = int.MinValue;
        /// <summary>
        /// The state class now on the integrity cluster, "hurt", "crit" or null.
        /// </summary>
        string portraitState;

        public HudContext Context { get; }

        public InspectorFrame(VisualElement parent, HudContext context)
        {
            Context = context;
            // Resources.Load returns null when no asset of that type is at the path, which is what
            // the check below catches.
            var layout = Resources.Load<VisualTreeAsset>(LayoutPath);
            var style = Resources.Load<StyleSheet>(StylePath);
            if (layout == null || style == null)
            {
                throw new InvalidOperationException($"inspector layout or style missing under Resources/{LayoutPath}");
            }

            // Instantiate returns a template container, and the dock is pulled out of it by name.
            // Attaching the style sheet to the dock lets its rules reach every card below it.
            Dock = layout.Instantiate().Q("inspector-dock");
            Dock.styleSheets.Add(style);
            parent.Add(Dock);
            Panel = Dock.Q("inspector-panel");
            alert = Dock.Q("alert");
            alertText = Dock.Q<Label>("alert-text");
            title = Dock.Q<Label>("title");
            stats = Dock.Q("stats");
            mode = Dock.Q("mode");
            ModeShell = Dock.Q("mode-shell");
            ModeZone = Dock.Q("mode-body");
            BodyZone = Dock.Q("body");
            controls = Dock.Q("controls");
            ControlsShell = Dock.Q("controls-shell");
            ControlsZone = Dock.Q("controls-body");
            UnitBarZone = Dock.Q("units");
            SideZone = Dock.Q("side-body");
            SideShell = Dock.Q("side-shell");
            // The alert's tooltip is its full, un-uppercased text...
            TooltipTarget.On(alert, () => lastAlertSource ?? "");
            portrait = Dock.Q("portrait");
            portraitArt = Dock.Q("portrait-art");
            portraitIntegrity = Dock.Q("portrait-integrity");
            portraitSegments = Dock.Q<HudSegments>("portrait-segments");
            portraitFigure = Dock.Q<Label>("portrait-figure");
            // ...the tag labels the integrity figures...
            Dock.Q<Label>("portrait-tag").text = "HP".ToUpperInvariant();
            // ...and the integrity cluster's tip reads the last painted values.
            TooltipTarget.On(portraitIntegrity, () => Copy.IntegrityTip(lastPortraitNow, lastPortraitTop));
        }

        /// <summary>Shows the subject's art and its integrity readout. The value band repaints only when it moves.</summary>
        internal void SetPortrait(Sprite sprite, int now, int top)
        {
            // Integrity shows only when top is positive, which also keeps the division below from
            // running with a zero divisor.
            bool integrity = top > 0;
            // The portrait shows while either the art or the integrity readout has something to show.
            HudText.SetDisplay(portrait, sprite != null | integrity);
            // The art is reapplied only when the sprite reference changes. The integrity band is
            // handled separately below.
            if (!portraitSet || sprite != lastPortrait)
            {
                portraitSet = true;
                lastPortrait = sprite;
                Icons.ApplyIcon(portraitArt, sprite);
            }

            HudText.SetDisplay(portraitIntegrity, integrity);
            // Hidden integrity, or the same now/top as last time, leaves the band, figure and
            // classes as they were.
            if (!integrity || now == lastPortraitNow && top == lastPortraitTop)
            {
                return;
            }

            lastPortraitNow = now;
            lastPortraitTop = top;
            // The band fills by the fraction left. For example, now 30 and top 120 give 0.25.
            portraitSegments.SetValue((float)now / top);
            portraitFigure.text = Copy.IntegrityFigure(now, top);
            // Only Hurt and Crit have a class. Any other state maps to null, which means no state
            // class.
            var state = InspectorRules.IntegrityState(now, top) switch
            {
                ChipState.Hurt => "hurt",
                ChipState.Crit => "crit",
                _ => null,
            };
            // The old class is removed before the new one is added, so the cluster carries at most
            // one state class.
            if (state != portraitState)
            {
                if (portraitState != null)
                {
                    portraitIntegrity.RemoveFromClassList(portraitState);
                }

                portraitState = state;
                if (state != null)
                {
                    portraitIntegrity.AddToClassList(state);
                }
            }
        }

        /// <summary>
        /// Leaves run in the order they are added. The WorkColumn overload and the plain callback
        /// overload go into separate lists.
        /// </summary>
        public void AddLeaf(WorkColumn column) => leaves.Add(column);
        public void AddLeaf(Action<double, float, double> leaf) => frameLeaves.Add(leaf);

        internal void SetShown(bool shown) => HudText.SetDisplay(Dock, shown);

        /// <summary>
        /// Called by the panel when a body unmounts. The unit bar zone, title, stats and alert are
        /// left alone, because the next Bind rewrites them.
        /// </summary>
        internal void ClearBody()
        {
            ModeZone.Clear();
            BodyZone.Clear();
            ControlsZone.Clear();
            SideZone.Clear();
            leaves.Clear();
            frameLeaves.Clear();
        }

        /// <summary>
        /// All WorkColumns run first, then the plain callbacks, each list in the order it was
        /// filled.
        /// </summary>
        internal void Frame(double nowTick, float dtMs, double nowMs)
        {
            for (var i = 0; i < leaves.Count; i++)
            {
                leaves[i].Frame(nowTick, dtMs, nowMs);
            }

            for (var i = 0; i < frameLeaves.Count; i++)
            {
                frameLeaves[i](nowTick, dtMs, nowMs);
            }
        }

        /// <summary>
        /// The "bad" class is set even when the text is null, so it follows the latest call whether
        /// the alert is shown or hidden.
        /// </summary>
        internal void SetAlert(string text, bool bad)
        {
            HudText.SetDisplay(alert, text != null);
            HudText.SetClass(alert, "bad", bad);
            if (text != null)
            {
                HudText.SetUpper(alertText, text, ref lastAlertSource);
            }
            else
            {
                // Cleared: the next real value rewrites the label.
                lastAlertSource = null;
            }
        }

        /// <summary>The alert's drawn text, or null while the alert is hidden.</summary>
        public string AlertText => alert.style.display == DisplayStyle.None ? null : alertText.text;
        /// <summary>The subject's Caption, drawn.</summary>
        public string TitleText => title.text;

        /// <summary>
        /// A null name is shown as an empty title.
        /// </summary>
        internal void SetTitle(string name) => HudText.SetUpper(title, name ?? "", ref lastTitleSource);

        // The titled readout: the facts the body collected, then the chips, through one pool of rows.
        internal void SetStats(InspectorFacts facts, ChipSpec[] chips, int chipCount)
        {
            // Facts fill the first rows and chips follow them. For example, 2 facts and 3 chips
            // give 5 rows: rows 0–1 bind facts[0..1] and rows 2–4 bind chips[0..2].
            var count = facts.Count + chipCount;
            while (statViews.Count < count)
            {
                var view = new StatView();
                statViews.Add(view);
                stats.Add(view.Root);
            }

            // The loop covers the whole pool, so rows left over from an earlier, longer readout
            // are hidden here.
            for (var i = 0; i < statViews.Count; i++)
            {
                var view = statViews[i];
                if (i >= count)
                {
                    HudText.SetDisplay(view.Root, false);
                    continue;
                }

                HudText.SetDisplay(view.Root, true);
                // Only row 0 carries "first", which lets the style treat the leading row on its
                // own.
                HudText.SetClass(view.Root, "first", i == 0);
                if (i < facts.Count)
                {
                    view.BindFact(facts[i]);
                }
                else
                {
                    // chipCount must not be larger than chips.Length, because the chip index runs
                    // from 0 up to chipCount − 1.
                    view.BindChip(chips[i - facts.Count]);
                }
            }

            // No fact and no chip, no line.
            HudText.SetDisplay(stats, count > 0);
        }

        /// <summary>Cards whose rows have all stopped showing are hidden with them.</summary>
        internal void UpdateZones()
        {
            // Each card or zone shows only while InspectorUi.AnyShown finds shown content in it.
            // The side card is not handled here.
            HudText.SetDisplay(mode, InspectorUi.AnyShown(mode));
            HudText.SetDisplay(BodyZone, InspectorUi.AnyShown(BodyZone));
            // With nothing in the controls card, the card itself is hidden.
            HudText.SetDisplay(controls, InspectorUi.AnyShown(controls));
            HudText.SetDisplay(UnitBarZone, InspectorUi.AnyShown(UnitBarZone));
        }

        /// <summary>
        /// The index must be below the pool size. The row it returns may be hidden.
        /// </summary>
        internal VisualElement StatAt(int index) => statViews[index].Root;

        /// <summary>One stat line in the Status card's strip: either a fact from the body or a resource chip,
        /// each with its own tooltip.</summary>
        sealed class StatView
        {
            /// <summary>
            /// Holds a separator, an icon, an item swatch, the main text and the "/max" cap, in
            /// that order.
            /// </summary>
            public readonly VisualElement Root;
            readonly VisualElement icon;
            readonly VisualElement swatch;
            readonly Label text;
            readonly Label cap;
            /// <summary>
            /// Each cache field remembers what was last applied, so the setters below change
            /// classes or text only when a value differs.
            /// </summary>
            string glyphClass;
            string hudIcon;
            string kindClass;
            string stateClass;
            string factTip;
            ChipSpec chip;
            bool isChip;
            /// <summary>
            /// Starts at -1, so the first fact always updates item. A swatch is applied only for a
            /// positive item.
            /// </summary>
            int item = -1;
            double lastValue = double.NaN; // Sentinel: the first BindChip always paints.
            bool lastEarns;
            int lastMax = int.MinValue;
            string lastText;

            public StatView()
            {
                Root = new VisualElement();
                Root.AddToClassList("inspector-stat");
                Root.Add(InspectorUi.Box("inspector-sep"));

                icon = InspectorUi.Box("inspector-stat-icon");
                Root.Add(icon);
                swatch = InspectorUi.Box("inspector-stat-swatch");
                Root.Add(swatch);
                text = InspectorUi.Text("inspector-stat-text");
                Root.Add(text);
                cap = InspectorUi.Text("inspector-cap");
                Root.Add(cap);

                // The tooltip is built when it is asked for, from whatever the row is bound to at
                // that moment.
                TooltipTarget.On(Root, Tip);
            }

            public void BindFact(in InspectorFact fact)
            {
                isChip = false;
                SetKind("inspector-fact", null);
                factTip = fact.Tip;
                SetIcon(fact.Glyph, fact.HudIcon);
                // The swatch art is reapplied only when the item changes. Its visibility is set on
                // every call.
                if (fact.Item != item)
                {
                    item = fact.Item;
                    if (item > 0)
                    {
                        Icons.ApplyItemSwatch(swatch, item);
                    }
                }

                HudText.SetDisplay(swatch, fact.Item > 0);
                HudText.SetDisplay(cap, false);
                lastValue = double.NaN; // A fact is not a chip: the next one repaints.
                // Compared by ordinal. A null text is cached as null and drawn as an empty string.
                if (!string.Equals(lastText, fact.Text, StringComparison.Ordinal))
                {
                    lastText = fact.Text;
                    text.text = fact.Text ?? "";
                }
            }

            public void BindChip(in ChipSpec spec)
            {
                isChip = true;
                chip = spec;
                // Any kind other than Mass or Power gets the "hp" class.
                var kind = spec.Kind switch
                {
                    ChipKind.Mass => "mass",
                    ChipKind.Power => "pwr",
                    _ => "hp",
                };
                SetKind(kind, StateClass(spec.State));
                switch (spec.Kind)
                {
                    case ChipKind.Mass:
                        SetIcon(null, "mass");
                        break;
                    case ChipKind.Power:
                        // The power bolt follows the state: Off gives the crossed-out glyph, Warn
                        // the half glyph, and anything else the full bolt.
                        SetIcon(spec.State == ChipState.Off ? "glyph-bolt-off"
                            : spec.State == ChipState.Warn ? "glyph-bolt-half"
                            : "glyph-bolt", null);
                        break;
                    default:
                        SetIcon("glyph-shield", null);
                        break;
                }

                HudText.SetDisplay(swatch, false);
                lastText = null; // Off the fact path: the next fact rewrites its text.
                var isIntegrity = spec.Kind == ChipKind.Integrity;
                // Repaints when the value or the earns flag changes. For integrity it also
                // repaints when the max changes, because the cap shows it.
                if (!spec.Value.Equals(lastValue) || spec.Earns != lastEarns || isIntegrity && spec.Max != lastMax)
                {
                    lastValue = spec.Value;
                    lastEarns = spec.Earns;
                    lastMax = spec.Max;
                    text.text = isIntegrity ? HudFormat.IntFn(spec.Value) : HudFormat.Flow(spec.Value, spec.Earns);
                    // For example, 80 of 100 shows HudFormat.IntFn(80) with the cap "/100". At
                    // full health, or for non-integrity chips, the cap is hidden.
                    var damaged = isIntegrity && spec.Value < spec.Max;
                    HudText.SetDisplay(cap, damaged);
                    if (damaged)
                    {
                        // The invariant culture keeps the digits free of locale grouping.
                        cap.text = "/" + spec.Max.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            /// <summary>
            /// A fact returns its stored tip. A chip builds its sentence from chip.Tip. Integrity
            /// truncates Value to int, and None or any unlisted tip gives "".
            /// </summary>
            string Tip() =>
                !isChip ? factTip ?? ""
                : chip.Tip switch
                {
                    ChipTip.Integrity => Copy.IntegrityTip((int)chip.Value, chip.Max),
                    ChipTip.EarnsMass => Copy.EarnsMassTip(HudFormat.Trim(chip.Value)),
                    ChipTip.EarnsNoMass => "Switched off: earns no Mass",
                    ChipTip.SpendsMass => Copy.SpendsMassTip(HudFormat.Trim(chip.Value)),
                    ChipTip.SpendsNoMass => "Building nothing: spends no Mass",
                    ChipTip.SuppliesPower => Copy.SuppliesPowerTip(HudFormat.Trim(chip.Value)),
                    ChipTip.DrawsPower => Copy.DrawsPowerTip(HudFormat.Trim(chip.Value)),
                    ChipTip.DrawsPowerSplit => Copy.DrawsPowerSplitTip(
                        HudFormat.Trim(chip.Value), HudFormat.Trim(chip.TipA), HudFormat.Trim(chip.TipB)),
                    ChipTip.ShieldUses => Copy.ShieldUsesTip(HudFormat.Trim(chip.Value)),
                    ChipTip.ShieldOff => "Shield off: uses no Energy",
                    _ => "",
                };

            /// <summary>
            /// The kind and state classes are each swapped out, never stacked. "inspector-chip"
            /// goes on every kind except "inspector-fact".
            /// </summary>
            void SetKind(string kind, string state)
            {
                if (kind != kindClass)
                {
                    if (kindClass != null)
                    {
                        Root.RemoveFromClassList(kindClass);
                    }

                    kindClass = kind;
                    Root.AddToClassList(kind);
                    HudText.SetClass(Root, "inspector-chip", kind != "inspector-fact");
                }

                if (state != stateClass)
                {
                    if (stateClass != null)
                    {
                        Root.RemoveFromClassList(stateClass);
                    }

                    stateClass = state;
                    if (state != null)
                    {
                        Root.AddToClassList(state);
                    }
                }
            }

            /// <summary>
            /// A mask name wins over a glyph. With a mask set, the glyph class is removed, so a
            /// Mass chip shows only the HUD mask icon.
            /// </summary>
            void SetIcon(string glyph, string mask)
            {
                if (mask != hudIcon)
                {
                    hudIcon = mask;
                    Icons.ApplyIcon(icon, mask != null ? Icons.Hud(mask) : null);
                    HudText.SetClass(icon, "hud-mask", mask != null);
                }

                var wanted = mask != null ? null : glyph;
                if (wanted != glyphClass)
                {
                    if (glyphClass != null)
                    {
                        icon.RemoveFromClassList(glyphClass);
                    }

                    glyphClass = wanted;
                    HudText.SetClass(icon, "glyph", wanted != null);
                    if (wanted != null)
                    {
                        icon.AddToClassList(wanted);
                    }
                }

                // The icon is hidden only when there is neither a glyph nor a mask.
                HudText.SetDisplay(icon, glyph != null || mask != null);
            }

            /// <summary>
            /// Ok, and any state not listed, maps to null, so no state class is added.
            /// </summary>
            static string StateClass(ChipState state) => state switch
            {
                ChipState.Spend => "spend",
                ChipState.On => "on",
                ChipState.Warn => "warn",
                ChipState.Off => "off",
                ChipState.Hurt => "hurt",
                ChipState.Crit => "crit",
                _ => null,
            };
        }
    }
}
