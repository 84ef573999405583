/*
 * Builds a three-column overlay once, in the constructor: a rail of unit rows by group, a stage
 * with the open unit's current model, and a choice column with the model select, a detail panel
 * and a floating option list. Its state is the open unit type, whether the list is open, and the
 * local player's model string and colour. Bind refreshes the string and colour from app state, and
 * every user action ends in Redraw, which repaints all widgets from those fields. Picking an
 * option sends a new model string through the flow. Redraw keeps reading the cached string, so the
 * new pick shows only after the next Bind.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The customization overlay on the shell. It lists the units by group, shows their rendered
    /// models in the player's colour, and sets the chosen model per unit through the shell flow.
    /// </summary>
    public sealed class CustomizationScreen : IDisposable
    {
        public readonly VisualElement Root;

        /// <summary>
        /// The flow and state are read through getters at the moment of use, so Pick sees whatever
        /// flow and state exist when an option is clicked.
        /// </summary>
        private readonly Func<ShellFlow> flow;
        private readonly Func<AppState> state;
        private readonly Action close;

        private readonly VisualElement badgeChip;
        private readonly ShellText badgeName;
        private readonly ShellText unitsCount;
        private readonly ShellText stageTitle;
        private readonly ShellText stageModel;
        private readonly VisualElement stageImage;
        private readonly HudButton select;
        private readonly VisualElement selectWell;
        private readonly ShellText selectName;
        private readonly ShellText selectSub;
        private readonly ShellText chevron;
        private readonly VisualElement optionList;
        private readonly ShellText detailHead;
        private readonly ShellText blurb;
        private readonly ShellText statUnit;
        private readonly ShellText statModels;
        private readonly ShellText note;
        private readonly ShellText promise;
        private readonly VisualElement detail;

        private readonly ModelPreview preview = new();
        private readonly List<Row> rows = new();
        private readonly List<Option> options = new();
        /// <summary>
        /// The unit shown on the stage, the select and the detail panel. Its list of options is
        /// built from this value.
        /// </summary>
        private int openType;
        private bool listOpen;
        /// <summary>
        /// Type the option list was last built for; -1 means no list is built, which forces
        /// BuildOptions on the next open.
        /// </summary>
        private int optionsType = -1;
        /// <summary>
        /// The local player's model string, empty until Bind runs; ShellRules.ModelIndex reads each
        /// unit's chosen index out of it.
        /// </summary>
        private string models = "";
        /// <summary>
        /// Stays white until Bind sets the player's colour, and every preview is requested in this
        /// colour.
        /// </summary>
        private Color colour = Color.white;

        public CustomizationScreen(VisualElement parent, Func<ShellFlow> flow, Func<AppState> state, Action close)
        {
            this.flow = flow;
            this.state = state;
            this.close = close;
            // Requires at least one group with at least one type, or the first index throws.
            openType = ShellRules.UnitGroups[0][0];
            Root = ShellUi.El(parent, "custom-screen", pickable: true);
            Root.name = "customization-screen";
            var sheet = Resources.Load<StyleSheet>("CustomizationScreen");
            // A missing style sheet is skipped, and the overlay still builds without it.
            if (sheet != null)
                Root.styleSheets.Add(sheet);
            ShellUi.Fill(Root, "custom-wash");

            // Head: the mark and the name, and on the right the Back to lobby control.
            var head = ShellUi.El(Root, "custom-head", pickable: true);
            ShellUi.Fill(head, "custom-head-fill");
            var title = ShellUi.El(head, "custom-head-title");
            ShellUi.El(title, "custom-head-mark");
            ShellUi.Text(title, "custom-head-text", "Customization", true);
            var badge = ShellUi.El(title, "custom-head-badge");
            badgeChip = ShellUi.El(badge, "custom-head-chip");
            badgeName = ShellUi.Text(badge, "custom-head-name");
            var closeBox = ShellUi.El(head, "custom-head-close", pickable: true);
            ShellUi.Text(closeBox, "custom-esc", "ESC");
            ShellUi.Button(closeBox, "custom-back", () => this.close?.Invoke(), "Back to lobby");

            var body = ShellUi.El(Root, "custom-body", pickable: true);

            // Left: the unit rail, by group.
            var rail = ShellUi.El(body, "custom-rail", pickable: true);
            var unitsHead = ShellUi.El(rail, "custom-section-head");
            ShellUi.Text(unitsHead, "custom-section-title", "Units", true);
            unitsCount = ShellUi.Text(unitsHead, "custom-section-count");
            ShellUi.El(unitsHead, "custom-section-rule");
            var unitPanel = Panel(rail, "Roster", "custom-rail-panel");
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("custom-rail-body");
            unitPanel.Add(scroll);
            // withChoice counts units with more than one model, and shown counts every row. With 8
            // units of which 3 have a choice, the header gets CustomFraction(3, 8).
            var withChoice = 0;
            var shown = 0;
            for (var g = 0; g < ShellRules.UnitGroups.Length; g++)
            {
                var group = ShellUi.El(scroll, g == 0 ? "custom-group.first" : "custom-group", pickable: true);
                ShellUi.Text(group, "custom-group-label", ShellRules.UnitGroupName(g), true);
                foreach (var type in ShellRules.UnitGroups[g])
                {
                    rows.Add(NewRow(group, type));
                    shown++;
                    if (PackedUnitModels.OptionCount(type) > 1)
                        withChoice++;
                }
            }
            unitsCount.Set(Copy.CustomFraction(withChoice, shown));

            // Middle: the rendered stage under its head.
            var stageColumn = ShellUi.El(body, "custom-stage-column", pickable: true);
            var stageHead = ShellUi.El(stageColumn, "custom-section-head");
            stageTitle = ShellUi.Text(stageHead, "custom-section-title");
            stageModel = ShellUi.Text(stageHead, "custom-section-count");
            ShellUi.El(stageHead, "custom-section-rule");
            ShellUi.Text(stageHead, "custom-section-note", "Rendered from the model", true);
            var stagePanel = Panel(stageColumn, "Preview", "custom-stage-panel");
            var stage = ShellUi.El(stagePanel, "custom-stage");
            stageImage = ShellUi.El(stage, "custom-stage-image");

            // Right: the unit's model panel with its select above the detail panel.
            var choice = ShellUi.El(body, "custom-choice", pickable: true);
            var modelBody = ShellUi.El(Panel(choice, "Model", "custom-model-panel.first"), "custom-panel-body", pickable: true);
            var controls = ShellUi.El(modelBody, "custom-picker", pickable: true);
            select = ShellUi.Button(controls, "custom-select", ToggleList);
            selectWell = ShellUi.El(select, "custom-well.custom-select-well");
            var selectText = ShellUi.El(select, "custom-select-who");
            selectName = ShellUi.Text(selectText, "custom-select-name");
            selectSub = ShellUi.Text(selectText, "custom-select-sub");
            chevron = ShellUi.Text(select, "custom-select-chevron");
            // The text is chosen each time the tooltip is asked for, so it follows listOpen at
            // that moment.
            select.SetTooltip(() => listOpen
                ? "Hide the model list."
                : "Show the models of this unit.");
            note = ShellUi.Text(modelBody, "custom-note", "Models are per player. Everyone sees the hulls you picked, in your colour.");

            // The detail panel has no fixed title; its head text comes out through detailHead, and
            // Redraw fills it with the current model name.
            detail = Panel(choice, null, "custom-detail-panel", out detailHead);
            var detailBody = ShellUi.El(detail, "custom-panel-body", pickable: true);
            blurb = ShellUi.Text(detailBody, "custom-blurb");
            statUnit = Stat(detailBody, "Unit", false);
            statModels = Stat(detailBody, "Models", true);
            promise = ShellUi.Text(choice, "custom-promise", "Cosmetic only. Every model has the same stats.");

            var footer = ShellUi.El(choice, "custom-footer", pickable: true);
            var saved = ShellUi.El(footer, "custom-saved");
            ShellUi.El(saved, "custom-saved-dot");
            ShellUi.Text(saved, "custom-saved-text", "Saved for every game you join.");

            // The done plate closes the overlay just as Back does, and its keycap is hidden.
            var done = new HudPlate(() => this.close?.Invoke()) { name = "custom-done" };
            done.AddToClassList("custom-done");
            done.AddToClassList("small");
            done.SetTitle("Back to lobby");
            ShellUi.Show(done.Keycap, false);
            footer.Add(done);

            optionList = ShellUi.El(choice, "custom-options", pickable: true);
            ShellUi.Show(optionList, false);
            // The options come out of the flow so that they float above the detail panel; the open
            // list keeps its pinned place 8px under the select control.
            select.RegisterCallback<GeometryChangedEvent>(_ => PlaceOptions(choice));
            choice.RegisterCallback<GeometryChangedEvent>(_ => PlaceOptions(choice));
        }

        public int OpenType => openType;

        public bool ListOpen => listOpen;

        public ModelPreview Preview => preview;

        /// <summary>The unit row's button, for a tooltip.</summary>
        public HudButton RowButton(int type)
        {
            // A linear search over the rows, returning null for a type with no row.
            foreach (var row in rows)
                if (row.Type == type)
                    return row.Button;
            return null;
        }

        /// <summary>The select control's button, for its tooltip.</summary>
        public HudButton Select => select;

        public void SelectUnit(int type)
        {
            openType = type;
            // Changing unit always closes the list; Redraw then clears the options built for the
            // previous type.
            listOpen = false;
            Redraw();
        }

        /// <summary>Opens or closes the model list; a unit with one model has no list.</summary>
        public void ToggleList()
        {
            // With zero or one model there is nothing to choose, so the list stays closed.
            if (PackedUnitModels.OptionCount(openType) <= 1)
                return;
            listOpen = !listOpen;
            Redraw();
        }

        /// <summary>Closes an open model list; returns whether it was open, for Escape.</summary>
        public bool CloseList()
        {
            if (!listOpen)
                return false;
            listOpen = false;
            Redraw();
            return true;
        }

        public void Bind(AppState s)
        {
            var model = "";
            var index = 0;
            var name = s.PlayerName ?? "";
            // If the local player is not among the members, the model string is empty, the colour
            // index is 0 and the name falls back to PlayerName.
            if (ShellRules.TryMember(s.Members, s.LocalId, out var me))
            {
                model = me.UnitModels ?? "";
                index = me.ColorIndex;
                // A member with a null name keeps the fallback name.
                name = me.Name ?? name;
            }
            models = model;
            // Previews are keyed by colour, so the Redraw below fetches every image again in the
            // new colour.
            colour = World.OwnerColor(index);
            ShellUi.SetSwatch(badgeChip, colour);
            badgeName.SetUpper(name);
            Redraw();
        }

        public void Dispose()
        {
            preview.Dispose();
        }

        /// <summary>Frees the previews when the overlay hides, to be drawn again on the next visit.</summary>
        public void ReleasePreviews()
        {
            // Does the same as Dispose, but the screen itself stays in use.
            preview.Dispose();
        }

        private void Redraw()
        {
            // Every row is refreshed on each redraw, so the rail always shows each unit's current
            // model and which unit is open.
            foreach (var row in rows)
            {
                var index = ShellRules.ModelIndex(models, row.Type);
                row.Button.Selected = row.Type == openType;
                ShellUi.SetClass(row.Button, "custom-row-on", row.Type == openType);
                row.Model.Set(Copy.UnitModelName(row.Type, index));
                SetImage(row.Well, row.Type, index);
            }

            var chosen = ShellRules.ModelIndex(models, openType);
            var optionCount = PackedUnitModels.OptionCount(openType);
            var single = optionCount <= 1;
            stageTitle.SetUpper(ShellRules.UnitName(openType));
            stageModel.Set(Copy.UnitModelName(openType, chosen));
            SetImage(stageImage, openType, chosen);

            // The select control: disabled with a single model, marked while the list is open.
            select.SetEnabled(!single);
            ShellUi.SetClass(select, "custom-select-open", listOpen);
            SetImage(selectWell, openType, chosen);
            selectName.SetUpper(Copy.UnitModelName(openType, chosen));
            selectSub.Set(single ? "only model" : Copy.CustomModelOf(chosen, optionCount));
            ShellUi.Show(chevron, !single);
            chevron.Set(listOpen ? "^" : "v");

            detailHead.SetUpper(Copy.UnitModelName(openType, chosen));
            blurb.Set(Copy.UnitModelBlurb(openType, chosen));
            statUnit.Set(ShellRules.UnitName(openType));
            // Model indices start at zero, so index 1 of 3 models shows CustomFraction(2, 3).
            statModels.Set(Copy.CustomFraction(chosen + 1, optionCount));

            // Builds the options only when the list is open for a type other than the one built,
            // so a redraw with the list still open keeps the existing buttons.
            if (listOpen && optionsType != openType)
                BuildOptions(optionCount);
            // Closing clears the buttons and resets optionsType to -1, so reopening the same unit
            // builds the list again.
            if (!listOpen && optionList.childCount > 0)
            {
                optionList.Clear();
                options.Clear();
                optionsType = -1;
            }
            ShellUi.Show(optionList, listOpen);
            // While the list is open, the note, the detail panel and the promise all carry the
            // hud-decor class.
            ShellUi.SetClass(note, "hud-decor", listOpen);
            ShellUi.SetClass(detail, "hud-decor", listOpen);
            ShellUi.SetClass(promise, "hud-decor", listOpen);
            // Marks the chosen option; once the list is cleared there are no options and the loop
            // is skipped.
            for (var i = 0; i < options.Count; i++)
            {
                options[i].Button.Selected = i == chosen;
                ShellUi.SetClass(options[i].Button, "custom-option-on", i == chosen);
            }
        }

        /// <summary>
        /// Pins the open list 8px under the select control, measured at each layout pass.
        /// </summary>
        private void PlaceOptions(VisualElement choice)
        {
            // World coordinates give the select's bottom relative to the choice column's top. A
            // select ending at y 240 in a column starting at 100 gives a top of 148.
            var gap = select.worldBound.yMax - choice.worldBound.y + 8f;
            // Before the first layout pass the bounds can be NaN, and such a value is not written
            // to the style.
            if (!float.IsNaN(gap))
                optionList.style.top = gap;
        }

        private void BuildOptions(int count)
        {
            optionList.Clear();
            options.Clear();
            optionsType = openType;
            // Copies of the type and the loop index are captured, so each button picks its own
            // model for the type the list was built for, rather than the loop's final index or a
            // later openType.
            var type = openType;
            for (var i = 0; i < count; i++)
            {
                var index = i;
                var option = ShellUi.Button(optionList, i == 0 ? "custom-option.first" : "custom-option", () => Pick(type, index));
                var well = ShellUi.El(option, "custom-well.custom-option-well");
                SetImage(well, type, index);
                var who = ShellUi.El(option, "custom-option-who");
                ShellUi.Text(who, "custom-option-name", Copy.UnitModelName(type, index), true);
                ShellUi.Text(who, "custom-option-blurb", Copy.UnitModelBlurb(type, index));
                ShellUi.El(option, "custom-option-tick");
                options.Add(new Option { Button = option, Well = well });
            }
        }

        private void Pick(int type, int index)
        {
            // With no flow, nothing is sent, but the list still closes.
            var target = flow.Invoke();
            if (target != null)
            {
                var s = state.Invoke();
                // Reads the member's model string fresh from state instead of the cached copy;
                // with no local member it starts from an empty string.
                var current = ShellRules.TryMember(s.Members, s.LocalId, out var me) ? me.UnitModels : "";
                target.SetUnitModel(type, index, ShellRules.WithModel(current, type, index));
            }
            listOpen = false;
            Redraw();
        }

        private void SetImage(VisualElement well, int type, int index)
        {
            // A null texture means the render for this type, index and colour is not available
            // yet.
            var texture = preview.Get(type, index, colour);
            if (texture != null)
            {
                // The style is set only when the texture differs, so repeated redraws with the
                // same image leave the style alone.
                if (well.style.backgroundImage.value.texture != texture)
                    well.style.backgroundImage = new StyleBackground(texture);
            }
            else if (well.style.backgroundImage.keyword != StyleKeyword.None)
            {
                well.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            }
            // Marks the well as empty until its render is ready.
            ShellUi.SetClass(well, "custom-image-empty", texture == null);
        }

        private Row NewRow(VisualElement group, int type)
        {
            // Each row's click selects the type passed in, which is captured per call.
            var row = new Row { Type = type, Button = ShellUi.Button(group, "custom-row", () => SelectUnit(type)) };
            row.Well = ShellUi.El(row.Button, "custom-well.custom-row-well");
            var who = ShellUi.El(row.Button, "custom-row-who");
            ShellUi.Text(who, "custom-row-name", ShellRules.UnitName(type), true);
            row.Model = ShellUi.Text(who, "custom-row-model");
            // The model count is written once, when the row is built, and Redraw never changes it.
            row.Count = ShellUi.Text(row.Button, "custom-row-count", Copy.CustomCount(PackedUnitModels.OptionCount(type)));
            return row;
        }

        private static VisualElement Panel(VisualElement parent, string title, string classes)
            => Panel(parent, title, classes, out _);

        private static VisualElement Panel(VisualElement parent, string title, string classes, out ShellText head)
        {
            // The given classes follow the custom-panel prefix in the class string passed to the
            // frame.
            VisualElement frame = ShellUi.Frame(parent, "custom-panel." + classes, true);
            var bar = new HudFrame { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("hud-frame-header");
            ShellUi.El(bar, "hud-frame-header__mark");
            // A null title passes false as the flag, as with the untitled detail panel.
            head = ShellUi.Text(bar, "custom-panel-title", title, title != null);
            frame.Add(bar);
            return frame;
        }

        private static ShellText Stat(VisualElement parent, string label, bool mono)
        {
            var stat = ShellUi.El(parent, "custom-stat");
            ShellUi.Text(stat, "custom-stat-label", label, true);
            // The mono flag adds the mono value class, which the Models stat uses.
            return ShellUi.Text(stat, mono ? "custom-stat-value.custom-stat-mono" : "custom-stat-value");
        }

        private sealed class Row
        {
            public int Type;
            public HudButton Button;
            public VisualElement Well;
            public ShellText Model;
            public ShellText Count;
        }

        private sealed class Option
        {
            public HudButton Button;
            public VisualElement Well;
        }
    }
}
