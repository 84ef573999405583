using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// Shared element kit for the inspector panel, which builds its markup in code.
    /// </summary>
    public static class InspectorUi
    {
        public static VisualElement Box(params string[] classes)
        {
            // Ignoring picking keeps these decorative containers from taking pointer events away
            // from the buttons and tooltip roots they sit in.
            VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
            for (int i = 0; i < classes.Length; i++) element.AddToClassList(classes[i]);
            return element;
        }

        public static VisualElement Glyph(string glyph, string extraClass = null)
        {
            VisualElement element = Box("glyph");
            if (glyph != null) element.AddToClassList(glyph);
            if (extraClass != null) element.AddToClassList(extraClass);
            return element;
        }

        public static Label Text(params string[] classes)
        {
            Label label = new Label { pickingMode = PickingMode.Ignore };
            for (int i = 0; i < classes.Length; i++) label.AddToClassList(classes[i]);
            return label;
        }

        /// <summary>
        /// Swaps a glyph class: removes the current one and adds the next, doing nothing when they match.
        /// </summary>
        public static void SwapGlyph(VisualElement element, ref string current, string next)
        {
            // String == compares contents, so rebinding an equal class name, or null to null,
            // touches nothing.
            if (current == next) return;
            if (current != null) element.RemoveFromClassList(current);
            current = next;
            if (next != null) element.AddToClassList(next);
        }

        public static VisualElement BodyRow(string variant = null)
        {
            VisualElement row = Box("inspector-body");
            if (variant != null) row.AddToClassList(variant);
            return row;
        }

        /// <summary>
        /// Whether a sections container has any shown section; a group container counts only when one of its
        /// own children is shown.
        /// </summary>
        public static bool AnyShown(VisualElement parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                VisualElement child = parent[i];
                // Only an inline display of None counts as hidden here. A child hidden by a
                // stylesheet rule alone still counts as shown.
                if (child.style.display.value == DisplayStyle.None && child.style.display.keyword == StyleKeyword.Undefined) continue;
                // A group container counts as shown only when it has at least one shown child,
                // checked recursively. Any other shown child ends the search at once.
                if (!child.ClassListContains("inspector-group") || AnyShown(child)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One inventory slot: item icon square with optional multiplier chip and count-over-capacity plate, plus
    /// item-name tooltip. Bind every tick; values are change-guarded.
    /// </summary>
    public sealed class ItemSlot
    {
        public readonly VisualElement Root;

        private readonly VisualElement swatch;
        private readonly Label mult;
        private readonly Label count;
        private readonly Label capacity;
        /// <summary>
        /// These sentinels cannot equal a real bind, so the first Bind writes the icon, count,
        /// capacity and multiplier.
        /// </summary>
        private int item = int.MinValue;
        private double lastCount = double.NaN;
        private double lastCapacity = double.NaN;
        private int lastMult = int.MinValue;

        public ItemSlot()
        {
            // Created directly rather than through Box, so the root keeps the default picking mode
            // and receives the pointer events the tooltip is attached to.
            Root = new VisualElement();
            Root.AddToClassList("inspector-slot");

            VisualElement icon = InspectorUi.Box("inspector-slot-icon");
            swatch = InspectorUi.Box("inspector-slot-swatch");
            icon.Add(swatch);
            Root.Add(icon);
            mult = InspectorUi.Text("inspector-slot-mult");
            Root.Add(mult);

            VisualElement plate = InspectorUi.Box("inspector-slot-count");
            count = InspectorUi.Text("inspector-slot-count-text");
            capacity = InspectorUi.Text("inspector-slot-capacity");
            plate.Add(count);
            plate.Add(capacity);
            Root.Add(plate);

            // item starts at int.MinValue and only positive items are named, so an unbound slot
            // has an empty tooltip.
            TooltipTarget.On(Root, () => item > 0 ? Sim.SimCopy.ItemName(item) : "");
        }

        /// <param name="cap">Negative hides the capacity text.</param>
        /// <param name="multiplier">×N chip, below 1 hides it.</param>
        public void Bind(int itemType, double value, double cap = -1, int multiplier = 0, bool warn = false, bool done = false)
        {
            if (itemType != item)
            {
                item = itemType;
                Icons.ApplyItemSwatch(swatch, itemType);
            }
            // Equals is used instead of ==, because == treats NaN as unequal to itself, while
            // Equals treats two NaNs as the same value.
            if (!value.Equals(lastCount))
            {
                lastCount = value;
                count.text = HudFormat.IntFn(value);
            }
            if (!cap.Equals(lastCapacity))
            {
                lastCapacity = cap;
                // The default cap of -1 hides the capacity text.
                this.capacity.SetDisplay(cap >= 0);
                if (cap >= 0) this.capacity.text = "/" + HudFormat.IntFn(cap);
            }
            // Counts the slash once for both texts. For example, "120" with "/4000" gives 3 +
            // 4 = 7, which is over 5, so "long" is set.
            this.count.SetClass("long", this.count.text.Length + (cap >= 0 ? this.capacity.text.Length - 1 : 0) > 5);
            if (multiplier != lastMult)
            {
                lastMult = multiplier;
                mult.SetDisplay(multiplier >= 1);
                // Invariant culture keeps the multiplier's digits independent of the player's
                // locale.
                if (multiplier >= 1) mult.text = "x" + multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            Root.SetClass("warn", warn);
            Root.SetClass("done", done);
        }
    }

    /// <summary>
    /// A small square with a glyph and a single count, plus a tooltip. Bind every tick; change-guarded.
    /// </summary>
    public sealed class GlyphSlot
    {
        public readonly VisualElement Root;

        private readonly VisualElement glyph;
        private readonly Label count;
        private readonly TooltipTarget tip;
        private string glyphClass;
        private double lastCount = double.NaN;

        public GlyphSlot(string glyphName)
        {
            Root = new VisualElement();
            Root.AddToClassList("inspector-slot");

            VisualElement icon = InspectorUi.Box("inspector-slot-icon");
            glyph = InspectorUi.Glyph(null, "inspector-slot-glyph");
            InspectorUi.SwapGlyph(glyph, ref glyphClass, glyphName);
            icon.Add(glyph);
            Root.Add(icon);

            VisualElement plate = InspectorUi.Box("inspector-slot-count");
            count = InspectorUi.Text("inspector-slot-count-text");
            plate.Add(count);
            Root.Add(plate);

            tip = TooltipTarget.On(Root, "");
        }

        public void SetGlyph(string glyphName)
        {
            InspectorUi.SwapGlyph(glyph, ref glyphClass, glyphName);
        }

        /// <summary>A NaN value hides the count, for glyph-only unset slots.</summary>
        public void SetCount(double value)
        {
            // Equals treats two NaNs as equal, so a repeated NaN is a no-op rather than a rewrite.
            if (value.Equals(lastCount)) return;
            lastCount = value;
            // Hides the whole count plate, not just the label, so an unset slot shows only its
            // glyph.
            count.parent.SetDisplay(!double.IsNaN(value));
            if (!double.IsNaN(value)) count.text = HudFormat.IntFn(value);
        }

        public void SetLabel(string text)
        {
            tip.Text = text;
        }

        public void SetIntake(bool intake)
        {
            Root.SetClass("intake", intake);
        }
    }

    /// <summary>
    /// One production lane: a bar (track, fill, build stripes and run sweep) and a rate readout under it.
    /// Live bars follow eased build progress; static bars show a fixed fill.
    /// </summary>
    public sealed class WorkColumn
    {
        private const double StripePeriodMs = 900;

        public readonly VisualElement Root;

        private readonly VisualElement track;
        private readonly HudGradient fill;
        private readonly HudStripes stripes;
        private readonly HudGradient sweep;
        private readonly Label rate;
        private bool live;
        private BarLook look;
        private BarHalt halt;
        private readonly CraftProgress craft = new CraftProgress();
        private float lastFill = float.NaN;
        private float lastSweep = float.NaN;

        public WorkColumn()
        {
            Root = InspectorUi.Box("inspector-column");

            // Track, then fill, then stripes and sweep inside the fill.
            track = InspectorUi.Box("inspector-track");
            fill = new HudGradient { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("inspector-bar-fill");
            stripes = new HudStripes();
            stripes.AddToClassList("inspector-bar-stripes");
            fill.Add(stripes);
            sweep = new HudGradient { pickingMode = PickingMode.Ignore };
            sweep.AddToClassList("inspector-sweep");
            fill.Add(sweep);
            track.Add(fill);
            Root.Add(track);

            rate = InspectorUi.Text("inspector-rate");
            Root.Add(rate);
        }

        /// <summary>
        /// Switches the bar/readout treatment through the track and rate state classes.
        /// </summary>
        public void SetLook(BarLook barLook, BarHalt barHalt)
        {
            look = barLook;
            halt = barHalt;
            track.SetClass("build", barLook == BarLook.Build);
            // Uses the same condition as the sweep branch in Frame. A halted run bar shows neither
            // the class nor the sweep.
            track.SetClass("run", barLook == BarLook.Run && barHalt == BarHalt.None);
            track.SetClass("warn", barHalt == BarHalt.Warn);
            track.SetClass("stop", barHalt == BarHalt.Stop);
            rate.SetClass("warn", barHalt == BarHalt.Warn);
            rate.SetClass("off", barHalt == BarHalt.Stop);
            stripes.SetDisplay(barLook == BarLook.Build);
            sweep.SetDisplay(barLook == BarLook.Run && barHalt == BarHalt.None);
        }

        /// <summary>Static fill, clamped to 0..1 and rounded to 0.1%.</summary>
        public void SetFill(double fraction)
        {
            // Clearing live stops Frame from overwriting this fill with the craft percentage.
            live = false;
            // For example, 0.12345 becomes 123.45, rounds to 123 and gives 12.3 percent. Values
            // outside 0..1 clamp first.
            WriteFill((float)(System.Math.Round(System.Math.Max(0, System.Math.Min(1, fraction)) * 1000) / 10));
        }

        /// <summary>Live build progress: End is the tick the build completes, Duration its build time.</summary>
        public void SetCraft(double craftEndTick, double durationTicks, bool frozen)
        {
            // Nothing is snapped here, so the eased fill continues from whatever it last
            // displayed.
            live = true;
            craft.Set(craftEndTick, durationTicks, frozen);
        }

        public void SetRate(string text)
        {
            HudText.Set(rate, text ?? "");
        }

        public void SetRateWarn(bool warn)
        {
            // While halt is Warn the class stays on whatever is passed.
            rate.SetClass("warn", warn || halt == BarHalt.Warn);
        }

        /// <summary>
        /// Per-frame feed: the eased craft fill, the run sweep's position over a 1900ms cycle and the build
        /// stripes' offset. A track width of 0 means layout has not happened yet.
        /// </summary>
        public void Frame(double nowTick, float dtMs, double nowMs)
        {
            if (live)
            {
                craft.Frame(nowTick, dtMs, nowMs);
                WriteFill(craft.Percent);
            }
            if (look == BarLook.Run && halt == BarHalt.None)
            {
                float width = track.layout.width;
                // Before the first layout pass the width is NaN or 0, and no sweep position is
                // written.
                if (width > 0 && !float.IsNaN(width))
                {
                    float sweepWidth = width * 0.55f;
                    float cycle = (float)(nowMs % 1900 / 1900);
                    // The sweep is 55% of the track wide. Its left edge moves from -sweepWidth at
                    // cycle 0 to 3.2 * sweepWidth at cycle 1. For a 200px track that is -110px to
                    // 352px, so it starts and ends off the visible track.
                    HudMotion.SetLeft(sweep, sweepWidth * (-1f + 4.2f * cycle), ref lastSweep);
                }
            }
            else if (look == BarLook.Build && halt == BarHalt.None)
            {
                float period = stripes.Period;
                // The offset is the elapsed part of the 900ms period scaled to the stripe period,
                // rounded to a multiple of 0.25. For example, 450ms with a period of 16 gives 8.
                stripes.Offset = (float)(System.Math.Round(nowMs % StripePeriodMs / StripePeriodMs * period * 4) / 4);
            }
        }

        private void WriteFill(float percent)
        {
            // The NaN start value forces the first write. After that, an unchanged percentage
            // skips the style write every frame.
            if (percent.Equals(lastFill)) return;
            lastFill = percent;
            fill.style.width = Length.Percent(percent);
        }
    }

    /// <summary>
    /// Eased craft progress for the inspector build bar. When the target drops by more than
    /// <see cref="RestartDrop"/> from a fill of at least <see cref="NearlyFull"/>, the fill is held at full for
    /// <see cref="HoldFullMs"/> and then snapped to the target. Otherwise it approaches the target exponentially
    /// at <see cref="EaseTauMs"/>, with each frame's step capped at <see cref="MaxFrameMs"/>.
    /// </summary>
    public sealed class CraftProgress
    {
        public const double EaseTauMs = 60;
        public const double HoldFullMs = 90;
        public const double RestartDrop = 0.25;
        public const double NearlyFull = 0.9;
        public const double SettleEpsilon = 0.002; // snaps the approach so it never goes asymptotic
        public const double MaxFrameMs = 250;
        public const double SweepPeriodMs = 1900;

        private double endTick;
        private double duration;
        private bool frozen;
        private double holdUntilMs; // nonzero while the restart parks the fill at full

        /// <summary>The fraction being drawn, 0..1.</summary>
        public double Displayed { get; private set; }

        /// <summary>The displayed fraction as a percentage rounded to 0.1.</summary>
        public float Percent => (float)(System.Math.Round(Displayed * 1000) / 10);

        public void Set(double craftEndTick, double durationTicks, bool isFrozen)
        {
            endTick = craftEndTick;
            duration = durationTicks;
            frozen = isFrozen;
        }

        /// <summary>Selection change: the fill must not glide in from a stale value.</summary>
        public void Snap(double nowTick)
        {
            // This also cancels any pending full-bar hold, so a new selection never shows the
            // previous restart.
            Displayed = InspectorRules.CraftFraction(endTick, nowTick, duration);
            holdUntilMs = 0;
        }

        /// <param name="dtMs">Clamped to MaxFrameMs so backgrounding the app cannot land in one long glide.</param>
        public void Frame(double nowTick, float dtMs, double nowMs)
        {
            // While frozen, neither easing nor a pending hold expiry advances. The fill stays
            // exactly where it is.
            if (frozen) return;

            double fraction = InspectorRules.CraftFraction(endTick, nowTick, duration);
            // While the hold runs, target changes are ignored. When it expires, Displayed jumps
            // straight to the current fraction with no easing.
            if (holdUntilMs > 0)
            {
                if (nowMs >= holdUntilMs)
                {
                    holdUntilMs = 0;
                    Displayed = fraction;
                }
                return;
            }
            // This detects a restart. For example, Displayed 0.95 and a target of 0.05 gives 0.05
            // < 0.70 with 0.95 >= 0.9, so the bar parks at full for 90ms. A drop from 0.6 to 0.1
            // fails the NearlyFull test and eases down instead.
            if (fraction < Displayed - RestartDrop && Displayed >= NearlyFull)
            {
                Displayed = 1;
                holdUntilMs = nowMs + HoldFullMs;
                return;
            }
            // A negative dt counts as 0, so the fill never moves away from the target.
            double dt = System.Math.Min((double)System.Math.Max(dtMs, 0), MaxFrameMs);
            // The step is frame-rate independent. At dt 16ms it is 1 - e^(-16/60) ≈ 0.234 of the
            // remaining gap. At the 250ms cap it is ≈ 0.984.
            double step = 1 - System.Math.Exp(-dt / EaseTauMs);
            Displayed += (fraction - Displayed) * step;
            // Without this snap, the exponential approach would keep writing fractionally
            // different fills forever.
            if (System.Math.Abs(fraction - Displayed) < SettleEpsilon) Displayed = fraction;
        }
    }

    /// <summary>
    /// The inspector's static select display: a fixed box with a lead glyph and a value stack that takes
    /// texts, glyphs, HUD icons and swatches.
    /// </summary>
    public sealed class FixedChip
    {
        public readonly VisualElement Root;
        public readonly VisualElement Value;

        private readonly VisualElement lead;
        private string leadGlyph;

        public FixedChip(string glyph)
        {
            Root = InspectorUi.Box("inspector-select", "fixed");
            lead = InspectorUi.Glyph(null, "lead");
            InspectorUi.SwapGlyph(lead, ref leadGlyph, glyph);
            Root.Add(lead);
            Value = InspectorUi.Box("inspector-select-val");
            Root.Add(Value);
        }

        public void SetLead(string glyph)
        {
            InspectorUi.SwapGlyph(lead, ref leadGlyph, glyph);
        }

        public Label AddText()
        {
            Label label = InspectorUi.Text("inspector-select-text");
            Value.Add(label);
            return label;
        }

        public VisualElement AddGlyph(string glyph)
        {
            VisualElement element = InspectorUi.Glyph(glyph, "inspector-select-glyph");
            Value.Add(element);
            return element;
        }

        /// <summary>
        /// Monochrome HUD mask icon in the value stack.
        /// </summary>
        public VisualElement AddHudIcon(string name)
        {
            VisualElement element = InspectorUi.Box("inspector-select-glyph", "hud-mask");
            Icons.ApplyIcon(element, Icons.Hud(name));
            Value.Add(element);
            return element;
        }

        public VisualElement AddSwatch()
        {
            VisualElement element = InspectorUi.Box("inspector-select-swatch");
            Value.Add(element);
            return element;
        }
    }

    /// <summary>
    /// One config toggle tile: glyph button showing the ON/OFF of the switch it drives; reports intent through
    /// <see cref="Toggled"/>, flips when <see cref="Bind"/> catches up with the target. When locked it shows a
    /// lock glyph with the lock reason in its tooltip instead, and ignores clicks.
    /// </summary>
    public sealed class SettingToggle
    {
        public readonly VisualElement Root;
        public event System.Action<bool> Toggled;

        private readonly Button button;
        private readonly VisualElement lead;
        private readonly Label value;
        private readonly TooltipTarget tip;
        private string title = "";
        private string leadGlyph;
        private string glyph;
        private string lastValueSource;
        private string reason;
        private bool on;

        public SettingToggle(string glyphName)
        {
            glyph = glyphName;
            Root = new VisualElement();
            Root.AddToClassList("inspector-ctl");

            button = new Button(OnClick);
            button.AddToClassList("inspector-toggle");
            lead = InspectorUi.Glyph(null, "lead");
            InspectorUi.SwapGlyph(lead, ref leadGlyph, glyphName);
            button.Add(lead);
            value = InspectorUi.Text("inspector-ctl-text");
            button.Add(value);
            Root.Add(button);

            // The reason text takes priority over the switch tooltip while locked.
            tip = TooltipTarget.On(Root, () => reason ?? Copy.SwitchTip(title, on));
        }

        public void SetGlyph(string glyphName)
        {
            glyph = glyphName;
            // While locked, the lock glyph stays. The new glyph is kept and shown once Bind clears
            // the reason.
            InspectorUi.SwapGlyph(lead, ref leadGlyph, reason != null ? "glyph-lock" : glyph);
        }

        /// <summary>
        /// Renders the switch state: current value, or the reason it cannot be changed right now (then the
        /// button is disabled and clicks are ignored).
        /// </summary>
        public void Bind(string switchTitle, bool isOn, string valueText, string deadReason = null)
        {
            title = switchTitle;
            on = isOn;
            reason = deadReason;
            bool locked = deadReason != null;

            HudText.SetUpper(value, valueText, ref lastValueSource);
            InspectorUi.SwapGlyph(lead, ref leadGlyph, locked ? "glyph-lock" : glyph);
            button.SetClass("active", isOn && !locked);
            button.SetClass("dead", locked);
            // enabledSelf equals locked only when the current state is the wrong one, so
            // SetEnabled and the picking change run only on a transition.
            if (button.enabledSelf == locked)
            {
                button.SetEnabled(!locked);
                // Ignoring picking while locked keeps clicks from reaching OnClick.
                button.pickingMode = locked ? PickingMode.Ignore : PickingMode.Position;
            }
            // Title, on and reason were just replaced, so the tooltip text is recomputed.
            tip.Refresh();
        }

        private void OnClick()
        {
            // Reports the opposite of the last bound state without changing it. The tile flips
            // only when a later Bind passes the new value.
            if (reason == null) Toggled?.Invoke(!on);
        }
    }

    /// <summary>
    /// A momentary action button with an optional lead glyph and an upper-cased value text.
    /// </summary>
    public sealed class ActionButton
    {
        public readonly Button Root;

        private readonly VisualElement lead;
        private readonly Label value;
        private string leadGlyph;
        private string lastValueSource;

        public ActionButton(System.Action onClick, string glyph = null)
        {
            Root = new Button(onClick);
            Root.AddToClassList("inspector-ctl");
            Root.AddToClassList("inspector-action");
            lead = InspectorUi.Glyph(null, "lead");
            InspectorUi.SwapGlyph(lead, ref leadGlyph, glyph);
            lead.SetDisplay(glyph != null); // hidden when no glyph is given
            Root.Add(lead);
            value = InspectorUi.Text("inspector-ctl-text");
            Root.Add(value);
        }

        public void Bind(string text, bool danger = false, bool active = false)
        {
            HudText.SetUpper(value, text, ref lastValueSource);
            Root.SetClass("danger", danger);
            Root.SetClass("active", active);
        }
    }

    /// <summary>
    /// The orders side card: a title over a stack of order cards. Unused cards are hidden; each card shows a
    /// HUD icon or a glyph, and reports picks by slot through <see cref="Picked"/>.
    /// </summary>
    public sealed class OrdersCard
    {
        public readonly VisualElement Root;
        public event System.Action<int> Picked;

        private readonly VisualElement grid;
        private readonly List<Card> cards = new List<Card>();
        private OrderCard[] specs = System.Array.Empty<OrderCard>();
        private int count;

        public OrdersCard()
        {
            Root = InspectorUi.Box("inspector-side");
            VisualElement head = InspectorUi.Box("inspector-side-head");
            head.Add(InspectorUi.Glyph("glyph-target", "inspector-side-glyph"));
            Label title = InspectorUi.Text("inspector-side-title");
            // Upper-cased in code rather than written in capitals.
            title.text = "Orders".ToUpperInvariant();
            head.Add(title);
            Root.Add(head);
            grid = InspectorUi.Box("inspector-orders");
            Root.Add(grid);
        }

        /// <summary>Shown only when n > 0; the controller passes its specs buffer and the live count.</summary>
        public void Bind(OrderCard[] list, int n)
        {
            specs = list;
            count = n;
            Root.SetDisplay(n > 0);
            grid.SetClass("single", n == 1);
            // Cards are only ever added, never removed. Slots beyond n stay in the grid hidden and
            // are reused on later binds.
            while (cards.Count < n)
            {
                // The slot index is captured once, so a card always reports the same slot through
                // Click.
                Card card = new Card(this, cards.Count);
                cards.Add(card);
                grid.Add(card.Root);
            }
            for (int i = 0; i < cards.Count; i++)
            {
                cards[i].Root.SetDisplay(i < n);
                // list must hold at least n entries; only the first n are read.
                if (i < n) cards[i].Bind(list[i], i);
            }
        }

        /// <summary>The card button at a slot.</summary>
        public Button CardAt(int index)
        {
            return cards[index].Root;
        }

        private void Click(int index)
        {
            // A hidden card keeps its old spec in the buffer, so the live count bounds the pick as
            // well as the Disabled flag.
            if (index < count && !specs[index].Disabled) Picked?.Invoke(index);
        }

        private sealed class Card
        {
            public readonly Button Root;

            private readonly VisualElement art;
            private readonly OrdersCard owner;
            private string hudIcon;
            private string glyph;
            private string tipName = "";
            private string tipHint = "";

            public Card(OrdersCard owner, int index)
            {
                this.owner = owner;
                Root = new Button(() => owner.Click(index));
                Root.AddToClassList("inspector-order");
                art = InspectorUi.Box("inspector-order-art");
                Root.Add(art);
                TooltipTarget.On(Root, () => Copy.OrderTip(tipName, tipHint));
            }

            public void Bind(in OrderCard spec, int index)
            {
                tipName = spec.Name ?? "";
                tipHint = spec.Hint ?? "";
                if (spec.HudIcon != hudIcon)
                {
                    hudIcon = spec.HudIcon;
                    Icons.ApplyIcon(art, hudIcon != null ? Icons.Hud(hudIcon) : null);
                }
                // A glyph applies only when there is no HUD icon. Setting a HUD icon removes any
                // previous glyph class.
                string next = spec.HudIcon == null ? spec.Glyph : null;
                if (next != glyph)
                {
                    if (glyph != null) art.RemoveFromClassList(glyph);
                    glyph = next;
                    art.SetClass("glyph", next != null);
                    if (next != null) art.AddToClassList(next);
                }
                Root.SetClass("on", spec.On);
                // Position classes are set on every bind: slot 2 onward gets next-row, and slots
                // 1, 3, 5 and so on get odd.
                Root.SetClass("next-row", index >= 2);
                Root.SetClass("odd", index % 2 == 1);
                // Same transition guard as the toggle: SetEnabled runs only when the state must
                // change.
                if (Root.enabledSelf == spec.Disabled) Root.SetEnabled(!spec.Disabled);
            }
        }
    }

    /// <summary>
    /// The owner-filled specs the generic fact rows render from. Cleared before each fill, so each source adds
    /// only the rows it has.
    /// </summary>
    public sealed class InspectorFacts
    {
        public int Count => list.Count;
        public InspectorFact this[int index] => list[index];

        /// <summary>
        /// The owner clears the list before each fill, so rows from a previous source never carry
        /// over.
        /// </summary>
        internal void Clear()
        {
            list.Clear();
        }

        public void AddGlyph(string glyph, string text, string tip)
        {
            list.Add(new InspectorFact { Glyph = glyph, Text = text, Tip = tip });
        }

        public void AddHudIcon(string hudIcon, string text, string tip)
        {
            list.Add(new InspectorFact { HudIcon = hudIcon, Text = text, Tip = tip });
        }

        public void AddItem(int item, string text, string tip)
        {
            list.Add(new InspectorFact { Item = item, Text = text, Tip = tip });
        }

        private readonly List<InspectorFact> list = new List<InspectorFact>(8);
    }
}
