using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Perimeter.Client.Input
{
    /// <summary>
    /// A launch with -inputScript is a deterministic walk over the camera and
    /// mouse bindings, driven through the device layer so the real action maps
    /// run: the keyboard and mouse are swapped for script-owned copies so no
    /// live input interferes. Assertions read the camera rig's state rather
    /// than pixels.
    /// </summary>
    internal sealed class InputScript
    {
        readonly string _dir;
        readonly IEnumerator _routine;
        Keyboard _keyboard;
        Mouse _mouse;
        double _waitUntil;
        Func<bool> _waitFor;
        Vector2 _mousePosition;
        int _failures;

        InputScript(string dir)
        {
            _dir = dir;
            // Creates the screenshot folder up front. An existing folder is left as is.
            Directory.CreateDirectory(dir);
            // Run only builds the iterator. No step runs until the first Tick.
            _routine = Run();
        }

        public static InputScript FromCommandLine()
        {
            var args = System.Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "-inputScript");
            // Null when the flag is missing or is the last argument with no value after it.
            return i < 0 || i + 1 >= args.Length ? null : new InputScript(args[i + 1]);
        }

        /// <summary>
        /// One step a frame, once the previous step's wait is over: a number
        /// waits that many seconds, a condition waits until it holds.
        /// </summary>
        public void Tick()
        {
            if (_waitFor != null)
            {
                if (!_waitFor()) return;
                _waitFor = null;
            }
            // A condition wait is checked before the timer, and only one wait is pending at a
            // time.
            if (Clock.NowMs < _waitUntil) return;
            // Once the routine ends, Tick does nothing more.
            if (!_routine.MoveNext()) return;
            switch (_routine.Current)
            {
                // A yield of 0.5f sets the deadline 500 ms after now. Any other yield moves on
                // next frame.
                case float seconds: _waitUntil = Clock.NowMs + seconds * 1000.0; break;
                case Func<bool> waitFor: _waitFor = waitFor; break;
            }
        }

        void Log(string text)
        {
            Debug.Log("[input script] " + text);
        }

        void Check(string what, float measured, float expected, float tolerance)
        {
            // The tolerance is inclusive. A tolerance of 0 needs an exact match.
            var ok = Mathf.Abs(measured - expected) <= tolerance;
            if (!ok) _failures++;
            Log($"{(ok ? "PASS" : "FAIL")} {what}: measured {measured:F3}, web {expected:F3}");
        }

        void Shot(string name)
        {
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"));
        }

        Vector2 At(float fx, float fy)
        {
            // Fractions of the screen size: on 1920 x 1080, At(0.5f, 0.5f) is (960, 540). Input
            // System y counts from the bottom.
            return new Vector2(Screen.width * fx, Screen.height * fy);
        }

        void Keys(params Key[] keys)
        {
            // A KeyboardState is the whole set of held keys. Keys left out are released, and
            // Keys() releases all.
            InputSystem.QueueStateEvent(_keyboard, new KeyboardState(keys));
        }

        void MouseState(Vector2 position, float scroll = 0f, int buttons = 0)
        {
            _mousePosition = position;
            // A full mouse state each time. Buttons is a bitmask: bit 0 is left, bit 2 is middle.
            InputSystem.QueueStateEvent(_mouse, new MouseState
            {
                position = position,
                scroll = new Vector2(0f, scroll),
                buttons = (ushort)buttons,
            });
        }

        IEnumerator Run()
        {
            // Waits for a camera rig and a populated world, then lets things settle for 3 s.
            yield return (Func<bool>)(() => CameraRig.Active != null && World.Entities.Count > 0);
            yield return 3f;
            // Lets queued events apply while the window lacks focus.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            // Only keyboard and pointers get replaced.
            foreach (var device in InputSystem.devices)
                if (device is Keyboard || device is Pointer)
                    InputSystem.DisableDevice(device, false);
            _keyboard = InputSystem.AddDevice<Keyboard>("ScriptKeyboard");
            _mouse = InputSystem.AddDevice<Mouse>("ScriptMouse");
            PerimeterInput.Pointer.AssumeFocus = true;
            var rig = CameraRig.Active;
            Log($"start: screen {Screen.width} x {Screen.height}, focus ({rig.FocusX:F2}, {rig.FocusZ:F2}), view {rig.ViewHeight:F2}");
            MouseState(At(0.5f, 0.5f));
            yield return 0.5f;
            Shot("01-start");

            // The up arrow pans 0.9 view heights a second. Held a measured
            // second: the distance is divided by the real hold.
            var focusX = rig.FocusX;
            var focusZ = rig.FocusZ;
            var viewHeight = rig.ViewHeight;
            var heldFrom = Clock.NowMs;
            Keys(Key.UpArrow);
            yield return 1.0f;
            Keys();
            // The measured hold includes frame granularity, e.g. 1.02 s rather than 1.0.
            var heldSeconds = (Clock.NowMs - heldFrom) / 1000.0;
            yield return 0.3f;
            var distance = Mathf.Sqrt((rig.FocusX - focusX) * (rig.FocusX - focusX)
                                      + (rig.FocusZ - focusZ) * (rig.FocusZ - focusZ));
            // With view height 20 this expects 18 units a second, give or take 2.4.
            Check("Up arrow pan distance per held second", distance / (float)heldSeconds, viewHeight * 0.9f, viewHeight * 0.12f);
            // At azimuth 0 the pan runs with equal x and z change, so dx - dz stays near 0.
            Check("Up arrow pan direction (dx - dz)", rig.FocusX - focusX - (rig.FocusZ - focusZ), 0f, 0.05f);
            Shot("02-after-up");

            // A zoom to a point holds the point on the plane at the ground
            // height under the cursor, so each notch checks that point.
            var carryAt = At(0.7f, 0.35f);
            MouseState(carryAt);
            yield return 0.2f;
            rig.GroundUnderScreen(carryAt, out var grabbedPoint, out _);
            viewHeight = rig.ViewHeight;
            for (var notch = 0; notch < 3; notch++)
            {
                // The ground height is read before each notch, and the cursor is projected back
                // onto that plane afterwards.
                rig.GroundUnderScreen(carryAt, out var heldPoint, out var heldHeight);
                MouseState(carryAt, 1f);
                yield return 0.1f;
                rig.ScreenOnPlane(carryAt, heldHeight, out var carriedPoint);
                Check($"notch {notch + 1}, plane point drift", Vector2.Distance(
                    new Vector2(heldPoint.x, heldPoint.z), new Vector2(carriedPoint.x, carriedPoint.z)), 0f, 0.02f);
                // A zero-scroll state between notches keeps each notch a separate event.
                MouseState(carryAt); // release the scroll
                yield return 0.1f;
            }
            yield return 0.2f;
            rig.GroundUnderScreen(carryAt, out var landedPoint, out _);
            // Each notch divides by 1.12, so after 3 notches a view height of 20 becomes 20 /
            // 1.405 ≈ 14.24.
            Check("zoom in 3 notches, view height", rig.ViewHeight, viewHeight / Mathf.Pow(1.12f, 3f), 0.01f);
            Log($"terrain point under the cursor moved {Vector2.Distance(new Vector2(grabbedPoint.x, grabbedPoint.z), new Vector2(landedPoint.x, landedPoint.z)):F3} over 3 notches (the web re-marches in 0.5 unit steps each notch)");
            Shot("03-zoom-in");

            viewHeight = rig.ViewHeight;
            for (var notch = 0; notch < 6; notch++)
            {
                MouseState(carryAt, -1f);
                yield return 0.1f;
                MouseState(carryAt);
                yield return 0.1f;
            }
            yield return 0.2f;
            // Six notches out multiply by 1.12^6 ≈ 1.974.
            Check("zoom out 6 notches, view height", rig.ViewHeight, viewHeight * Mathf.Pow(1.12f, 6f), 0.01f);
            Shot("04-zoom-out");

            // E turns the view a quarter turn about the focus.
            Keys(Key.E);
            yield return 0.05f;
            Keys();
            yield return 0.5f;
            Check("E azimuth (degrees)", Mathf.Rad2Deg * rig.Azimuth, 90f, 0.01f);
            Shot("05-after-e");

            // After the E turn the up arrow pans along the turned view.
            focusX = rig.FocusX;
            focusZ = rig.FocusZ;
            Keys(Key.UpArrow);
            yield return 0.5f;
            Keys();
            yield return 0.2f;
            Check("Up after E, direction (dx + dz)", rig.FocusX - focusX + (rig.FocusZ - focusZ), 0f, 0.05f);
            // With tolerance 0 and Mathf.Sign(0) = 1, no movement at all fails this check.
            Check("Up after E, x goes down", Mathf.Sign(rig.FocusX - focusX), -1f, 0f);
            Shot("06-after-e-up");

            // Q back, so the drag assertions read in screen space as ever.
            Keys(Key.Q);
            yield return 0.05f;
            Keys();
            yield return 0.5f;
            Check("Q back to azimuth 0", Mathf.Rad2Deg * rig.Azimuth, 0f, 0.01f);

            // The middle button drag is the built-in handler: the terrain grabbed
            // at the press point comes under the cursor as it moves.
            var dragCentre = At(0.5f, 0.5f);
            MouseState(dragCentre);
            yield return 0.2f;
            rig.GroundUnderScreen(dragCentre, out var gripPoint, out _);
            // Bit 2 holds the middle button through the drag.
            MouseState(dragCentre, buttons: 1 << 2);
            yield return 0.1f;
            var dragEnd = At(0.3f, 0.6f);
            // Ten steps 0.04 s apart move the cursor from the centre to the end point.
            for (var step = 1; step <= 10; step++)
            {
                MouseState(Vector2.Lerp(dragCentre, dragEnd, step / 10f), buttons: 1 << 2);
                yield return 0.04f;
            }
            yield return 0.1f;
            rig.GroundUnderScreen(dragEnd, out var draggedTo, out _);
            // Height is dropped, so only the ground-plane drift is compared.
            Check("middle drag, grabbed ground point drift", Vector3.Distance(
                new Vector3(gripPoint.x, 0f, gripPoint.z), new Vector3(draggedTo.x, 0f, draggedTo.z)), 0f, 0.6f);
            MouseState(dragEnd);
            yield return 0.2f;
            Shot("07-middle-drag");
            MouseState(At(0.6f, 0.6f), buttons: 1 << 0);
            yield return 0.1f;
            MouseState(At(0.6f, 0.6f));
            yield return 0.1f;

            Keys(Key.LeftCtrl);
            yield return 0.05f;
            Keys(Key.LeftCtrl, Key.Digit2);
            yield return 0.05f;
            Keys(Key.X);
            yield return 0.05f;
            Keys(Key.F4);
            yield return 0.05f;
            Keys();
            yield return 0.5f;
            Shot("08-end");
            yield return 0.5f;
            Log(_failures == 0 ? "all checks passed" : $"{_failures} checks failed");
            // Exit code 0 when every check passed, 1 otherwise.
            Application.Quit(_failures == 0 ? 0 : 1);
        }
    }
}
