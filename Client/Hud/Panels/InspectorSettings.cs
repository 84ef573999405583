/*
 * Builds the inspector's writable controls and routes user picks to the view's commands.
 * InspectorSettings creates its three SettingSelect menus, a converter toggle and a power-rating
 * chip once. Bind then shows, hides and fills them for each selection. Priority and efficiency
 * picks both send SetMachineMode, each pairing the new value with the last bound value of the
 * other, so Bind has to run before either pick. SettingSelect owns a trigger button and a menu
 * whose rows are created on demand. It raises Opening before binding rows when it opens, and
 * Picked after closing when a row is clicked.
 */
using System;
using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    // Every writing surface the inspector carries — the power-priority menu, the efficiency menu, the tower-target menu, the converter switch and the power rating chip — in one set of anchors.
    public sealed class InspectorSettings
    {
        public InspectorSettings(InspectorFrame frame)
        {
            controls = frame.ControlsShell;
            // One label per overclock step. stepLabels and efficiencyChoices hold three slots,
            // matching the three steps.
            for (int i = 0; i < InspectorRules.OverclockSteps.Length; i++) stepLabels[i] = Copy.Percent(InspectorRules.OverclockSteps[i]);
            for (int i = 0; i < 3; i++)
            {
                // Index 0..2 pairs each priority name with a level glyph. Bind clamps the machine
                // priority into this range.
                priorityChoices[i] = new SettingChoice { Label = PriorityLabels[i], Glyph = LevelGlyphs[i] };
            }
            // The five targets follow TargetPriorityOrder, so a menu index maps straight to a
            // priority code.
            for (int i = 0; i < 5; i++) targetChoices[i] = new SettingChoice { Label = TargetLabels[i] };
            priority = new SettingSelect("Power priority", "glyph-levels2", false);
            priority.Picked += OnPriority;
            efficiency = new SettingSelect("Efficiency", "glyph-gauge", false);
            // Efficiency choices are rebuilt on every open, because their power hints and lock
            // reasons depend on the selected type and its enabled state.
            efficiency.Opening += FillEfficiency;
            efficiency.Picked += OnEfficiency;
            target = new SettingSelect("Target", "glyph-target", false);
            target.Picked += OnTarget;
            converter = new SettingToggle("glyph-power");
            // Sends the new state for the bound id. Before any Bind, view is null and nothing is
            // sent.
            converter.Toggled += next => view?.Commands?.SetMachineEnabled(id, next);
            controls.Add(priority.Anchor);
            controls.Add(efficiency.Anchor);
            controls.Add(target.Anchor);
            controls.Add(converter.Root);
            // Each control gets the inspector-ctl class.
            Mark(priority.Anchor);
            Mark(efficiency.Anchor);
            Mark(target.Anchor);
            Mark(converter.Root);

            // The chip reads draw → full mass income for converters. It sits in the mode shell
            // rather than among the other controls.
            rating = new FixedChip("glyph-recipe");
            rating.AddGlyph("glyph-bolt");
            ratingDraw = rating.AddText();
            // Non-breaking spaces keep the arrow from wrapping away from its numbers.
            rating.AddText().text = "\u00A0→\u00A0";
            rating.AddHudIcon("mass");
            ratingIncome = rating.AddText();
            frame.ModeShell.Add(rating.Root);
        }

        public SettingSelect Priority { get { return priority; } }
        public SettingSelect Efficiency { get { return efficiency; } }
        public SettingSelect Target { get { return target; } }
        public SettingToggle Converter { get { return converter; } }

        // Folds every open menu away — the inspector closed under them.
        public void CloseMenus()
        {
            priority.Close();
            efficiency.Close();
            target.Close();
        }

        public void Bind(InspectorView v)
        {
            view = v;
            SelectionSlice s = v.Selection;
            id = v.Id;
            // No control shows unless an entity with a nonzero id is selected.
            bool has = v.Kind == SelectionKind.Entity && v.Id != 0;
            bool crafting = has && (v.Shape == InspectorShape.Crafter || v.Shape == InspectorShape.Extractor);
            bool converting = has && TypeTables.IsConverterType(v.Type);
            bool targeting = has && TypeTables.IsTowerType(v.Type);

            HudText.SetDisplay(priority.Anchor, crafting);
            HudText.SetDisplay(efficiency.Anchor, crafting);
            if (crafting)
            {
                // Clamps to 0..2, so -1 becomes 0 and 5 becomes 2. The value is kept so an
                // efficiency pick can resend it.
                priorityValue = s.MachinePriority < 0 ? 0 : s.MachinePriority > 2 ? 2 : s.MachinePriority;
                priority.SetLeadGlyph(LevelGlyphs[priorityValue]);
                priority.SetValue(PriorityLabels[priorityValue], null);
                priority.SetChoices(priorityChoices, 3, priorityValue);
                // Kept so a priority pick can resend the current step. An overclock matching no
                // step falls back to step 0.
                stepIndex = StepOf(s.MachineOverclock);
                efficiency.SetValue(stepLabels[stepIndex], null);
                // An already-open menu won't raise Opening again, so its choices are rebuilt here
                // to match the new selection.
                if (efficiency.IsOpen) FillEfficiency();
            }
            else
            {
                // Hidden menus are closed so none stays open into a different selection.
                priority.Close();
                efficiency.Close();
            }

            HudText.SetDisplay(target.Anchor, targeting);
            if (targeting)
            {
                int at = Array.IndexOf(InspectorRules.TargetPriorityOrder, s.TowerPriority);
                // An unknown tower priority falls back to index 1, Closest.
                if (at < 0) at = 1;
                target.SetValue(TargetLabels[at], null);
                target.SetChoices(targetChoices, 5, at);
            }
            else target.Close();

            HudText.SetDisplay(converter.Root, converting);
            if (converting) converter.Bind("Converter", s.MachineEnabled, s.MachineEnabled ? "On" : "Off", null);
            HudText.SetDisplay(rating.Root, converting);
            // The figures are recomputed only when the type changes; ratingType starts at -1 so
            // the first converter always fills them. Draw comes straight from the table, unscaled
            // by overclock or power level.
            if (converting && ratingType != v.Type)
            {
                ratingType = v.Type;
                // Called at full power and enabled. Only the full income is read, and it depends
                // on nothing but the type.
                PowerReadout reading = InspectorRules.PowerFor(v.Type, true, 1, 1, 100, true);
                ratingDraw.text = HudFormat.Trim(TypeTables.StructurePowerDraw(v.Type));
                ratingIncome.text = HudFormat.Trim(reading.MassIncomeFull);
            }
        }

        private void OnPriority(int index)
        {
            // Keeps the current step and changes only the priority.
            view?.Commands?.SetMachineMode(id, index, InspectorRules.OverclockSteps[stepIndex]);
        }

        private void OnEfficiency(int index)
        {
            // Keeps the last bound priority and changes only the step.
            view?.Commands?.SetMachineMode(id, priorityValue, InspectorRules.OverclockSteps[index]);
        }

        private void OnTarget(int index)
        {
            // Maps the menu index back to a priority code through the same order table used to
            // fill the menu.
            view?.Commands?.SetTowerPriority(id, InspectorRules.TargetPriorityOrder[index]);
        }

        private void FillEfficiency()
        {
            // There is nothing to describe before the first Bind.
            if (view == null) return;
            SelectionSlice s = view.Selection;
            bool converting = TypeTables.IsConverterType(view.Type);
            for (int i = 0; i < InspectorRules.OverclockSteps.Length; i++)
            {
                double step = InspectorRules.OverclockSteps[i];
                // Step 0 never carries a reason. Higher steps are locked for converters, or until
                // overclocking is unlocked.
                efficiencyChoices[i] = new SettingChoice
                {
                    Label = stepLabels[i],
                    Glyph = "glyph-gauge",
                    Hint = HudFormat.Flow(InspectorRules.EffectivePowerDraw(view.Type, step, s.MachineEnabled), false),
                    HintBolt = true,
                    Reason = i == 0 ? null : converting ? ConverterReason : view.OverclockUnlocked ? null : OverclockReason,
                };
            }
            // The tick comes from the live overclock rather than stepIndex.
            efficiency.SetChoices(efficiencyChoices, InspectorRules.OverclockSteps.Length, StepOf(s.MachineOverclock));
        }

        private static int StepOf(double overclock)
        {
            for (int i = 0; i < InspectorRules.OverclockSteps.Length; i++)
            {
                // A tolerance of 0.01 lets 1.249 match 1.25. Anything outside it falls back to
                // step 0.
                if (Math.Abs(InspectorRules.OverclockSteps[i] - overclock) < 0.01) return i;
            }
            return 0;
        }

        private static void Mark(VisualElement e)
        {
            e.AddToClassList("inspector-ctl");
        }

        private static string[] Upper(string[] source)
        {
            var result = new string[source.Length];
            // Returns a new array and leaves the source untouched.
            for (int i = 0; i < source.Length; i++) result[i] = source[i].ToUpperInvariant();
            return result;
        }

        private static readonly string[] LevelGlyphs = { "glyph-levels1", "glyph-levels2", "glyph-levels3" };
        private static readonly string[] PriorityLabels = Upper(Copy.PowerPriorityNames);
        private static readonly string[] TargetLabels = Upper(Copy.TargetPriorityNames);
        private static readonly string ConverterReason = "A Converter cannot be overclocked".ToUpperInvariant();
        private static readonly string OverclockReason = "Needs Machine Overclocking".ToUpperInvariant();

        private readonly SettingSelect priority;
        private readonly SettingSelect efficiency;
        private readonly SettingSelect target;
        private readonly SettingToggle converter;
        private readonly SettingChoice[] priorityChoices = new SettingChoice[3];
        private readonly SettingChoice[] efficiencyChoices = new SettingChoice[3];
        private readonly SettingChoice[] targetChoices = new SettingChoice[5];
        private readonly string[] stepLabels = new string[3];
        private readonly VisualElement controls;
        private readonly FixedChip rating;
        private readonly Label ratingDraw;
        private readonly Label ratingIncome;
        private InspectorView view;
        private int id;
        private int ratingType = -1;
        /// <summary>
        /// Stays at 1 until a crafting selection is bound.
        /// </summary>
        private int priorityValue = 1;
        private int stepIndex;
    }

    // A select that opens a menu of choices. Opening fires before each fill, so a menu whose choices depend on the selection refills each time it opens (the efficiency menu does).
    public sealed class SettingSelect
    {
        public SettingSelect(string title, string glyph, bool modeBar)
        {
            // The anchor ignores picks, so only the button and menu rows take clicks.
            Anchor = new VisualElement { pickingMode = PickingMode.Ignore };
            Anchor.AddToClassList("inspector-menu-anchor");
            menu = new VisualElement();
            menu.AddToClassList("inspector-menu");
            // Starts hidden; Open and Close toggle the class.
            menu.AddToClassList("closed");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("inspector-menu-head");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("glyph");
            icon.AddToClassList(glyph);
            head.Add(icon);
            var label = new Label(title.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("inspector-menu-head-text");
            head.Add(label);
            menu.Add(head);
            // The footer shows the first lock reason among the bound choices and is hidden when
            // there is none.
            foot = new Label { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("inspector-menu-foot");
            menu.Add(foot);

            // Clicking the button opens the menu, or closes it if already open.
            button = new Button(Toggle);
            button.AddToClassList("inspector-select");
            if (modeBar) button.AddToClassList("mode");
            lead = new VisualElement { pickingMode = PickingMode.Ignore };
            lead.AddToClassList("glyph");
            lead.AddToClassList("lead");
            SetLeadGlyph(glyph);
            button.Add(lead);
            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList("inspector-select-val");
            valueSwatch = new VisualElement { pickingMode = PickingMode.Ignore };
            valueSwatch.AddToClassList("inspector-select-swatch");
            // Stays hidden until SetValue passes a colour.
            valueSwatch.style.display = DisplayStyle.None;
            text.Add(valueSwatch);
            value = new Label { pickingMode = PickingMode.Ignore };
            value.AddToClassList("inspector-select-text");
            text.Add(value);
            button.Add(text);
            var chev = new VisualElement { pickingMode = PickingMode.Ignore };
            chev.AddToClassList("glyph");
            chev.AddToClassList("glyph-chevron");
            chev.AddToClassList("chev");
            button.Add(chev);

            // The menu is added before the button, so the button comes later in the anchor's child
            // order.
            Anchor.Add(menu);
            Anchor.Add(button);
        }

        // The wrapper holding the menu and its trigger button.
        public VisualElement Anchor { get; }

        public bool IsOpen { get; private set; }

        // Fires before the menu fills on every open — the place a choice list that depends on the selection gets rebuilt.
        public event Action Opening;

        public event Action<int> Picked;

        public void SetLeadGlyph(string glyph)
        {
            // Swaps classes only on change, so repeated calls with the same glyph do nothing.
            if (glyph == leadGlyph) return;
            if (leadGlyph != null) lead.RemoveFromClassList(leadGlyph);
            leadGlyph = glyph;
            lead.AddToClassList(glyph);
        }

        public void SetValue(string text, Color? swatch)
        {
            HudText.SetUpper(value, text, ref lastValueSource);
            // Passing no colour hides the swatch. The style is written only when the colour
            // actually differs.
            HudText.SetDisplay(valueSwatch, swatch != null);
            if (swatch != null && valueSwatch.style.backgroundColor.value != swatch.Value)
            {
                valueSwatch.style.backgroundColor = swatch.Value;
            }
        }

        public void SetChoices(SettingChoice[] list, int count, int selectedIndex)
        {
            // The array is held by reference, so later edits to its slots show on the next bind. A
            // closed menu binds its rows when it next opens.
            choices = list;
            choiceCount = count;
            selected = selectedIndex;
            if (IsOpen) BindRows();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            menu.AddToClassList("closed");
            button.RemoveFromClassList("open");
        }

        public void Open()
        {
            if (IsOpen) return;
            // IsOpen is set before Opening fires, so a SetChoices call from the handler binds rows
            // at once. BindRows then runs again with the final list.
            IsOpen = true;
            Opening?.Invoke();
            BindRows();
            menu.RemoveFromClassList("closed");
            button.AddToClassList("open");
        }

        private void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        private void BindRows()
        {
            // Rows are added as needed and never removed. Each goes in just before the footer,
            // which stays the last child.
            while (rows.Count < choiceCount)
            {
                var row = new Row(this, rows.Count);
                rows.Add(row);
                menu.Insert(menu.childCount - 1, row.Root);
            }
            string foot = null;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i >= choiceCount)
                {
                    // Rows beyond the current count are hidden rather than destroyed, ready for a
                    // longer list later.
                    HudText.SetDisplay(rows[i].Root, false);
                    continue;
                }
                HudText.SetDisplay(rows[i].Root, true);
                rows[i].Bind(choices[i], i == selected);
                // Only the first non-empty reason becomes the footer text.
                if (foot == null && !string.IsNullOrEmpty(choices[i].Reason)) foot = choices[i].Reason;
            }
            HudText.SetDisplay(this.foot, foot != null);
            if (foot != null) HudText.Set(this.foot, foot);
        }

        private void Pick(int index)
        {
            // Closing first means a Picked handler sees the menu already shut.
            Close();
            Picked?.Invoke(index);
        }

        private readonly Button button;
        private readonly VisualElement lead;
        private readonly VisualElement valueSwatch;
        private readonly Label value;
        private readonly VisualElement menu;
        private readonly Label foot;
        private string leadGlyph;
        private string lastValueSource;
        private int choiceCount;
        private int selected;
        private readonly List<Row> rows = new List<Row>();
        private SettingChoice[] choices = Array.Empty<SettingChoice>();

        private sealed class Row
        {
            public readonly Button Root;
            private readonly VisualElement icon;
            private readonly Label text;
            private readonly VisualElement hint;
            private readonly VisualElement hintBolt;
            private readonly Label hintText;
            private readonly VisualElement tick;
            private string iconGlyph;

            public Row(SettingSelect owner, int index)
            {
                // Each row's button captures its own index and reports it to the owner on click.
                Root = new Button(() => owner.Pick(index));
                Root.AddToClassList("inspector-menu-item");
                // Every row after the first gets the next class.
                if (index > 0) Root.AddToClassList("next");
                icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("inspector-menu-icon");
                Root.Add(icon);
                text = new Label { pickingMode = PickingMode.Ignore };
                text.AddToClassList("inspector-menu-text");
                Root.Add(text);
                hint = new VisualElement { pickingMode = PickingMode.Ignore };
                hint.AddToClassList("inspector-menu-hint");
                hintBolt = new VisualElement { pickingMode = PickingMode.Ignore };
                hintBolt.AddToClassList("glyph");
                hintBolt.AddToClassList("glyph-bolt");
                hint.Add(hintBolt);
                hintText = new Label { pickingMode = PickingMode.Ignore };
                hintText.AddToClassList("inspector-menu-hint-text");
                hint.Add(hintText);
                Root.Add(hint);
                tick = new VisualElement { pickingMode = PickingMode.Ignore };
                tick.AddToClassList("glyph");
                tick.AddToClassList("glyph-tick");
                tick.AddToClassList("inspector-menu-tick");
                Root.Add(tick);
            }

            public void Bind(SettingChoice choice, bool isSelected)
            {
                bool disabled = !string.IsNullOrEmpty(choice.Reason);
                // A choice with a reason is disabled and shows the lock glyph instead of its own.
                string wanted = disabled ? "glyph-lock" : choice.Glyph;
                SetIconGlyph(wanted);
                // A swatch colour shows only when there is no glyph; otherwise the background is
                // cleared.
                if (wanted == null && choice.Swatch != null) icon.style.backgroundColor = choice.Swatch.Value;
                else icon.style.backgroundColor = StyleKeyword.Null;
                HudText.Set(text, choice.Label);
                HudText.SetDisplay(hint, !string.IsNullOrEmpty(choice.Hint));
                HudText.SetDisplay(hintBolt, choice.HintBolt);
                if (!string.IsNullOrEmpty(choice.Hint)) HudText.Set(hintText, choice.Hint);
                // Hidden visibility keeps the tick's space, so labels stay aligned across rows.
                tick.style.visibility = isSelected ? Visibility.Visible : Visibility.Hidden;
                HudText.SetClass(Root, "sel", isSelected);
                // SetEnabled runs only when the enabled state actually needs to change.
                if (Root.enabledSelf == disabled) Root.SetEnabled(!disabled);
            }

            private void SetIconGlyph(string glyph)
            {
                if (glyph == iconGlyph) return;
                if (iconGlyph != null) icon.RemoveFromClassList(iconGlyph);
                iconGlyph = glyph;
                // The glyph base class is removed when there is no glyph, leaving room for a
                // swatch colour.
                HudText.SetClass(icon, "glyph", glyph != null);
                if (glyph != null) icon.AddToClassList(glyph);
            }
        }
    }
}
