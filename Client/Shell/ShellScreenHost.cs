using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell
{
    // <summary>Builds each registered shell slot exactly once, into its own absolute-fill child of this UIDocument's root, and then
    // only ever toggles which of those children are displayed — never Clear()s or rebuilds them wholesale.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ShellScreenHost : MonoBehaviour
    {
        // The array order IS the placement: the first slot is the host's first child and paints first, so a later slot always
        // stacks on top of an earlier one. Assigned in the inspector.
        public ShellSlot[] Slots = Array.Empty<ShellSlot>();

        /// <summary>
        /// _layers stays null until Setup finds a bound root. LateUpdate retries Setup each frame
        /// until then.
        /// </summary>
        UIDocument _document;
        VisualElement[] _layers;

        // Built once per slot, the first frame it is shown — a slot that never opens costs nothing but an (empty) display:none
        // wrapper. After that each screen is only refreshed with the new state.
        IShellScreen[] _screens;
        bool[] _shown;
        /// <summary>
        /// -1 never equals a Version, which starts at 0 and only grows, so the first frame after
        /// Setup always applies the state.
        /// </summary>
        int _version = -1;

        void OnEnable()
        {
            // Drop any layers left over from the previous enable: the next LateUpdate runs a full, clean Setup.
            _layers = null;
        }

        void Setup()
        {
            _document = GetComponent<UIDocument>();
            var root = _document.rootVisualElement;
            if (root == null)
            {
                // _layers stays null, so the next LateUpdate tries Setup again.
                return; // no panel has been bound yet
            }
            _screens = new IShellScreen[Slots.Length];
            _shown = new bool[Slots.Length];
            _version = -1; // force Refresh after a full rebuild even if the ShellFlow version number matches the value it last acted on
            var layers = new VisualElement[Slots.Length];
            // The root and every wrapper ignore picking. Only built screen content takes pointer
            // events, and clicks pass through empty or hidden layers.
            root.pickingMode = PickingMode.Ignore;
            // Anything left from a previous enable is dropped; all screens are rebuilt on first
            // show.
            root.Clear();
            for (var i = 0; i < Slots.Length; i++)
            {
                var layer = new VisualElement { name = "slot-" + Slots[i], pickingMode = PickingMode.Ignore };
                layer.style.position = Position.Absolute;
                layer.style.left = 0;
                layer.style.top = 0;
                layer.style.right = 0;
                layer.style.bottom = 0;
                // Every wrapper starts hidden until a state shows it.
                layer.style.display = DisplayStyle.None;
                root.Add(layer);
                layers[i] = layer;
            }
            _layers = layers;
        }

        // ---- applying a new AppState ----

        // Polled rather than event-subscribed: ShellFlow may not exist yet on the first enabled frame, so the host polls the same
        // Version counter ShellFlow.Changed uses — every transition shows on the very next frame.
        void LateUpdate()
        {
            if (_layers == null)
            {
                Setup();
            }
            var flow = ShellFlow.Current;
            if (flow == null || _layers == null || flow.Version == _version)
            {
                return;
            }
            _version = flow.Version;

            var state = flow.State;
            for (var i = 0; i < Slots.Length; i++)
            {
                var shown = ShellScreens.Shows(Slots[i], state);
                if (shown && _screens[i] == null)
                {
                    // A slot is built the first time it is shown, never before.
                    Build(i, flow);
                }
                // display is written only when visibility flips.
                if (shown != _shown[i])
                {
                    _shown[i] = shown;
                    _layers[i].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                }
                if (shown && _screens[i] != null)
                {
                    try
                    {
                        // A throwing screen is logged so the remaining slots still refresh this
                        // frame.
                        _screens[i].Refresh(state, flow);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        void Build(int i, ShellFlow flow)
        {
            var screen = ShellScreens.Create(Slots[i]);
            if (screen == null)
            {
                return; // no registration for this slot yet — stays an empty layer
            }
            try
            {
                var element = screen.Build(flow);
                if (element != null)
                {
                    _layers[i].Add(element);
                }
                // If Build throws, _screens[i] stays null, and the slot is tried again on the next
                // Version change while shown.
                _screens[i] = screen;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
