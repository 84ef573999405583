/*
 * Builds the HUD's composite controls: a command cell, a stat cell, an inventory slot and two
 * choice rows. Each one assembles its child elements and style classes once in its constructor.
 * Callers then update them through setters, or through the exposed children. The setters route
 * through HudText helpers, which skip writes that would change nothing, so per-frame updates don't
 * re-dirty the layout. HudTabs and HudSegmented only supply class names to HudChoiceGroup, which
 * owns the buttons and a single selected index and raises Changed only for clicks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The command cell: keycap header, glyph tile, title and cooldown sweep. State is
    /// writer-side (classes), so a shared subtree is never written twice per frame.
    ///
    /// Cooldown is the radial sweep, see <see cref="HudRadial"/>. It is hidden while
    /// nothing remains.
    /// </summary>
    [UxmlElement]
    public partial class HudCommandCell : HudButton
    {
        public const string CellClass = "hud-command-cell";

        readonly HudKeycap keycap;
        readonly VisualElement glyph;
        readonly HudLabel title;
        readonly HudRadial cooldown;
        /// <summary>
        /// Class currently on the glyph, remembered so SetGlyph can remove it before adding the
        /// next one; null or empty means none is applied.
        /// </summary>
        string glyphClass;

        public HudCommandCell()
        {
            AddToClassList(CellClass);

            keycap = new HudKeycap { name = "keycap" };
            keycap.AddToClassList("hud-command-cell__keycap");
            keycap.SetLiteral("");
            Add(keycap);

            // Ignoring picking lets pointer events on the glyph fall through to the cell itself.
            glyph = new VisualElement { name = "glyph", pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("glyph");
            glyph.AddToClassList("hud-command-cell__glyph");
            Add(glyph);

            title = new HudLabel(HudTone.Text) { name = "title" };
            title.AddToClassList("hud-command-cell__title");
            Add(title);

            cooldown = new HudRadial { name = "cooldown" };
            cooldown.AddToClassList("hud-command-cell__cooldown");
            // Starts hidden, and SetCooldown shows it only while time remains.
            HudText.SetDisplay(cooldown, false);
            Add(cooldown);
        }

        /// <summary>For code that builds the cell directly together with its action.</summary>
        public HudCommandCell(Action onClick) : this() => clicked += onClick;

        public HudKeycap Keycap => keycap;

        /// <summary>Swaps the glyph's class for the given one.</summary>
        public void SetGlyph(string className)
        {
            // Repeating the same class is a no-op. SetGlyph("a") followed by SetGlyph("b") removes
            // a and adds b, while SetGlyph(null) removes the current class and leaves none.
            if (glyphClass == className) return;
            if (!string.IsNullOrEmpty(glyphClass)) glyph.RemoveFromClassList(glyphClass);
            glyphClass = className;
            if (!string.IsNullOrEmpty(glyphClass)) glyph.AddToClassList(glyphClass);
        }

        public void SetTitle(string value) => title.SetUpper(value);

        public void SetCooldown(float remaining01)
        {
            // Any positive remainder shows the sweep, and zero or below hides it while Value is
            // still written. With 0.25 the sweep shows at that value; with 0 it disappears.
            HudText.SetDisplay(cooldown, remaining01 > 0f);
            cooldown.Value = remaining01;
        }
    }

    /// <summary>Live stat cell: icon, value beside its cap, meter, income and spend labels.</summary>
    [UxmlElement]
    public partial class HudStatCell : VisualElement
    {
        public const string ClassName = "hud-stat";

        readonly VisualElement icon;
        readonly HudLabel value;
        readonly HudLabel cap;
        readonly HudLabel income;
        readonly HudLabel spend;
        readonly HudMeter meter;

        /// <summary>
        /// Lays out the icon beside a body column, with value and cap in a top row, the thin meter
        /// below them, and income and spend in a second row.
        /// </summary>
        public HudStatCell()
        {
            AddToClassList(ClassName);

            icon = new VisualElement { name = "icon", pickingMode = PickingMode.Ignore };
            icon.AddToClassList("hud-stat__icon");
            Add(icon);

            var body = new VisualElement { name = "body", pickingMode = PickingMode.Ignore };
            body.AddToClassList("hud-stat__body");
            Add(body);

            var row = new VisualElement { name = "top", pickingMode = PickingMode.Ignore };
            row.AddToClassList("hud-stat__row");
            body.Add(row);

            value = new HudLabel(HudTone.Hi) { name = "value" };
            value.AddToClassList("hud-stat__value");
            row.Add(value);
            cap = new HudLabel(HudTone.Muted) { name = "cap" };
            cap.AddToClassList("hud-stat__cap");
            row.Add(cap);

            meter = new HudMeter { name = "meter", Thin = true };
            meter.AddToClassList("hud-stat__meter");
            body.Add(meter);

            var rates = new VisualElement { name = "rates", pickingMode = PickingMode.Ignore };
            rates.AddToClassList("hud-stat__row");
            body.Add(rates);
            income = new HudLabel(HudTone.Good) { name = "income" };
            income.AddToClassList("hud-stat__rate");
            rates.Add(income);
            spend = new HudLabel(HudTone.Warn) { name = "spend" };
            spend.AddToClassList("hud-stat__rate");
            spend.AddToClassList("hud-stat__spend");
            rates.Add(spend);
        }

        public VisualElement Icon => icon;
        public HudLabel Value => value;
        public HudLabel Cap => cap;
        public HudLabel Income => income;
        public HudLabel Spend => spend;
        public HudMeter Meter => meter;
    }

    /// <summary>Inventory slot: framed swatch plus a corner count badge.</summary>
    [UxmlElement]
    public partial class HudSlot : VisualElement
    {
        public const string ClassName = "hud-slot";
        public const string EmptyClass = "empty";

        readonly ItemSwatch swatch;
        readonly HudLabel count;

        public HudSlot()
        {
            AddToClassList(ClassName);
            // Starts with the empty class, matching the state of an Item of 0.
            AddToClassList(EmptyClass);

            swatch = new ItemSwatch { name = "swatch" };
            swatch.AddToClassList("hud-slot__swatch");
            Add(swatch);

            count = new HudLabel(HudTone.Hi) { name = "count" };
            count.AddToClassList("hud-slot__count");
            Add(count);
        }

        /// <summary>Item id, or 0 for an empty slot.</summary>
        public int Item
        {
            get => swatch.Item;
            set
            {
                swatch.Item = value;
                // Any id of 0 or below counts as empty, and SetClass touches the class list only
                // when that state flips.
                HudText.SetClass(this, EmptyClass, value <= 0);
            }
        }

        public HudLabel Count => count;
    }

    /// <summary>Shared base for the two choice rows; selection is writer-side classes.</summary>
    public class HudChoiceGroup : VisualElement
    {
        readonly string itemClass;
        readonly List<HudButton> buttons = new List<HudButton>();
        /// <summary>
        /// -1 means nothing is selected; Select accepts -1 to clear the highlight.
        /// </summary>
        int selected = -1;

        protected HudChoiceGroup(string groupClass, string itemClass)
        {
            this.itemClass = itemClass;
            AddToClassList(groupClass);
        }

        public event Action<int> Changed;

        public int Count => buttons.Count;

        public int Selected
        {
            get => selected;
            // Setting from code applies the selection without raising Changed, so only clicks
            // notify listeners.
            set => Select(value, false);
        }

        public HudButton AddChoice(string text)
        {
            // The index is captured per button, so each click selects its own position; it stays
            // valid because the list is only ever appended to.
            int index = buttons.Count;
            var button = new HudButton { name = "choice-" + index };
            button.AddToClassList(itemClass);
            // Marks only the leading choice with the first class.
            if (index == 0) button.AddToClassList("first");
            button.SetUpper(text);
            button.clicked += () => Select(index, notify: true);
            buttons.Add(button);
            Add(button);
            return button;
        }

        /// <summary>
        /// An out-of-range index throws, as List indexing does.
        /// </summary>
        public HudButton Choice(int index) => buttons[index];

        void Select(int index, bool notify)
        {
            // Re-selecting the current index, or any index outside -1..Count-1, does nothing and
            // raises nothing. With three choices, Select(3) is ignored and Select(-1) clears the
            // selection.
            if (index == selected || index < -1 || index >= buttons.Count) return;
            // The old button is cleared before the new one is set, so at most one button carries
            // Selected.
            if (selected >= 0) buttons[selected].Selected = false;
            selected = index;
            if (selected >= 0) buttons[selected].Selected = true;
            if (notify) Changed?.Invoke(selected);
        }
    }

    /// <summary>Connected text tabs along a rule.</summary>
    [UxmlElement]
    public partial class HudTabs : HudChoiceGroup
    {
        public HudTabs() : base("hud-tabs", "hud-tab") { }
    }

    /// <summary>Connected segmented choice.</summary>
    [UxmlElement]
    public partial class HudSegmented : HudChoiceGroup
    {
        public HudSegmented() : base("hud-segmented", "hud-segment") { }
    }
}
