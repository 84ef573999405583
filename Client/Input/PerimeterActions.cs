/*
 * Loads the input asset named by ResourcePath from Resources, instantiates a private copy, applies
 * KeyBindings.Current to it, then resolves every map and action by name into readonly fields. Each
 * lookup passes true to throw when the name is absent, so a renamed map or action fails in the
 * constructor rather than leaving a null field. After construction, KeyBindings.Apply keeps this
 * copy's overrides current through PerimeterInput.Actions.Asset. EnableAll and DisableAll switch
 * the whole asset at once, and Dispose disables and destroys the copy this instance owns.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Perimeter.Client.Input
{
    /// <summary>
    /// The named input maps and actions of a private copy of the shipping
    /// input asset, with the current key overrides applied.
    /// </summary>
    public sealed class PerimeterActions : IDisposable
    {
        /// <summary>
        /// KeyBindings.CreateCopy loads the same resource by its own literal name, so a change here
        /// needs the same change there.
        /// </summary>
        public const string ResourcePath = "PerimeterInput";

        // The asset's command actions. A command's number is its place here;
        // a name missing from the asset fails loudly at load.
        public static readonly string[] CommandActionNames =
        {
            "CmdMove", "CmdStop", "CmdHoldPosition", "CmdAttackMove", "CmdRepair",
            "CmdReclaim", "CmdRepairLathe", "CmdShield", "CmdLaunch", "CmdBuild",
            "CmdRally", "CmdRefit", "CmdOvercharge",
        };

        /// <summary>
        /// The instantiated copy, owned by this instance and destroyed by Dispose; the shipping
        /// asset from Resources is never written to.
        /// </summary>
        public readonly InputActionAsset Asset;

        public readonly InputActionMap Camera;
        public readonly InputActionMap World;
        public readonly InputActionMap Hotkeys;
        public readonly InputActionMap Ui;
        public readonly InputActionMap Chat;

        public readonly InputAction Pan;
        public readonly InputAction RotateLeft;
        public readonly InputAction RotateRight;
        public readonly InputAction Point;
        public readonly InputAction Primary;
        public readonly InputAction Secondary;
        public readonly InputAction Middle;
        public readonly InputAction Zoom;
        public readonly InputAction Shift;
        public readonly InputAction Ctrl;
        public readonly InputAction Alt;
        public readonly InputAction EnterChat;
        public readonly InputAction Escape;
        public readonly InputAction StatusLine;
        public readonly InputAction Upgrades;
        public readonly InputAction PowerOverlay;
        public readonly InputAction Demolish;
        public readonly InputAction Rotate;
        /// <summary>
        /// Index i holds the action named "Group" + (i + 1), so Groups[0] is Group1 and Groups[8]
        /// is Group9.
        /// </summary>
        public readonly InputAction[] Groups = new InputAction[9];
        /// <summary>
        /// Parallel to CommandActionNames: Commands[i] is the action of that name, so Commands[1]
        /// is CmdStop.
        /// </summary>
        public readonly InputAction[] Commands = new InputAction[CommandActionNames.Length];
        public readonly InputAction CycleGroup;
        public readonly InputAction IdleEngineer;
        public readonly InputAction SelectArmy;
        public readonly InputAction UiSubmit;
        public readonly InputAction UiCancel;
        public readonly InputAction UiNextTab;
        public readonly InputAction UiSettings;
        public readonly InputAction ChatSend;
        public readonly InputAction ChatClose;

        public PerimeterActions()
        {
            // Resources.Load returns null when no asset of that name and type exists, which the
            // next line turns into an exception.
            var source = Resources.Load<InputActionAsset>(ResourcePath);
            if (source == null)
                throw new InvalidOperationException(
                    "PerimeterActions: Resources/PerimeterInput.inputactions is missing");

            // A private copy: the overrides are written into the asset that is
            // read, and that asset must not be the shipping one.
            Asset = UnityEngine.Object.Instantiate(source);
            // Instantiate gives the copy a "(Clone)" suffix; this restores the source's name.
            Asset.name = source.name;
            // ApplyTo first clears all overrides; an empty Current leaves the defaults, and
            // unreadable JSON logs a warning and also leaves the defaults.
            KeyBindings.ApplyTo(Asset, KeyBindings.Current);

            Camera = Asset.FindActionMap("Camera", true);
            World = Asset.FindActionMap("World", true);
            Hotkeys = Asset.FindActionMap("Hotkeys", true);
            Ui = Asset.FindActionMap("Ui", true);
            Chat = Asset.FindActionMap("Chat", true);

            Pan = Camera.FindAction("Pan", true);
            RotateLeft = Camera.FindAction("RotateLeft", true);
            RotateRight = Camera.FindAction("RotateRight", true);
            Point = World.FindAction("Point", true);
            Primary = World.FindAction("Primary", true);
            Secondary = World.FindAction("Secondary", true);
            Middle = World.FindAction("Middle", true);
            Zoom = World.FindAction("Zoom", true);
            Shift = World.FindAction("Shift", true);
            Ctrl = World.FindAction("Ctrl", true);
            Alt = World.FindAction("Alt", true);
            EnterChat = Hotkeys.FindAction("EnterChat", true);
            Escape = Hotkeys.FindAction("Escape", true);
            StatusLine = Hotkeys.FindAction("StatusLine", true);
            Upgrades = Hotkeys.FindAction("Upgrades", true);
            PowerOverlay = Hotkeys.FindAction("PowerOverlay", true);
            Demolish = Hotkeys.FindAction("Demolish", true);
            Rotate = Hotkeys.FindAction("Rotate", true);
            // Builds each name from i + 1, so the loop asks for Group1 through Group9 in order.
            for (int i = 0; i < Groups.Length; i++)
                Groups[i] = Hotkeys.FindAction("Group" + (i + 1), true);
            CycleGroup = Hotkeys.FindAction("CycleGroup", true);
            IdleEngineer = Hotkeys.FindAction("IdleEngineer", true);
            SelectArmy = Hotkeys.FindAction("SelectArmy", true);
            for (int i = 0; i < Commands.Length; i++)
                Commands[i] = Hotkeys.FindAction(CommandActionNames[i], true);
            UiSubmit = Ui.FindAction("Submit", true);
            UiCancel = Ui.FindAction("Cancel", true);
            UiNextTab = Ui.FindAction("NextTab", true);
            UiSettings = Ui.FindAction("Settings", true);
            ChatSend = Chat.FindAction("Send", true);
            ChatClose = Chat.FindAction("Close", true);
        }

        /// <summary>Human-readable first binding for an action in this asset.</summary>
        public static string KeyLabel(InputAction action)
        {
            // Reads index 0 whatever its kind, unlike KeyBindings.BindingIndex, which picks a
            // plain binding or a named composite part.
            if (action == null || action.bindings.Count == 0) return "";
            string path = action.bindings[0].effectivePath;
            if (string.IsNullOrEmpty(path)) return "";
            // The device name is left out of the label.
            return InputControlPath.ToHumanReadableString(path,
                InputControlPath.HumanReadableStringOptions.OmitDevice);
        }

        /// <summary>The hotkey label for a command, from its action.</summary>
        public static string CommandKey(int command)
        {
            // Indexes outside 0..12 give "". For example, command 3 reads the entry
            // "Hotkeys/CmdAttackMove" through KeyBindings.Label, which takes the key from the
            // label source rather than from this instance's asset.
            return command >= 0 && command < CommandActionNames.Length
                ? KeyBindings.Label("Hotkeys/" + CommandActionNames[command])
                : "";
        }

        /// <summary>
        /// Enables every map in the asset, Ui and Chat included.
        /// </summary>
        public void EnableAll() => Asset.Enable();
        public void DisableAll() => Asset.Disable();

        public void Dispose()
        {
            // Asset is assigned early in the constructor, so it is only null if construction
            // failed before that point.
            if (Asset == null) return;
            Asset.Disable();
            // Destroy is deferred and is only available in play mode; outside it, DestroyImmediate
            // removes the copy at once.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(Asset);
            else
                UnityEngine.Object.DestroyImmediate(Asset);
        }
    }
}
