using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Perimeter.Client.Input
{
    /// <summary>
    /// The key settings: the table of things the player may rebind, reading
    /// and writing the overrides as JSON, the test for a key pressed this
    /// frame, and the interactive listener that captures the next key the
    /// player chooses.
    ///
    /// Reset is removing an action's override; Save is serialising what
    /// remains, so what is saved is what is read back.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>
        /// Built once on first use of the class. Find and EntryOf search it in this order, so the
        /// first entry that matches wins.
        /// </summary>
        static readonly List<KeyEntry> _entries = BuildEntries();
        public static IReadOnlyList<KeyEntry> Entries => _entries;

        /// <summary>Raw JSON of the overrides, "" for the shipping defaults.</summary>
        public static string Current { get; private set; } = "";

        /// <summary>Advances whenever the applied overrides change.</summary>
        public static int Version { get; private set; }

        static List<KeyEntry> BuildEntries()
        {
            var e = new List<KeyEntry>();
            e.Add(new KeyEntry("Camera/Pan", "up", KeyContext.General, KeySection.Camera));
            e.Add(new KeyEntry("Camera/Pan", "down", KeyContext.General, KeySection.Camera));
            e.Add(new KeyEntry("Camera/Pan", "left", KeyContext.General, KeySection.Camera));
            e.Add(new KeyEntry("Camera/Pan", "right", KeyContext.General, KeySection.Camera));
            e.Add(new KeyEntry("Camera/RotateLeft", null, KeyContext.General, KeySection.Camera));
            e.Add(new KeyEntry("Camera/RotateRight", null, KeyContext.General, KeySection.Camera));
            // Nine group entries, to match the nine Groups that PerimeterActions looks up as
            // Group1 to Group9.
            for (int g = 1; g <= 9; g++)
                e.Add(new KeyEntry("Hotkeys/Group" + g, null, KeyContext.General, KeySection.Selection));
            e.Add(new KeyEntry("Hotkeys/CycleGroup", null, KeyContext.General, KeySection.Selection));
            e.Add(new KeyEntry("Hotkeys/IdleEngineer", null, KeyContext.General, KeySection.Selection));
            e.Add(new KeyEntry("Hotkeys/SelectArmy", null, KeyContext.General, KeySection.Selection));
            // Rotate alone is Placement, so it may share a key with a Command entry:
            // Clash(Placement, Command) is false.
            e.Add(new KeyEntry("Hotkeys/Rotate", null, KeyContext.Placement, KeySection.Building));
            e.Add(new KeyEntry("Hotkeys/Demolish", null, KeyContext.General, KeySection.Building));
            e.Add(new KeyEntry("Hotkeys/PowerOverlay", null, KeyContext.General, KeySection.Building));
            // One Command entry per CommandActionNames element, in the same order.
            for (int k = 0; k < PerimeterActions.CommandActionNames.Length; k++)
                e.Add(new KeyEntry("Hotkeys/" + PerimeterActions.CommandActionNames[k], null, KeyContext.Command, KeySection.Orders));
            e.Add(new KeyEntry("Hotkeys/Upgrades", null, KeyContext.General, KeySection.Interface));
            e.Add(new KeyEntry("Hotkeys/StatusLine", null, KeyContext.General, KeySection.Interface));
            // The only editable Menu entry, so it can clash only with the fixed Submit and Cancel.
            e.Add(new KeyEntry("Ui/Settings", null, KeyContext.Menu, KeySection.Interface));
            return e;
        }

        public static KeyEntry Find(string id)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Id == id) return _entries[i];
            // Null when no entry has that id.
            return null;
        }

        /// <summary>Whether two contexts can be current together. Menu stands
        /// apart: you are either reading a menu or not. Of the rest, General
        /// covers both.</summary>
        public static bool Clash(KeyContext a, KeyContext b)
        {
            // Menu against Menu clashes, Menu against General does not. Placement against Command
            // does not, General against either does.
            if (a == KeyContext.Menu || b == KeyContext.Menu) return a == b;
            if (a == KeyContext.General || b == KeyContext.General) return true;
            return a == b;
        }

        /// <summary>Adopt a map of overrides and put it on the live asset and
        /// on the label copy.</summary>
        public static void Apply(string json)
        {
            // Null and "" both mean the shipping defaults.
            json = json ?? "";
            // Unchanged text touches no asset and leaves Version alone, so the cached WasPressed
            // control stays valid.
            if (json == Current) return;
            Current = json;
            if (PerimeterInput.Actions != null) ApplyTo(PerimeterInput.Actions.Asset, json);
            if (_labels != null) ApplyTo(_labels, json);
            // Bumped last, after both assets hold the new overrides, so a reader that sees the new
            // Version also sees the new keys.
            Version++;
        }

        /// <summary>Remove the asset's overrides and, when there is text, read
        /// it back. Either way the default bindings stay in place; an
        /// overrides file does not replace the asset it came out of.</summary>
        public static bool ApplyTo(InputActionAsset asset, string json)
        {
            if (asset == null) return false;
            // Cleared first so that an empty text returns the asset to its defaults.
            asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return true;
            try
            {
                asset.LoadBindingOverridesFromJson(json, true);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[perimeter] key bindings: unreadable overrides: " + ex.Message);
                // A load that failed partway may have applied some overrides, so they are all
                // removed and the asset is left on defaults.
                asset.RemoveAllBindingOverrides();
                return false;
            }
        }

        /// <summary>The asset's overrides as JSON; "" for none.</summary>
        public static string Save(InputActionAsset asset)
        {
            // A null result from the library is returned as "".
            return asset == null ? "" : asset.SaveBindingOverridesAsJson() ?? "";
        }

        /// <summary>A fresh copy of the shipping asset with `json` applied, for
        /// the editor's working copy.</summary>
        public static InputActionAsset CreateCopy(string json)
        {
            var asset = Resources.Load<InputActionAsset>("PerimeterInput");
            if (asset == null) return null;
            var copy = UnityEngine.Object.Instantiate(asset);
            // Instantiate adds "(Clone)" to the name, so the shipping name is put back.
            copy.name = asset.name;
            ApplyTo(copy, json);
            return copy;
        }

        // The asset the labels read before the input system is up. It is a
        // private copy and is kept on the current overrides by Apply.
        static InputActionAsset _labels;

        static InputActionAsset LabelAsset()
        {
            // When the resource is missing this stays null and is tried again on the next call.
            // Until then, labels read "".
            if (_labels == null) _labels = CreateCopy(Current);
            return _labels;
        }

        /// <summary>Which asset the labels read: the live one once the input
        /// system is up, a private copy before that.</summary>
        public static InputActionAsset LabelSource => PerimeterInput.Actions != null
            ? PerimeterInput.Actions.Asset
            : LabelAsset();

        /// <summary>The binding index an entry names: the first plain binding
        /// when it has no part, else the composite part of that name.</summary>
        public static int BindingIndex(InputAction action, KeyEntry entry)
        {
            // -1 when there is no action or no entry, and also when nothing matches.
            if (action == null || entry == null) return -1;
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                var b = bindings[i];
                if (entry.Part == null)
                {
                    // Composite heads and their parts are skipped, so a composite action with no
                    // plain binding gives -1 for a part-less entry.
                    if (!b.isComposite && !b.isPartOfComposite) return i;
                }
                else if (b.isPartOfComposite
                    && string.Equals(b.name, entry.Part, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public static string PathOf(InputActionAsset asset, KeyEntry entry)
        {
            var action = asset?.FindAction(entry.Action);
            int i = BindingIndex(action, entry);
            // effectivePath includes any override, so this is the key in force now.
            return i < 0 ? "" : action.bindings[i].effectivePath ?? "";
        }

        public static string DefaultPathOf(InputActionAsset asset, KeyEntry entry)
        {
            var action = asset?.FindAction(entry.Action);
            int i = BindingIndex(action, entry);
            // path ignores overrides, so this is the shipping key. IsChanged compares the two.
            return i < 0 ? "" : action.bindings[i].path ?? "";
        }

        public static bool IsChanged(InputActionAsset asset, KeyEntry entry)
        {
            return !SamePath(PathOf(asset, entry), DefaultPathOf(asset, entry));
        }

        /// <summary>A readable key name. Empty reads as empty.</summary>
        public static string LabelOfPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            return InputControlPath.ToHumanReadableString(path,
                InputControlPath.HumanReadableStringOptions.OmitDevice);
        }

        /// <summary>The key an entry reads as, from the label source.</summary>
        public static string Label(KeyEntry entry)
        {
            // Before the input system is up, this reads the private label copy.
            return entry == null ? "" : LabelOfPath(PathOf(LabelSource, entry));
        }

        /// <summary>An entry's reading from its name alone, `action/part`. For
        /// labels set down beside a noun, which has no entry of its own.</summary>
        public static string Label(string action, string part = null)
        {
            // An id with no table entry gets a throwaway General entry, so an action outside the
            // table still gets a label.
            return Label(Find(part == null ? action : action + "/" + part)
                ?? new KeyEntry(action, part, KeyContext.General, KeySection.Interface));
        }

        /// <summary>Path equality, ignoring case. Two empties are equal:
        /// nothing is bound both times.</summary>
        public static bool SamePath(string a, string b)
        {
            // Null counts as "", so a missing binding equals an unbound one.
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        // IsPressed is a held-down test by contract, so it cannot serve a
        // toggle that would repeat every frame the key is down. The resolved
        // control is cached against the map version, which moves on an edit,
        // a save, or a reset.
        static int _pressedVersion = -1;

        public static bool WasPressed(string entryId)
        {
            var keyboard = Keyboard.current;
            // While a listen owns the keyboard, the key being captured never fires a game toggle.
            if (keyboard == null || KeyboardTaken) return false;
            // The control is resolved again when the id changes, when Version moves, or when a
            // different keyboard is current.
            if (_pressedFor != entryId || _pressedVersion != Version || _pressedKeyboard != keyboard)
            {
                _pressedFor = entryId;
                _pressedVersion = Version;
                _pressedKeyboard = keyboard;
                var e = Find(entryId);
                var path = e == null ? "" : PathOf(LabelSource, e);
                // A path that finds no ButtonControl on this keyboard caches null, and the entry
                // never reads as pressed.
                _pressedControl = string.IsNullOrEmpty(path) ? null :
                    InputControlPath.TryFindControl(keyboard, path) as ButtonControl;
            }
            return _pressedControl != null && _pressedControl.wasPressedThisFrame;
        }

        static string _pressedFor;
        static ButtonControl _pressedControl;
        static Keyboard _pressedKeyboard;

        /// <summary>What an action outside the editable table clashes with:
        /// the Camera and Hotkeys maps with every context, the menu's Submit
        /// and Cancel with menus only.</summary>
        static bool FixedContext(InputAction action, out KeyContext context)
        {
            var map = action.actionMap?.name;
            context = KeyContext.General;
            // Every action in these two maps counts as General, whether or not it is in the table.
            if (map == "Camera" || map == "Hotkeys") return true;
            if (map == "Ui" && (action.name == "Submit" || action.name == "Cancel"))
            {
                context = KeyContext.Menu;
                return true;
            }
            // World, Chat and the other Ui actions never block a key.
            return false;
        }

        struct Holder
        {
            public string Id;       // editable entry id, or map/action name
            public KeyEntry Entry;  // null for fixed
        }

        /// <summary>
        /// Shared scratch list. Plan reads what it needs from one Holders call before the next one
        /// clears it.
        /// </summary>
        static readonly List<Holder> _holders = new List<Holder>();

        /// <summary>Every binding on `path` that meets `context`, skipping the
        /// one being moved and, once a swap is decided, the one it will move to.
        /// Writes into the caller's list.</summary>
        static void Holders(InputActionAsset asset, string path, KeyContext context,
                            KeyEntry skipA, KeyEntry skipB, List<Holder> into)
        {
            into.Clear();
            foreach (var map in asset.actionMaps)
                foreach (var action in map.actions)
                {
                    var bindings = action.bindings;
                    for (int i = 0; i < bindings.Count; i++)
                    {
                        var b = bindings[i];
                        // A composite head carries no key of its own, but its parts are compared
                        // one by one.
                        if (b.isComposite || !SamePath(b.effectivePath, path)) continue;
                        var e = EntryOf(action, i);
                        if (e != null)
                        {
                            // The moving entry must not count as a holder of its own key, and in
                            // the swap check neither may its partner.
                            if (e == skipA || e == skipB) continue;
                            if (!Clash(context, e.Context)) continue;
                            // An editable holder is listed only when its context can be current
                            // together with the mover's context.
                            into.Add(new Holder { Id = e.Id, Entry = e });
                        }
                        else if (FixedContext(action, out var fc) && Clash(context, fc))
                            into.Add(new Holder { Id = map.name + "/" + action.name });
                    }
                }
        }

        static KeyEntry EntryOf(InputAction action, int index)
        {
            string name = action.actionMap?.name + "/" + action.name;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                if (e.Action == name && BindingIndex(action, e) == index) return e;
            }
            return null;
        }

        public static KeyPlan Plan(InputActionAsset asset, KeyEntry entry, string path)
        {
            // OldPath is the key in force, override included, and is what a swap hands to the
            // other entry.
            var p = new KeyPlan { Path = path ?? "", OldPath = PathOf(asset, entry) };
            // Same also covers "" against "": nothing is bound either way.
            if (SamePath(p.Path, p.OldPath))
            {
                p.Kind = KeyPlanKind.Same;
                return p;
            }
            Holders(asset, p.Path, entry.Context, entry, null, _holders);
            if (_holders.Count == 0)
            {
                p.Kind = KeyPlanKind.Free;
                return p;
            }
            // Read before the list is reused below. OtherId also names the holder when the plan is
            // refused.
            p.OtherId = _holders[0].Id;
            p.Kind = KeyPlanKind.Refused;
            // A refusal happens when more than one binding holds the key, or when a fixed action
            // holds it. A fixed action has no entry to swap with.
            if (_holders.Count > 1 || _holders[0].Entry == null) return p;

            // A swap only when the other entry can take the old key without
            // a clash of its own.
            var other = _holders[0].Entry;
            // Both entries are skipped, since A still holds K and B still holds L until the
            // commit.
            Holders(asset, p.OldPath, other.Context, entry, other, _holders);
            if (_holders.Count > 0) return p;

            p.Kind = KeyPlanKind.Swap;
            p.Other = other;
            return p;
        }

        /// <summary>The shipping key for an entry, planned like any other key.</summary>
        public static KeyPlan PlanReset(InputActionAsset asset, KeyEntry entry)
        {
            return Plan(asset, entry, DefaultPathOf(asset, entry));
        }

        /// <summary>Carry out a planned key by direct writes: a free key, or a
        /// swap with the other entry. Any other plan changes nothing.</summary>
        public static bool Commit(InputActionAsset asset, KeyEntry entry, KeyPlan plan)
        {
            // Same and Refused leave the asset as it is.
            if (plan.Kind != KeyPlanKind.Free && plan.Kind != KeyPlanKind.Swap) return false;
            SetPath(asset, entry, plan.Path);
            // The other entry takes the mover's old key, override included.
            if (plan.Kind == KeyPlanKind.Swap) SetPath(asset, plan.Other, plan.OldPath);
            return true;
        }

        /// <summary>Set a binding's path; the shipping path removes the override.</summary>
        static void SetPath(InputActionAsset asset, KeyEntry entry, string path)
        {
            // Throws when the entry's action is not in the asset.
            var action = asset.FindAction(entry.Action, true);
            int i = BindingIndex(action, entry);
            if (i < 0) return;
            // Writing the shipping path removes the override instead of storing it. Then the saved
            // JSON holds only real changes and IsChanged reads false.
            if (SamePath(path, action.bindings[i].path)) action.RemoveBindingOverride(i);
            else action.ApplyBindingOverride(i, path);
        }

        /// <summary>Every key back at its shipping default.</summary>
        public static void ResetAll(InputActionAsset asset)
        {
            // Acts on this asset only. Current and Version are left as they are.
            asset?.RemoveAllBindingOverrides();
        }

        /// <summary>Whether an interactive listen is underway. One binding
        /// listens at a time; a start cancels the one before it.</summary>
        public static bool Listening => _listen != null;

        // The frame the last listen ended on.
        static int _listenEndedFrame = -10;

        /// <summary>Whether raw keys belong to a listen rather than to game
        /// reads: one underway, or one that ended on this frame or the one
        /// before it.</summary>
        public static bool KeyboardTaken => _listen != null || Time.frameCount - _listenEndedFrame <= 1;

        /// <summary>Keys no binding may take: any key, Escape, the modifiers
        /// and the context-menu key.</summary>
        public static readonly string[] Excluded = {
            "<Keyboard>/anyKey",
            "<Keyboard>/escape", "<Keyboard>/shift",
            "<Keyboard>/leftShift", "<Keyboard>/rightShift",
            "<Keyboard>/ctrl", "<Keyboard>/leftCtrl", "<Keyboard>/rightCtrl",
            "<Keyboard>/alt", "<Keyboard>/leftAlt", "<Keyboard>/rightAlt",
            "<Keyboard>/leftMeta", "<Keyboard>/rightMeta",
            "<Keyboard>/contextMenu",
        };

        /// <summary>Start capturing the next key for one editable entry.
        /// `onKey` gets the path of whatever key was pressed; Escape and a
        /// capture with no path both end as `onCancel`. A fresh Listen
        /// cancels the one before it.</summary>
        public static void Listen(InputActionAsset asset, KeyEntry entry,
                                  Action<string> onKey, Action onCancel)
        {
            // Ends any earlier listen before this one starts, so only one operation is ever held.
            Cancel();
            var action = asset.FindAction(entry.Action, true);
            int index = BindingIndex(action, entry);
            // An entry with no binding returns before anything starts, and neither callback runs.
            if (index < 0) return;

            // Captured instead of applied: because OnApplyBinding is supplied, the operation does
            // not write the binding. The caller takes the path through Plan and Commit.
            string picked = null;
            var op = action.PerformInteractiveRebinding(index)
                .WithExpectedControlType("Button")
                // Keyboard keys only; Escape cancels.
                .WithControlsHavingToMatchPath("<Keyboard>")
                .WithCancelingThrough("<Keyboard>/escape")
                .OnApplyBinding((_, path) => picked = path);
            // anyKey matches every key. The modifiers are read as Shift, Ctrl and Alt beside
            // hotkeys, and Escape is the cancel key.
            for (int i = 0; i < Excluded.Length; i++) op.WithControlsExcluding(Excluded[i]);
            op.OnComplete(o =>
                {
                    // The listen is cleared before the callbacks run, so a callback may start a
                    // new Listen.
                    End(o);
                    // A completion with no captured path reads as a cancel.
                    if (!string.IsNullOrEmpty(picked)) onKey?.Invoke(picked);
                    else onCancel?.Invoke();
                })
                .OnCancel(o =>
                {
                    End(o);
                    onCancel?.Invoke();
                });
            // Held before Start, so any callback Start raises finds this operation as the current
            // one.
            _listen = op;
            op.Start();
        }

        public static void Cancel()
        {
            if (_listen == null) return;
            var op = _listen;
            // Cleared before op.Cancel(). The OnCancel handler then finds a stale operation in End
            // and leaves the Dispose to this method, while the old listener's onCancel still runs.
            _listen = null;
            // Opens the KeyboardTaken window, so the key that ended the listen is not read again
            // by the game.
            _listenEndedFrame = Time.frameCount;
            op.Cancel();
            op.Dispose();
        }

        static void End(InputActionRebindingExtensions.RebindingOperation op)
        {
            // A stale operation, already handled by Cancel, is neither cleared nor disposed twice.
            if (_listen != op) return;
            _listen = null;
            _listenEndedFrame = Time.frameCount;
            op.Dispose();
        }

        static InputActionRebindingExtensions.RebindingOperation _listen;

        /// <summary>
        /// Runs at the start of each play session, so static state does not carry over from an
        /// earlier one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            _listen = null;
            _listenEndedFrame = -10;
            _labels = null;
            Current = "";
            // Bumped rather than zeroed, so a WasPressed cache from an earlier session cannot
            // match.
            Version++;
        }
    }
}
