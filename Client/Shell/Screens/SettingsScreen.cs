/*
 * Runs a tabbed settings dialog whose controls all edit one draft copy of the preferences. Create
 * builds all five pages once, and Bind clones the stored preferences into the draft at the start
 * of each session, then refreshes only the controls of the visible tab. Every control goes through
 * Edit, which changes the draft, previews it when a Flow is attached, and binds again. Rebinding
 * keys uses a separate input asset that follows the draft's key-binding JSON, and each committed
 * change is written back into the draft as JSON. Apply hands the draft to Flow, while Cancel and
 * Hidden restore the preview from Flow.Prefs and drop the draft so the next opening clones afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Perimeter.Client.Hud;
using Perimeter.Client.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    // The settings dialog. Every control edits a draft of the preferences and previews it at
    // once; Apply saves the draft, and closing without applying puts the saved settings back.
    public sealed class SettingsScreen : ShellScreen
    {
        /// <summary>
        /// The order of these values is the index into tabs, pages and tabLabels, because Create
        /// casts the loop index straight to Tab.
        /// </summary>
        public enum Tab { Video, Graphics, Audio, Controls, Interface }

        // The dialog that is open at the moment, or null.
        public static SettingsScreen Open { get; private set; }

        /// <summary>
        /// Both arrays are sized to the five Tab values and indexed with (int)Tab.
        /// </summary>
        readonly HudButton[] tabs = new HudButton[5];
        readonly VisualElement[] pages = new VisualElement[5];

        // Notch sizes of the sliders.
        const int UiScaleStep = 5;
        const int RenderScaleStep = 5;
        /// <summary>
        /// With a step of 1, volumes keep every whole value from 0 to 100 and are not snapped
        /// further.
        /// </summary>
        const int VolumeStep = 1;

        /// <summary>
        /// Each of these is filled by one of the Build methods when Create runs. Bind then sets the
        /// controls from the draft and never reads them back.
        /// </summary>
        Toggle fullscreen;
        Toggle vsync;
        Toggle mute;
        Toggle cursorLock;
        Toggle confirmLeave;
        Level renderScale;
        Level uiScale;
        Level master;
        Level music;
        Level effects;
        Level interfaceVolume;
        HudButton[] frameCaps;
        ShellText frameCapNote;
        Choices domes;
        Choices marks;
        Choices debris;
        Choices edgePan;
        Choices statusLine;
        ShellText statusLineNote;
        HudButton resolutionPrev;
        HudButton resolutionNext;
        ShellText resolutionValue;
        /// <summary>
        /// Null outside a dialog session. Bind creates it from the stored preferences, Apply and
        /// Revert set it back to null, and most handlers do nothing while it is null.
        /// </summary>
        Preferences draft;
        /// <summary>
        /// Made on the first SyncKeyAsset and kept afterwards, since neither Apply nor Revert
        /// clears it. keyAssetJson is the binding JSON the asset currently reflects.
        /// </summary>
        InputActionAsset keyAsset;
        string keyAssetJson;
        /// <summary>
        /// listening is the row waiting for a key press. noted is the row whose note line shows
        /// noteText, which can remain after listening ends.
        /// </summary>
        KeyRow listening;
        KeyRow noted;
        string noteText;
        Tab tab;
        /// <summary>
        /// Kept from the last Bind so that Redraw, Edit and ShowTab can bind again when no Flow is
        /// attached.
        /// </summary>
        AppState lastState;
        ShellData lastData;

        // Display sizes the resolution stepper offers.
        List<Vector2Int> resolutions = new List<Vector2Int>();

        // One per rebindable action, in list order.
        readonly List<KeyRow> keyRows = new List<KeyRow>();

        /// <summary>
        /// The button's Selected state shows on or off and is set from the draft during Bind.
        /// </summary>
        sealed class Toggle { public HudButton Button; }

        // A slider row with its range and how its value is shown.
        sealed class Level
        {
            /// <summary>
            /// Min and Max repeat the slider's range so BindLevel can size the fill.
            /// </summary>
            public SliderInt Slider;
            public VisualElement Fill;
            public ShellText Value;
            public int Min, Max;
            public bool Percent;
        }

        // One group of buttons of which one is selected
        sealed class Choices
        {
            /// <summary>
            /// Buttons[i] stands for Values[i], and BindChoices selects the button whose value
            /// equals the draft's string.
            /// </summary>
            public HudButton[] Buttons;
            public string[] Values;
        }

        // One row of the keys table. DefaultLabel is worked out once, when the key asset is
        // first made.
        sealed class KeyRow
        {
            public KeyEntry Entry;
            public HudButton Key;
            public HudButton Reset;
            public ShellText Note;
            /// <summary>
            /// Null until SyncKeyAsset first makes the key asset. The tooltips fall back to an
            /// empty string before then.
            /// </summary>
            public string DefaultLabel;
        }

        /// <summary>
        /// Builds every page up front. Bind later shows one page and fills its controls from the
        /// draft.
        /// </summary>
        protected override VisualElement Create()
        {
            VisualElement modal = ShellUi.Screen("settings-modal", "shell-modal.shell-settings");

            // Clicking outside the dialog behaves like the close button, so the draft is thrown
            // away.
            ShellUi.El(modal, "shell-modal-scrim", true).RegisterCallback<ClickEvent>(_ => Cancel());

            HudFrame frame = ShellUi.Frame(modal, "shell-modal-dialog.settings-dialog.floating", true);

            HudFrame head = ShellUi.Frame(frame, "shell-modal-head", true);
            VisualElement title = ShellUi.El(head, "shell-modal-title", false);
            ShellUi.El(title, "shell-modal-mark", false);
            ShellUi.Text(title, "shell-modal-title-text", "Settings", true);

            VisualElement close = ShellUi.El(head, "shell-modal-close", true);
            ShellUi.Text(close, "shell-modal-esc", "ESC", false);
            ShellUi.Button(close, "shell-modal-x", Cancel, "x").SetTooltip("Close settings");

            VisualElement tabStrip = ShellUi.El(frame, "settings-tabs", true);
            string[] tabLabels = { "Video", "Graphics", "Audio", "Controls", "Interface" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copied into a local so that each button's lambda captures its own tab. The
                // shared loop variable would hold 5 by the time a button is clicked.
                Tab which = (Tab)i;
                tabs[i] = ShellUi.Button(tabStrip, i == 0 ? "settings-tab.first" : "settings-tab", () => SetTab(which), tabLabels[i]);
            }

            ScrollView body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("settings-body");
            frame.Add(body);
            // Pages are added in Tab order, which keeps pages[(int)tab] aligned with the tab
            // buttons.
            for (int i = 0; i < pages.Length; i++)
                pages[i] = ShellUi.El(body, "settings-page", true);

            BuildVideo(pages[(int)Tab.Video]);
            BuildGraphics(pages[(int)Tab.Graphics]);
            BuildAudio(pages[(int)Tab.Audio]);
            BuildControls(pages[(int)Tab.Controls]);
            BuildInterface(pages[(int)Tab.Interface]);

            VisualElement foot = ShellUi.El(frame, "settings-foot", true);
            ShellUi.Button(foot, "shell-action.first", RestoreDefaults, "Restore defaults");
            ShellUi.Button(foot, "shell-action.shell-action-primary", Apply, "Apply");

            return modal;
        }

        void BuildVideo(VisualElement page)
        {
            Section(page, "Display", true);
            // The lambda only flips the draft value. The button shows the new state once Edit has
            // bound again and BindVideo copies the value across.
            fullscreen = ToggleRow(page, "Fullscreen", "Switches between fullscreen and a window. Alt+Enter also toggles it.", p => p.Fullscreen = !p.Fullscreen);

            VisualElement row = ShellUi.El(page, "settings-choice-row", true);
            ShellUi.Text(row, "settings-level-name.first", "Resolution", true);
            VisualElement step = ShellUi.El(row, "settings-choices.settings-stepper", true);
            // Stepping down from the smallest listed size reaches index -1, which StepResolution
            // stores as the default size of zero by zero.
            resolutionPrev = ShellUi.Button(step, "settings-choice.settings-step.first", () => StepResolution(-1));
            resolutionPrev.SetText("<");
            resolutionPrev.SetTooltip("Smaller resolution");
            // Empty for now; BindVideo writes the current size here.
            resolutionValue = ShellUi.Text(step, "settings-step-value", null, false);
            resolutionNext = ShellUi.Button(step, "settings-choice.settings-step", () => StepResolution(1));
            resolutionNext.SetText(">");
            resolutionNext.SetTooltip("Larger resolution");

            ShellUi.Text(page, "settings-note", "Sets the window size, or the drawing size in fullscreen. Desktop uses the size of the display.", false);

            vsync = ToggleRow(page, "Vertical sync", "Matches frames to the refresh rate of the display. Turns off the frame cap.", p => p.VSync = !p.VSync);

            Section(page, "Performance");
            // Range 50 to 100 in notches of 5, shown as a percentage.
            renderScale = LevelRow(page, "Render scale", 50, 100, RenderScaleStep, true, (p, v) => p.RenderScale = v);
            ShellUi.Text(page, "settings-note", "Draws the 3D view at this share of the display resolution. Lower runs faster and looks softer.", false);

            VisualElement capRow = ShellUi.El(page, "settings-choice-row", true);
            ShellUi.Text(capRow, "settings-level-name.first", "Frame cap", true);
            VisualElement caps = ShellUi.El(capRow, "settings-choices", true);
            frameCaps = new HudButton[Preferences.FrameCapChoices.Length];
            for (int i = 0; i < frameCaps.Length; i++)
            {
                // Copied into a local so each button writes its own rate rather than the last one
                // from the loop.
                int hz = Preferences.FrameCapChoices[i];
                frameCaps[i] = ShellUi.Button(caps, i == 0 ? "settings-choice.first" : "settings-choice", () => Edit(p => p.FrameCap = hz));
                frameCaps[i].SetText(Copy.FrameCap(hz));
            }
            // BindVideo fills this text, which depends on whether vertical sync is on.
            frameCapNote = ShellUi.Text(page, "settings-note", null, false);
        }

        void BuildGraphics(VisualElement page)
        {
            Section(page, "Quality", true);
            // Values and labels are paired by index, so each Copy label array must have at least
            // as many entries as its values array.
            domes = ChoiceRow(page, "Shield domes", Preferences.ShieldDomeTiers, Copy.SettingsDomeTierLabels, (p, v) => p.ShieldDomeTier = v);
            ShellUi.Text(page, "settings-note", "Fast draws a hard edge where shield domes overlap. High blends them and costs more with many shield generators.", false);
            marks = ChoiceRow(page, "Ground marks", Preferences.GroundMarkQualities, Copy.SettingsGroundMarkLabels, (p, v) => p.GroundMarks = v);
            ShellUi.Text(page, "settings-note", "Track marks, footprints and scorch left on the ground. Weapons only keeps scorch and impact marks.", false);
            debris = ChoiceRow(page, "Destruction debris", Preferences.DestructionQualities, Copy.SettingsDebrisLabels, (p, v) => p.DestructionQuality = v);
            ShellUi.Text(page, "settings-note", "Large pieces cuts flying debris and Off removes it. Applies from your next match.", false);
        }

        void BuildAudio(VisualElement page)
        {
            Section(page, "Volume", true);
            // percent is false, so the value is shown through Copy.Level rather than as a
            // percentage.
            master = LevelRow(page, "Master", 0, 100, VolumeStep, percent: false, (p, v) => p.MasterVolume = v);
            music = LevelRow(page, "Music", 0, 100, VolumeStep, percent: false, (p, v) => p.MusicVolume = v);
            effects = LevelRow(page, "Effects", 0, 100, VolumeStep, percent: false, (p, v) => p.EffectsVolume = v);
            interfaceVolume = LevelRow(page, "Interface", 0, 100, VolumeStep, percent: false, (p, v) => p.InterfaceVolume = v);
            mute = ToggleRow(page, "Mute when unfocused", "Silences the game while another window has focus.", p => p.MuteWhenUnfocused = !p.MuteWhenUnfocused);
        }

        void BuildControls(VisualElement page)
        {
            Section(page, "Mouse", true);
            cursorLock = ToggleRow(page, "Lock cursor to the window", "Keeps the mouse inside the game window while it has focus.", p => p.CursorLock = !p.CursorLock);
            edgePan = ChoiceRow(page, "Edge pan", Preferences.EdgePanModes, Copy.SettingsEdgePanLabels, (p, v) => p.EdgePan = v);
            ShellUi.Text(page, "settings-note", "Pans the camera when the cursor touches the screen edge. When locked works only with cursor lock on.", false);

            Section(page, "Keys");
            VisualElement tools = ShellUi.El(page, "settings-keys-tools", true);
            ShellUi.Button(tools, "settings-choice.first", ResetAllKeys, null).SetText("Reset all keys");
            // Starting at -1 makes the first entry always open a heading. A new heading opens
            // whenever an entry's section differs from the one before, so entries must be grouped
            // by section to get one heading each. For example, sections 0, 0, 1, 0 give three
            // headings.
            int last = -1;
            VisualElement rows = null;
            for (int i = 0; i < KeyBindings.Entries.Count; i++)
            {
                KeyEntry entry = KeyBindings.Entries[i];
                bool first = (int)entry.Section != last;
                if (first)
                {
                    last = (int)entry.Section;
                    // The section's integer value indexes the heading names.
                    ShellUi.Text(page, "settings-keys-sub", Copy.SettingsKeySections[last], true);
                    rows = ShellUi.El(page, "settings-keys", true);
                }

                // One row object is shared by the button lambdas below, so they act on the row
                // that is live at click time.
                KeyRow row = new KeyRow { Entry = entry };
                VisualElement line = ShellUi.El(rows, first ? "settings-bind-row.first" : "settings-bind-row", true);
                ShellUi.Text(line, "settings-bind-name", Copy.KeyActionName(entry.Id), false);
                row.Key = ShellUi.Button(line, "settings-bind-key", () => StartListen(row));
                // The tooltip is passed as a function, so it reads DefaultLabel when called rather
                // than the null it holds at build time.
                row.Key.SetTooltip(() => Copy.SettingsKeyTip(row.DefaultLabel ?? ""));
                row.Reset = ShellUi.Button(line, "settings-bind-reset", () => ResetKey(row));
                row.Reset.SetText("Reset");
                row.Reset.SetTooltip(() => Copy.SettingsKeyResetTip(row.DefaultLabel ?? ""));

                // The note sits in the rows container under its line and stays hidden until
                // BindKeys has text for this row.
                row.Note = ShellUi.Text(rows, "settings-bind-note", null, false);
                ShellUi.Show(row.Note, false);
                keyRows.Add(row);
            }

            Section(page, "Fixed keys");
            // These keys are display only. The names and actions arrays are paired by index.
            VisualElement fixedKeys = ShellUi.El(page, "settings-keys", false);
            for (int i = 0; i < Copy.SettingsFixedKeyNames.Length; i++)
            {
                VisualElement line = ShellUi.El(fixedKeys, i == 0 ? "settings-key-row.first" : "settings-key-row", false);
                ShellUi.Text(ShellUi.El(line, "settings-key-cell", false), "settings-key", Copy.SettingsFixedKeyNames[i], true);
                ShellUi.Text(line, "settings-key-action", Copy.SettingsFixedKeyActions[i], false);
            }
        }

        // Makes the live key asset the rows read from, and brings it up to date when the stored
        // bindings have changed. The default labels are worked out when it is first made.
        void SyncKeyAsset()
        {
            // With no draft, or no stored bindings, the empty string stands for the default
            // layout.
            string json = draft?.KeyBindings ?? "";
            if (keyAsset == null)
            {
                keyAsset = KeyBindings.CreateCopy(json);
                keyAssetJson = json;
                // Defaults are read from the new asset, which already carries the stored
                // overrides, by asking for each entry's default path.
                for (int i = 0; i < keyRows.Count; i++)
                    keyRows[i].DefaultLabel = KeyBindings.LabelOfPath(KeyBindings.DefaultPathOf(keyAsset, keyRows[i].Entry));
                return;
            }
            // Most redraws leave the JSON unchanged, so this skips reapplying the bindings to the
            // asset on every bind.
            if (keyAssetJson != json)
            {
                KeyBindings.ApplyTo(keyAsset, json);
                keyAssetJson = json;
            }
        }

        void BindKeys()
        {
            SyncKeyAsset();
            // Nothing can be drawn if the asset could not be made.
            if (keyAsset == null) return;
            for (int i = 0; i < keyRows.Count; i++)
            {
                KeyRow row = keyRows[i];
                bool listening = this.listening == row;
                string label = KeyBindings.LabelOfPath(KeyBindings.PathOf(keyAsset, row.Entry));
                // A listening row shows the prompt. Otherwise an empty label, meaning no binding,
                // is shown as None.
                row.Key.SetText(listening ? "Press a key" : label.Length > 0 ? label : "None");
                row.Key.Selected = listening;
                // Reset is enabled only when the row's binding differs from its default.
                row.Reset.SetEnabled(KeyBindings.IsChanged(keyAsset, row.Entry));
                // At most one row shows a note: the noted row, and only while noteText is
                // non-empty.
                bool note = noted == row && !string.IsNullOrEmpty(noteText);
                ShellUi.Show(row.Note, note);
                if (note) row.Note.Set(noteText);
            }
        }

        // Takes the next key press for the row.
        void StartListen(KeyRow row)
        {
            // Listening needs both a draft to save into and the asset to read the binding from.
            if (draft == null || keyAsset == null) return;
            if (listening == row)
            {
                // Clicking the active row again ends listening.
                StopListening();
                Redraw();
                return;
            }
            // The first callback receives the pressed key's path. The second runs when listening
            // ends without a key, and it checks the row first so that a late end for a row that is
            // no longer listening does not clear a newer one.
            KeyBindings.Listen(keyAsset, row.Entry, path => OnKey(row, path), () =>
            {
                if (listening != row) return;
                listening = null;
                noted = null;
                Redraw();
            });
            // Set after Listen is called, so the row is marked as listening as soon as the request
            // is made.
            listening = row;
            noted = row;
            noteText = "Press the new key. Esc cancels.";
            Redraw();
        }

        void StopListening()
        {
            // Clears all listening state and cancels any pending request. Callers redraw for
            // themselves.
            listening = null;
            KeyBindings.Cancel();
            noted = null;
            noteText = null;
        }

        void OnKey(KeyRow row, string path)
        {
            // Clears listening only if it still belongs to this row.
            if (listening == row) listening = null;
            if (keyAsset == null) return;
            // Plan decides the outcome from the asset's current bindings: take the key, swap it
            // with another action, or refuse it.
            Commit(row, KeyBindings.Plan(keyAsset, row.Entry, path));
        }

        void ResetKey(KeyRow row)
        {
            if (keyAsset == null) return;
            // Stopping first cancels a listen that may be pending on any row before this row is
            // reset.
            StopListening();
            Commit(row, KeyBindings.PlanReset(keyAsset, row.Entry));
        }

        // What happened to the OTHER action, when the key it had went elsewhere
        void Commit(KeyRow row, KeyPlan plan)
        {
            noted = row;
            // A refusal names the key and the action that holds it. A swap names the other action
            // and the key it received in exchange, which is the old path. Any other outcome gives
            // null and leaves no note.
            noteText = plan.Kind switch
            {
                KeyPlanKind.Refused => Copy.SettingsKeyTaken(KeyBindings.LabelOfPath(plan.Path), Copy.KeyActionName(plan.OtherId)),
                KeyPlanKind.Swap => Copy.SettingsKeySwapped(Copy.KeyActionName(plan.Other.Id), KeyBindings.LabelOfPath(plan.OldPath)),
                _ => null
            };
            if (noteText == null) noted = null;

            // When Commit returns false the asset is left as it was, so the draft is not written.
            if (!KeyBindings.Commit(keyAsset, row.Entry, plan))
            {
                // Refused: redrawing shows the binding as it was.
                Redraw();
                return;
            }
            // keyAssetJson is updated before Edit, so the SyncKeyAsset inside the following bind
            // finds matching JSON and does not reapply the bindings the asset already holds.
            string json = KeyBindings.Save(keyAsset);
            keyAssetJson = json;
            Edit(p => p.KeyBindings = json);
        }

        void ResetAllKeys()
        {
            if (draft == null || keyAsset == null) return;
            StopListening();
            // The asset is reset directly, and then the draft records the empty default value.
            KeyBindings.ResetAll(keyAsset);
            // An empty value stands for the default layout.
            keyAssetJson = "";
            Edit(p => p.KeyBindings = "");
        }

        // Rebuilds the open dialog against the current draft.
        void Redraw()
        {
            // With a Flow attached the base class binds again. Without one, the last Bind
            // arguments are reused. Neither path runs the preview.
            if (Flow != null) Rebind();
            else if (lastState != null) Bind(lastState, lastData);
        }

        void BuildInterface(VisualElement page)
        {
            Section(page, "Scale", true);
            uiScale = LevelRow(page, "Interface scale", 75, 150, UiScaleStep, true, (p, v) => p.UiScale = v);
            ShellUi.Text(page, "settings-note", "How large the panels, text and buttons are drawn. 100% fits the interface to the window.", false);

            Section(page, "In game");
            confirmLeave = ToggleRow(page, "Confirm before leaving", "Asks before quitting drops you out of a live game. Never asks in the menu or the lobby.", p => p.ConfirmOnLeave = !p.ConfirmOnLeave);
            statusLine = ChoiceRow(page, "Status line", Preferences.StatusLineModes, Copy.SettingsStatusLineLabels, (p, v) => p.StatusLine = v);
            statusLineNote = ShellUi.Text(page, "settings-note", null, false);
        }

        // Every setting sits under a small header rather than running on as one list
        static void Section(VisualElement page, string title, bool first = false)
        {
            // Only the first section of a page gets the first class.
            VisualElement section = ShellUi.El(page, first ? "settings-section.first" : "settings-section", false);
            ShellUi.Text(section, "settings-section-title", title, true);
            ShellUi.El(section, "settings-section-rule", false);
        }

        Toggle ToggleRow(VisualElement page, string name, string note, Action<Preferences> flip)
        {
            VisualElement row = ShellUi.El(page, "settings-toggle-row", true);
            VisualElement copy = ShellUi.El(row, "settings-toggle-copy", false);
            ShellUi.Text(copy, "settings-toggle-name", name, true);
            ShellUi.Text(copy, "settings-toggle-note", note, false);
            // The button passes the flip to Edit, so toggling changes only the draft and lets the
            // redraw update the button.
            Toggle toggle = new Toggle { Button = ShellUi.Button(row, "settings-toggle", () => Edit(flip)) };
            ShellUi.El(toggle.Button, "settings-toggle-knob", false);
            return toggle;
        }

        Level LevelRow(VisualElement page, string name, int min, int max, int step, bool percent, Action<Preferences, int> set)
        {
            VisualElement row = ShellUi.El(page, "settings-level", true);
            ShellUi.Text(row, "settings-level-name.first", name, true);
            // The slider starts at its own default value, and BindLevel sets the real value from
            // the draft.
            Level level = new Level { Min = min, Max = max, Percent = percent, Slider = new SliderInt(min, max) };
            level.Slider.AddToClassList("settings-slider");
            row.Add(level.Slider);
            // The fill sits in the slider's tracker, behind the dragger
            VisualElement tracker = level.Slider.Q(null, "unity-base-slider__tracker");
            level.Fill = ShellUi.El(tracker, "settings-slider-fill", false);
            level.Value = ShellUi.Text(row, "settings-level-value", null, false);

            level.Slider.RegisterValueChangedCallback(e =>
            {
                // The grab lands on whole notches only
                int snapped = Mathf.Clamp(Mathf.RoundToInt(e.newValue / (float)step) * step, min, max);
                Edit(p => set(p, snapped));
            });
            return level;
        }

        Choices ChoiceRow(VisualElement page, string name, string[] values, string[] labels, Action<Preferences, string> set)
        {
            VisualElement row = ShellUi.El(page, "settings-choice-row", true);
            ShellUi.Text(row, "settings-level-name.first", name, true);
            VisualElement buttons = ShellUi.El(row, "settings-choices", true);
            Choices choices = new Choices { Values = values, Buttons = new HudButton[values.Length] };
            for (int i = 0; i < values.Length; i++)
            {
                // Copied into a local so each button's lambda captures its own value.
                string value = values[i];
                choices.Buttons[i] = ShellUi.Button(buttons, i == 0 ? "settings-choice.first" : "settings-choice", () => Edit(p => set(p, value)));
                choices.Buttons[i].SetText(labels[i]);
            }
            return choices;
        }

        public override void Bind(AppState s, ShellData d)
        {
            // Stored before anything else so that later redraws without a Flow can repeat this
            // call.
            lastState = s;
            lastData = d;

            // The draft is cloned only at the start of a session. Later binds keep the edits made
            // so far.
            if (draft == null)
            {
                draft = d.Prefs.Clone();
                // Outside the editor the toggle starts from the window's real state.
                if (Flow != null && !Application.isEditor) draft.Fullscreen = Screen.fullScreen;
                // A keybind prompt lands on the tab it concerns. Any normal opening resets to
                // the first tab.
                tab = SettingsOpening.Controls ? Tab.Controls : Tab.Video;
                SettingsOpening.Controls = false;
            }
            // Set on every bind, so the dialog is registered as open again after any redraw.
            Open = this;

            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].Selected = (int)tab == i;
                ShellUi.Show(pages[i], (int)tab == i);
            }
            // Only the visible tab's controls are refreshed. The others are refreshed when SetTab
            // or ShowTab binds with their tab selected.
            switch (tab)
            {
                case Tab.Video: BindVideo(); break;
                case Tab.Graphics:
                    BindChoices(domes, draft.ShieldDomeTier);
                    BindChoices(marks, draft.GroundMarks);
                    BindChoices(debris, draft.DestructionQuality);
                    break;
                case Tab.Audio:
                    BindLevel(master, draft.MasterVolume);
                    BindLevel(music, draft.MusicVolume);
                    BindLevel(effects, draft.EffectsVolume);
                    BindLevel(interfaceVolume, draft.InterfaceVolume);
                    mute.Button.Selected = draft.MuteWhenUnfocused;
                    break;
                case Tab.Controls:
                    cursorLock.Button.Selected = draft.CursorLock;
                    BindChoices(edgePan, draft.EdgePan);
                    BindKeys();
                    break;
                // The remaining value is Interface.
                default:
                    BindLevel(uiScale, draft.UiScale);
                    confirmLeave.Button.Selected = draft.ConfirmOnLeave;
                    BindChoices(statusLine, draft.StatusLine);
                    // The note names the key currently bound to the status line action.
                    statusLineNote.Set(Copy.SettingsStatusLineNote(KeyBindings.Label("Hotkeys/StatusLine")));
                    break;
            }
        }

        void BindVideo()
        {
            fullscreen.Button.Selected = draft.Fullscreen;

            // The list is rebuilt on every video bind, so it tracks the draft, including its
            // window mode.
            resolutions = VideoSettings.ResolutionChoices(draft);
            int at = ResolutionIndex();
            resolutionValue.Set(Copy.Resolution(draft.ResolutionWidth, draft.ResolutionHeight));
            // Previous is disabled at -1, the default. IndexOf also gives -1 for a size that is
            // not in the list, and in that case Next jumps to the first listed size.
            resolutionPrev.SetEnabled(at > -1);
            resolutionNext.SetEnabled(at < resolutions.Count - 1);

            vsync.Button.Selected = draft.VSync;
            BindLevel(renderScale, draft.RenderScale);
            for (int i = 0; i < frameCaps.Length; i++)
            {
                // While vertical sync is on, no cap shows as selected and every cap button is
                // disabled, though draft.FrameCap keeps its value.
                frameCaps[i].Selected = !draft.VSync && Preferences.FrameCapChoices[i] == draft.FrameCap;
                frameCaps[i].SetEnabled(!draft.VSync);
            }
            frameCapNote.Set(draft.VSync ? "Off while vertical sync is on." : "Limits how many frames per second are drawn.");
        }

        // Lets another screen put the dialog straight on a tab.
        public void ShowTab(Tab which)
        {
            // The tab changes without cancelling a key listen, unlike SetTab.
            tab = which;
            if (lastState != null) Bind(lastState, lastData);
        }

        static void BindLevel(Level level, int value)
        {
            // Without notify, so a redraw does not fire the change callback and edit again.
            if (level.Slider.value != value) level.Slider.SetValueWithoutNotify(value);
            // For example, interface scale with a range of 75 to 150 and a value of 100 gives 100
            // × 25 / 75, about a 33% wide fill. Math.Max keeps the division safe when Min equals
            // Max.
            level.Fill.style.width = Length.Percent(100f * (value - level.Min) / Math.Max(1, level.Max - level.Min));
            level.Value.Set(level.Percent ? Copy.Percent(value) : Copy.Level(value));
        }

        static void BindChoices(Choices c, string value)
        {
            // If no value matches, no button is selected.
            for (int i = 0; i < c.Buttons.Length; i++) c.Buttons[i].Selected = c.Values[i] == value;
        }

        // Where the chosen display mode sits in `resolutions`, -1 when it is the default
        int ResolutionIndex()
        {
            // A width or height of zero or less is the stored form of the default size.
            if (draft.ResolutionWidth <= 0 || draft.ResolutionHeight <= 0) return -1;
            return resolutions.IndexOf(new Vector2Int(draft.ResolutionWidth, draft.ResolutionHeight));
        }

        void StepResolution(int delta)
        {
            if (draft == null) return;
            // For example, with three sizes listed, a step up from index 2 stays at 2, and a step
            // down from index 0 reaches -1, the default.
            int next = Mathf.Clamp(ResolutionIndex() + delta, -1, resolutions.Count - 1);
            // Index -1 stores zero by zero, which ResolutionIndex reads back as the default.
            Vector2Int size = next < 0 ? Vector2Int.zero : resolutions[next];
            Edit(p => { p.ResolutionWidth = size.x; p.ResolutionHeight = size.y; });
        }

        void SetTab(Tab which)
        {
            // Switching to another tab cancels a pending key listen. Clicking the current tab
            // keeps it.
            if (which != tab) StopListening();
            tab = which;
            Rebind();
        }

        // Every control goes through here, so the picture behind the dialog tracks the draft as
        // it is edited rather than jumping when the change is finally applied.
        // The preview is applied from a copy of the draft.
        void Edit(Action<Preferences> change)
        {
            // Edits arriving after Apply or Revert have cleared the draft are dropped.
            if (draft == null) return;
            change(draft);
            // Without a Flow there is no preview, and the edit only redraws.
            if (Flow != null) { VideoSettings.Apply(draft.Clone(), atBoot: false); Rebind(); }
            else if (lastState != null) Bind(lastState, lastData);
        }

        void RestoreDefaults()
        {
            if (draft == null) return;
            StopListening();
            // Profile, connection and window mode are carried over; everything else goes back
            // to its default.
            draft = new Preferences
            {
                PlayerName = draft.PlayerName,
                PlayerColor = draft.PlayerColor,
                UnitModels = draft.UnitModels,
                HostVisibility = draft.HostVisibility,
                ServerAddress = draft.ServerAddress,
                LastRoomCode = draft.LastRoomCode,
                Fullscreen = draft.Fullscreen
            };
            // An empty edit runs the preview and the redraw against the new draft.
            Edit(_ => { });
        }

        // Saves the draft, keeps every setting behind it, and backs out of the dialog.
        void Apply()
        {
            // With no Flow there is nowhere to save, so the draft stays open.
            if (Flow == null || draft == null) return;
            StopListening();
            Preferences saved = draft;
            // The draft and Open are cleared before closing. If closing runs Hidden, Revert then
            // finds no draft and leaves the applied settings in place rather than restoring the
            // old ones.
            draft = null;
            Open = null;
            Flow.ApplyPreferences(saved);
            Flow.CloseSettings();
        }

        // Esc, the scrim and the close button back out without keeping anything; the preview
        // is put back to the saved settings.
        public void Cancel()
        {
            if (Flow == null) return;
            // Revert restores the preview from the saved preferences before the dialog closes.
            Revert();
            Flow.CloseSettings();
        }

        protected override void Hidden()
        {
            // Any path that hides the screen discards an unapplied draft in the same way as
            // Cancel.
            Revert();
        }

        void Revert()
        {
            StopListening();
            // The preview is restored only when a draft existed, which means the session was not
            // applied.
            if (draft != null && Flow != null) VideoSettings.Apply(Flow.Prefs, atBoot: false);
            draft = null;
            // Open is cleared only when it points at this dialog.
            if (Open == this) Open = null;
        }
    }
}
