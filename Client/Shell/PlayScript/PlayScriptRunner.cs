using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.PlayScript
{
    /// <summary>
    /// Drives the running game from a plain text script given with <c>-playScript FILE [-playOut DIR]
    /// [-playLabel NAME]</c>. It clicks and presses keys on UI elements, moves the camera, checks texts and
    /// entity counts, and takes screenshots. The mouse and the keyboard are input system devices of its own,
    /// fed through state events. The real keyboard and pointers are disabled, input is processed in the
    /// background, and the display pointer is told to assume focus. The log goes to LABEL.play.txt in DIR.
    /// The player quits with 1 when a check failed.
    ///
    /// Commands, one per line, with blank lines and lines starting with # skipped:
    ///   wait [SECONDS]                    wait a while (1 s)
    ///   waitgame [SECONDS]                until a game is loaded (120 s)
    ///   waitui SELECTOR [SECONDS]         until the element is shown (30 s)
    ///   waitnotui SELECTOR [SECONDS]      until it is not
    ///   waitclick SELECTOR [SECONDS]      until it is shown and clickable
    ///   ensure SELECTOR via CLICK         click CLICK up to three times until SELECTOR is shown
    ///   click SELECTOR [right]            click the centre of the element
    ///   clickif SELECTOR [right]          the same, skipped when it is not there
    ///   press SELECTOR                    send it a navigation submit, like Enter or gamepad A
    ///   key NAME[+NAME...]                press keys together; Enter and Escape go to a focused text field
    ///   type TEXT                         into the focused text field, a key event per character
    ///   settext SELECTOR TEXT             set a text field's value directly
    ///   savetext SELECTOR FILE            write the element's text, spaces removed, into FILE
    ///   typefile FILE [SECONDS]           wait for FILE and type its trimmed contents (120 s)
    ///   signal FILE                       write this run's label into FILE
    ///   waitfile FILE [SECONDS]           wait for FILE to appear (600 s)
    ///   expectui SELECTOR                 fail unless the element is shown
    ///   expecttext SELECTOR | TEXT [| SECONDS]   fail unless the element's text contains TEXT, ignoring case
    ///   waittext SELECTOR | TEXT [| SECONDS]     wait until it does (30 s)
    ///   find node VAR RESOURCE            a cell at the RESOURCE node nearest the hq
    ///   find cell VAR TYPE _ CELL [MIN] [MAX]  the nearest cell around CELL where structure TYPE
    ///                                     validates, in the ring from MIN to MAX (3 to 20)
    ///   find entity VAR FILTER            the cell of the first entity matching FILTER
    ///   offset VAR CELL DX DY             a cell offset from another
    ///   pan CELL [HEIGHT]                 look at a cell
    ///   panfile FILE [HEIGHT]             look at the cell written in FILE
    ///   follow FILTER [SECONDS] [HEIGHT]  keep the camera on the first entity matching FILTER (10 s)
    ///   hover SELECTOR                    put the mouse on the element
    ///   hovercell CELL                    put the mouse on the ground cell
    ///   mouse X Y                         move the mouse to a screen point
    ///   clickcell CELL [right] [shift|alt]  click the ground cell (alt+click pings)
    ///   dragcell CELL CELL                drag with the left button from one cell to another
    ///   waitcount FILTER OP N [SECONDS]   until the number of matching entities compares to N (30 s)
    ///   expectcount FILTER OP N           fail unless it does now
    ///   expectmove FILTER                 fail unless one of the matching entities moves within 2 s
    ///   arm STRUCTURE                     arm a build directly through the game controller
    ///   shot NAME                         write LABEL-NAME.png into DIR
    ///   step TEXT, log TEXT               write to the log
    ///   quit
    ///
    /// A SELECTOR is a chain of parts separated by " > ": #name, .class.class!notclass or text=words, with
    /// " @last" at the end to take the last match instead of the first. A CELL is x,y, hq, hero or a $name
    /// remembered by find or offset. A FILTER is enemy, corpse, or struct or unit followed by :TYPE (* for
    /// any) and :mine or :other. OP is one of &gt;=, &lt;=, ==, &gt; and &lt;.
    /// </summary>
    public sealed class PlayScriptRunner : MonoBehaviour
    {
        /// <summary>
        /// The timeout for waitui, waitnotui, waitclick, waitcount and waittext when none is given.
        /// </summary>
        private const float DefaultTimeoutS = 30f;

        private string[] _lines = Array.Empty<string>();
        private string _out = ".";
        private string _label = "player";
        private Keyboard _keyboard;
        private Mouse _mouse;
        private Vector2 _mousePosition;
        private int _failures;
        private int _errors;

        /// <summary>
        /// A resource node in the map's extra data.
        /// </summary>
        [Serializable]
        private sealed class NodeJson
        {
            /// <summary>
            /// JsonUtility fills only public fields of a [Serializable] type, and by name, so these
            /// names must match the JSON keys.
            /// </summary>
            public int x;
            public int y;
            public string resource;
        }

        [Serializable]
        private sealed class ExtraJson
        {
            public NodeJson[] nodes;
        }
        private readonly Dictionary<string, Vector2Int> _vars = new Dictionary<string, Vector2Int>();
        private readonly List<UIDocument> _docs = new List<UIDocument>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            string file = Arg(args, "-playScript");
            if (file == null)
            {
                return;
            }

            var host = new GameObject("PlayScript");
            // The runner has to outlive scene loads, because the script goes on across them.
            DontDestroyOnLoad(host);
            var runner = host.AddComponent<PlayScriptRunner>();
            // Without -playOut the screenshots and log go next to the script.
            runner._out = Arg(args, "-playOut") ?? Path.GetDirectoryName(Path.GetFullPath(file));
            runner._label = Arg(args, "-playLabel") ?? Path.GetFileNameWithoutExtension(file);
            Directory.CreateDirectory(runner._out);
            runner._lines = File.ReadAllLines(file);
            // The log is emptied at start, so each run's file holds only that run.
            File.WriteAllText(runner.LogPath, "");
            // The hook is attached before the script starts, so errors from the first frame are
            // counted.
            Application.logMessageReceived += runner.OnLog;
            runner.StartCoroutine(runner.Run());
        }

        private static string Arg(string[] a, string flag)
        {
            int i = Array.IndexOf(a, flag);
            // A flag given as the last argument, with no value after it, counts as absent.
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        private string LogPath => Path.Combine(_out, _label + ".play.txt");

        private void Write(string text)
        {
            // The time column is 8 wide with one decimal, for example "    12.3 click #ok".
            string line = string.Format("{0,8:F1} {1}", Time.realtimeSinceStartup, text);
            try
            {
                File.AppendAllText(LogPath, line + "\n");
            }
            catch (IOException)
            {
            }
        }

        private void Note(string text)
        {
            Write(text);
            // The "[play]" prefix is what OnLog skips, so FAIL lines and notes never count as
            // logged errors.
            Debug.Log("[play] " + text);
        }

        private void Fail(string text)
        {
            // Only failures decide the exit code. Logged errors are counted for the finish line
            // but never fail the run.
            _failures++;
            Note("FAIL " + text);
        }

        /// <summary>
        /// Counts errors, exceptions and asserts in the log, so the finish line says how clean the run was.
        /// </summary>
        private void OnLog(string condition, string stack, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
            {
                return;
            }
            // Only the runner's own messages are excluded. Every other error, exception or assert
            // counts, even when it comes from a check that was expected to go wrong.
            if (condition.StartsWith("[play]", StringComparison.Ordinal))
            {
                return;
            }
            _errors++;
            // Only the first line of the stack is kept, so each error takes one log line.
            string where = stack != null && stack.Length > 0 ? stack.Split('\n')[0] : "";
            Write(type.ToString().ToUpperInvariant() + " " + condition + " | " + where);
        }

        private void Update()
        {
            // Lets the display panels take the pointer and keyboard events synthesized below.
            if (PerimeterInput.Pointer != null)
            {
                PerimeterInput.Pointer.AssumeFocus = true;
            }
        }

        /// <summary>
        /// Keyboard and mouse input devices of the test's own, fed through queued state events.
        /// </summary>
        private void Devices()
        {
            // Input is processed even when the player window does not have focus.
            InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;

            // The real keyboard and pointers are disabled, so they cannot interfere with the script's devices.
            foreach (InputDevice device in InputSystem.devices)
            {
                if (device is Keyboard || device is UnityEngine.InputSystem.Pointer)
                {
                    InputSystem.DisableDevice(device, keepSendingEvents: false);
                }
            }
            _keyboard = InputSystem.AddDevice<Keyboard>("ScriptKeyboard");
            _mouse = InputSystem.AddDevice<Mouse>("ScriptMouse");

            // The script's mouse starts at the centre of the screen.
            SetMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
        }

        private void SetMouse(Vector2 position, int buttons = 0)
        {
            _mousePosition = position;
            // A state event carries the whole mouse, so moving without buttons also releases any
            // button held.
            InputSystem.QueueStateEvent(_mouse, new MouseState { position = position, buttons = (ushort)buttons });
        }

        private IEnumerator Click(Vector2 at, int button = 0, bool shift = false, bool alt = false)
        {
            if (shift || alt)
            {
                // A keyboard state event replaces every key, so this also releases any other key
                // held. The release below clears them all.
                InputSystem.QueueStateEvent(_keyboard, new KeyboardState(shift ? Key.LeftShift : Key.LeftAlt));
            }
            SetMouse(at);
            yield return Frames(3);
            // Bit 0 is the left button and bit 1 the right, so button 1 gives 1 << 1 = 2. The
            // mouse rests on the point for 3 frames before the press, so the hover state is
            // already there when the press arrives.
            SetMouse(at, 1 << button);
            yield return Frames(3);
            SetMouse(at);
            yield return Frames(3);
            if (shift || alt)
            {
                InputSystem.QueueStateEvent(_keyboard, default(KeyboardState));
            }
            yield return Frames(2);
        }

        private static IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                yield return null;
            }
        }

        private IEnumerator Keys(string combo)
        {
            var keys = new List<Key>();
            foreach (string part in combo.Split('+'))
            {
                if (Enum.TryParse(part, true, out Key key))
                {
                    keys.Add(key);
                }
                else
                {
                    Fail("unknown key " + part);
                }
            }
            // All keys of the combo go into one state, so they are down together. An unknown name
            // fails the run but does not stop the known keys being pressed. Names are parsed
            // against Key ignoring case, as in leftCtrl+s.
            InputSystem.QueueStateEvent(_keyboard, new KeyboardState(keys.ToArray()));
            yield return Frames(3);
            InputSystem.QueueStateEvent(_keyboard, default(KeyboardState));
            yield return Frames(3);
        }

        /// <summary>
        /// Types into the focused text field by sending a key event for every character. When the field's
        /// value did not change from the events, the text is appended to the value directly.
        /// </summary>
        private IEnumerator TypeText(string text)
        {
            VisualElement target = FocusedText();
            if (target == null)
            {
                Fail("no focused text field to type into");
                yield break;
            }
            TextField field = target as TextField ?? target.GetFirstAncestorOfType<TextField>();
            // The value is taken before typing so the fallback can tell whether the key events did
            // anything. If only some characters landed, the value differs and nothing is appended.
            string before = field?.value ?? "";
            foreach (char c in text)
            {
                UiKey(target, c, 0);
                // One character per frame.
                yield return null;
            }
            yield return Frames(2);
            if (field != null && field.value == before)
            {
                field.value = before + text;
                Note("typed by value: " + text);
                yield return Frames(2);
            }
            else
            {
                Note("typed by key events: " + text);
            }
        }

        private VisualElement FocusedText()
        {
            foreach (VisualElement root in Roots())
            {
                var element = root.panel.focusController?.focusedElement as VisualElement;
                // The walk goes up from the focused element, because focus can sit on an inner
                // child of the field. The first panel with a focused text field wins.
                for (VisualElement e = element; e != null; e = e.parent)
                {
                    if (e is TextField tf)
                    {
                        // The inner input of a field is what takes the key events.
                        return tf.Q(null, TextField.inputUssClassName) ?? tf;
                    }
                }
            }
            return null;
        }

        private static void UiKey(VisualElement target, char c, KeyCode code)
        {
            // The events are sent at once and then returned to their pool when disposed.
            using (var down = KeyDownEvent.GetPooled(c, code, EventModifiers.None))
            {
                down.target = target;
                target.SendEvent(down);
            }
            using (var up = KeyUpEvent.GetPooled(c, code, EventModifiers.None))
            {
                up.target = target;
                target.SendEvent(up);
            }
        }

        private List<VisualElement> Roots()
        {
            _docs.Clear();
            _docs.AddRange(FindObjectsByType<UIDocument>(FindObjectsSortMode.None));
            var list = new List<VisualElement>();
            var seen = new HashSet<IPanel>();
            foreach (var doc in _docs)
            {
                VisualElement root = doc != null ? doc.rootVisualElement : null;
                // Several documents can share a panel. Each panel's tree is taken once, so an
                // element is never found twice.
                if (root?.panel != null && seen.Add(root.panel))
                {
                    list.Add(root.panel.visualTree);
                }
            }
            return list;
        }

        private static bool Visible(VisualElement e)
        {
            if (e.panel == null)
            {
                return false;
            }
            Rect world = e.worldBound;
            // An element under 1 px, or with no layout yet (NaN), counts as not shown.
            if (world.width < 1f || world.height < 1f || float.IsNaN(world.width))
            {
                return false;
            }
            for (VisualElement a = e; a != null; a = a.parent)
            {
                if (a.resolvedStyle.display == DisplayStyle.None || a.resolvedStyle.visibility == Visibility.Hidden)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Matches(VisualElement e, string part)
        {
            if (part.StartsWith("#", StringComparison.Ordinal))
            {
                return e.name == part.Substring(1);
            }
            if (part.StartsWith("text=", StringComparison.Ordinal))
            {
                string wanted = part.Substring(5).Trim();
                // text= must equal the whole trimmed text, ignoring case. The expecttext check
                // only needs the text to contain the words.
                return e is TextElement t && t.text != null && string.Equals(t.text.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
            }
            if (part.StartsWith(".", StringComparison.Ordinal))
            {
                // Several classes separated by dots must all be present, and each class after a ! must be
                // absent, so a !Other guard tells apart controls of the same shape.
                string[] wanted = part.Split('!');
                foreach (string klass in wanted[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!e.ClassListContains(klass))
                    {
                        return false;
                    }
                }
                for (int i = 1; i < wanted.Length; i++)
                {
                    if (e.ClassListContains(wanted[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            // A part with no #, . or text= prefix matches nothing.
            return false;
        }

        /// <summary>
        /// The first visible element matching the selector, anywhere in any display document of the game.
        /// For a click it must be enabled and pickable; failing that an enabled text field among the
        /// matches is taken.
        /// </summary>
        private VisualElement Find(string selector, bool clickable)
        {
            bool takeLast = selector.EndsWith(" @last", StringComparison.Ordinal);
            if (takeLast)
            {
                // Six is the length of " @last".
                selector = selector.Substring(0, selector.Length - 6);
            }
            // Parts are split on " > " with its spaces, so "#a>#b" is one part that matches
            // nothing.
            string[] parts = selector.Split(new[] { " > " }, StringSplitOptions.RemoveEmptyEntries);
            List<VisualElement> levels = Roots();
            for (int p = 0; p < parts.Length; p++)
            {
                var next = new List<VisualElement>();
                foreach (VisualElement root in levels)
                {
                    root.Query().ForEach(e =>
                    {
                        // At the first part the panel's own tree is left out. From the second part
                        // on, Query also visits the element it starts from, so a previous match
                        // can match the next part itself. Matches are kept in tree order, without
                        // duplicates.
                        if ((p > 0 || e != root) && Matches(e, parts[p]) && Visible(e) && !next.Contains(e))
                        {
                            next.Add(e);
                        }
                    });
                }
                levels = next;
                if (levels.Count == 0)
                {
                    return null;
                }
            }
            if (takeLast)
            {
                levels.Reverse();
            }
            foreach (VisualElement found in levels)
            {
                var target = found;
                // A text= selector usually meets the label inside a button, so the click goes to the button.
                if (clickable && parts[parts.Length - 1].StartsWith("text=", StringComparison.Ordinal))
                {
                    for (VisualElement a = found; a != null; a = a.parent)
                    {
                        if (a is Button)
                        {
                            target = a;
                            break;
                        }
                    }
                }
                // A click target must be enabled and take pointer picks. A Button found above a
                // text= label replaces the label as the candidate.
                if (!clickable || (target.enabledInHierarchy && target.pickingMode == PickingMode.Position))
                {
                    return target;
                }
            }
            if (!clickable)
            {
                return levels[0];
            }
            // The fallback checks the matched element itself, not the Button found above it.
            foreach (VisualElement e in levels)
            {
                if (e.enabledInHierarchy && e is TextField)
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// The centre of an element in the player's own screen coordinates.
        /// </summary>
        private static Vector2 ScreenOf(VisualElement e)
        {
            Rect root = e.panel.visualTree.worldBound;
            // The panel can be scaled against the screen. With a 1920×1080 tree on a 3840×2160
            // screen, k = 2, so a centre at (100, 50) maps to (200, 2160 − 100) = (200, 2060).
            // Max(1, …) keeps a tree with no layout yet from dividing by zero.
            float kx = Screen.width / Mathf.Max(1f, root.width);
            float ky = Screen.height / Mathf.Max(1f, root.height);
            Vector2 c = e.worldBound.center;
            // UI coordinates run downwards from the top, while input system screen coordinates run
            // upwards from the bottom, hence the flip.
            return new Vector2(c.x * kx, Screen.height - c.y * ky);
        }

        private static string TextOf(VisualElement e)
        {
            if (e is TextElement t)
            {
                return t.text ?? "";
            }
            var sb = new StringBuilder();
            e.Query<TextElement>().ForEach(x => sb.Append(x.text));
            return sb.ToString();
        }

        /// <summary>
        /// `hq`, `hero`, a `$name` remembered by find or offset, or a plain x,y cell.
        /// </summary>
        private bool Cell(string reference, out Vector2Int cell)
        {
            cell = default;
            if (reference.StartsWith("$", StringComparison.Ordinal))
            {
                // The lookup uses the reference with its "$", so find and offset must store the
                // name with the "$" too, for example find node $ore ….
                return _vars.TryGetValue(reference, out cell);
            }
            if (reference == "hq")
            {
                cell = new Vector2Int(World.Map.HqX, World.Map.HqY);
                return true;
            }
            if (reference == "hero")
            {
                int heroEntity = FindEntity("unit:" + (int)UnitType.Commander + ":mine");
                if (heroEntity < 0)
                {
                    return false;
                }
                // The cast drops the fraction, so a unit at 12.7 gives cell 12.
                cell = new Vector2Int((int)World.Entities[heroEntity].X, (int)World.Entities[heroEntity].Y);
                return true;
            }
            string[] split = reference.Split(',');
            if (split.Length != 2 || !int.TryParse(split[0], out int x) || !int.TryParse(split[1], out int y))
            {
                return false;
            }
            cell = new Vector2Int(x, y);
            return true;
        }

        private static string LocalId => GameCore.State?.LocalPlayerId ?? "";

        /// <summary>
        /// One record against a filter. A filter is a colon list: enemy or corpse, or struct or unit with
        /// the type number next (* for any), then mine or other for whose it is.
        /// </summary>
        private static bool Accept(ref EntityRecord r, string filter)
        {
            // Example filters: "unit:5:mine", "struct:*:other", "enemy". For enemy and corpse the
            // remaining parts are ignored. The type must be a number or *, read in the invariant
            // culture.
            string[] part = filter.Split(':');
            EntityKind kind;
            switch (part[0])
            {
                case "enemy":
                    return r.Kind == EntityKind.Enemy;
                case "corpse":
                    return r.Kind == EntityKind.Corpse;
                case "struct":
                    kind = EntityKind.Structure;
                    break;
                case "unit":
                    kind = EntityKind.Unit;
                    break;
                default:
                    return false;
            }
            if (r.Kind != kind)
            {
                return false;
            }
            if (part.Length > 1 && part[1] != "*"
                && r.Type != int.Parse(part[1], CultureInfo.InvariantCulture))
            {
                return false;
            }
            if (part.Length > 2 && part[2] == "mine" && r.Owner != LocalId)
            {
                return false;
            }
            if (part.Length > 2 && part[2] == "other")
            {
                // A record without an owner counts as neither mine nor other.
                if (string.IsNullOrEmpty(r.Owner) || r.Owner == LocalId)
                {
                    return false;
                }
            }
            return true;
        }

        private static int FindEntity(string filter)
        {
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                if (Accept(ref table[i], filter))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int Count(string filter)
        {
            int n = 0;
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                if (Accept(ref table[i], filter))
                {
                    n++;
                }
            }
            return n;
        }

        private static bool Compare(int value, string op, int n)
        {
            switch (op)
            {
                case ">=":
                    return value >= n;
                case "<=":
                    return value <= n;
                case "==":
                    return value == n;
                case ">":
                    return value > n;
                case "<":
                    return value < n;
                default:
                    // An unknown operator never holds, so waitcount times out and expectcount
                    // fails.
                    return false;
            }
        }

        private static bool Valid(int type, int x, int y)
        {
            // A result of −1 is taken as the structure fitting at that cell. Without a session
            // nothing validates.
            return GameCore.Commands?.Session != null && GameCore.Commands.Session.Validate(type, x, y, 0) == -1;
        }

        /// <summary>
        /// The resource node nearest the hq, taken from the node list in the map's extra data, as a cell
        /// at the node where a mine validates.
        /// </summary>
        private bool FindNode(string resource, out Vector2Int cell)
        {
            cell = default;
            // A map without extra data parses "{}", leaves nodes null and finds nothing.
            var extra = JsonUtility.FromJson<ExtraJson>(World.Map.ExtraJson ?? "{}");
            if (extra?.nodes == null)
            {
                return false;
            }
            int hq = World.Map.HqX, hqy = World.Map.HqY;
            int best = int.MaxValue;
            int mineType = (int)StructureType.Mine;
            foreach (var node in extra.nodes)
            {
                // Resource names must match exactly, including case.
                if (node.resource != resource)
                {
                    continue;
                }
                // Squared distances are compared, with no root needed. With hq (10,10) and a node
                // at (13,14), d = 9 + 16 = 25. On a tie the earlier node in the list stays.
                int d = (node.x - hq) * (node.x - hq) + (node.y - hqy) * (node.y - hqy);
                if (d >= best)
                {
                    continue;
                }
                // The node cell and its neighbours to the left and below.
                for (int dy = 0; dy >= -1; dy--)
                {
                    for (int dx = 0; dx >= -1; dx--)
                    {
                        if (d < best && Valid(mineType, node.x + dx, node.y + dy))
                        {
                            best = d;
                            cell = new Vector2Int(node.x + dx, node.y + dy);
                        }
                    }
                }
            }
            return best != int.MaxValue;
        }

        /// <summary>
        /// The nearest cell a structure of the type can go at, within the ring between the two radii
        /// around the cell, found by validation as only the shipped logic knows the exclusions.
        /// </summary>
        private static bool FindCell(int type, Vector2Int near, int rmin, int rmax, out Vector2Int cell)
        {
            int size = World.Map.Size;
            for (int r = rmin; r <= rmax; r++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only the ring at Chebyshev distance r is tried. The square is (2r+1)²
                        // cells, of which 8r are on the ring, for example 24 at r = 3. The scan
                        // goes row by row from the lowest y, so among cells of the same ring the
                        // lowest y, then the lowest x, wins. A ring of 0 is the cell itself.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r)
                        {
                            continue;
                        }
                        int x = near.x + dx, y = near.y + dy;
                        // The outer row and column of the map are never offered, so x and y stay
                        // within 1 to size − 2.
                        if (x < 1 || y < 1 || x >= size - 1 || y >= size - 1)
                        {
                            continue;
                        }
                        if (Valid(type, x, y))
                        {
                            cell = new Vector2Int(x, y);
                            return true;
                        }
                    }
                }
            }
            cell = default;
            return false;
        }

        /// <summary>
        /// The screen point whose ground pick is the cell, starting from the camera's projection of the
        /// cell and corrected by the ground picker.
        /// </summary>
        private static bool ScreenOfCell(Vector2Int cell, out Vector2 screen)
        {
            CameraRig rig = CameraRig.Active;
            screen = default;
            if (rig == null)
            {
                return false;
            }
            Vector3 v = rig.WorldToScreen(new Vector3(cell.x + 0.5f, 0f, cell.y + 0.5f));
            screen = new Vector2(v.x, v.y);

            // The projection is at ground height zero, so the estimate is moved by the pick's own error
            // until the pick agrees.
            for (int step = 0; step < 8; step++)
            {
                Vector2Int picked = default;
                if (!GroundPicker.PickCell(rig, screen, out picked))
                {
                    break;
                }
                if (picked == cell)
                {
                    return true;
                }
                Vector3 pickedWorld = rig.WorldToScreen(new Vector3(picked.x + 0.5f, 0f, picked.y + 0.5f));
                Vector3 cellWorld = rig.WorldToScreen(new Vector3(cell.x + 0.5f, 0f, cell.y + 0.5f));
                screen += new Vector2(cellWorld.x - pickedWorld.x, cellWorld.y - pickedWorld.y);
            }
            // When that does not settle, spiral out from the estimate.
            Vector2Int spiralPicked = default;
            // The spiral starts from the last estimate, not from the first projection. It tries
            // radii 2, 4, … 40 px on 16 spokes 22.5° apart, so at most 20 × 16 = 320 picks.
            for (int radius = 2; radius <= 40; radius += 2)
            {
                for (int spoke = 0; spoke < 16; spoke++)
                {
                    float angle = spoke * Mathf.PI / 8f;
                    Vector2 at = screen + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                    if (GroundPicker.PickCell(rig, at, out spiralPicked) && spiralPicked == cell)
                    {
                        screen = at;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool GameUp => CameraRig.Active != null && World.Entities.Count > 0 && GameCore.Controller != null;

        private IEnumerator Until(Func<bool> condition, float timeoutS, string what)
        {
            // Real time is used, so a paused or slowed game does not stretch the timeout.
            float end = Time.realtimeSinceStartup + timeoutS;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end)
                {
                    Fail($"timed out after {timeoutS:F0} s: {what}");
                    yield break;
                }
                yield return null;
            }
        }

        private static float Seconds(string[] w, int i, float fallback)
        {
            // A missing or unreadable number silently gives the fallback.
            return w.Length > i && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        private IEnumerator Run()
        {
            yield return null;
            Devices();
            Note($"start: screen {Screen.width} x {Screen.height}, {_lines.Length} lines");
            for (int n = 0; n < _lines.Length; n++)
            {
                string line = _lines[n].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                // Line numbers are 1-based and count blank and comment lines, so they match the
                // script file.
                yield return Guarded(Command(line, n + 1), n + 1);
            }
            Finish();
        }

        /// <summary>
        /// Steps a command and the routines it yields, so an exception fails the line and the script goes on.
        /// </summary>
        private IEnumerator Guarded(IEnumerator routine, int number)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                bool more;
                try
                {
                    more = stack.Peek().MoveNext();
                }
                catch (Exception ex)
                {
                    Fail($"line {number}: {ex.GetType().Name}: {ex.Message}");
                    break;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                if (stack.Peek().Current is IEnumerator inner)
                {
                    stack.Push(inner);
                    continue;
                }
                yield return stack.Peek().Current;
            }
        }

        private void Finish()
        {
            Note($"end: {_failures} failed checks, {_errors} errors or exceptions logged");
            Application.Quit(_failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// The selector after the command word. A trailing number is taken off as the timeout, which is
        /// otherwise 30 s.
        /// </summary>
        private static string Selector(string[] w, out float timeout)
        {
            timeout = DefaultTimeoutS;
            int end = w.Length;
            // With more than two words, a numeric last word is taken as the timeout. "waitui
            // text=Level 2" therefore waits 2 s for "text=Level". Such a selector needs an
            // explicit timeout after it.
            if (w.Length > 2 && float.TryParse(w[w.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
            {
                timeout = t;
                end--;
            }
            return string.Join(" ", w, 1, end - 1);
        }

        private IEnumerator Command(string line, int number)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string arg = line.Length > w[0].Length ? line.Substring(w[0].Length).Trim() : "";
            switch (w[0])
            {
                case "wait":
                    yield return new WaitForSecondsRealtime(Seconds(w, 1, 1f));
                    break;

                case "waitgame":
                    yield return Until(() => GameUp, Seconds(w, 1, 120f), "the game");
                    break;

                case "waitui":
                case "waitnotui":
                {
                    string sel = Selector(w, out float timeout);
                    bool want = w[0] == "waitui";
                    yield return Until(() => (Find(sel, false) != null) == want, timeout, (want ? "shown: " : "hidden: ") + sel);
                    break;
                }

                // Clicks up to three times until an element is showing, for a popup whose opening button
                // may need more than one try.
                case "ensure":
                {
                    int via = Array.IndexOf(w, "via");
                    string show = string.Join(" ", w, 1, via - 1);
                    string click = string.Join(" ", w, via + 1, w.Length - via - 1);
                    for (int tries = 0; tries < 3 && Find(show, false) == null; tries++)
                    {
                        VisualElement button = Find(click, true);
                        if (button != null)
                        {
                            Note("click " + click + " for " + show);
                            yield return Click(ScreenOf(button));
                        }
                        // Up to three seconds for the element to show before the next try.
                        float until = Time.realtimeSinceStartup + 3f;
                        while (Find(show, false) == null && Time.realtimeSinceStartup < until)
                        {
                            yield return null;
                        }
                    }
                    if (Find(show, false) == null)
                    {
                        Fail(show + " not shown after clicking " + click);
                    }
                    break;
                }

                case "waitclick":
                {
                    string sel = Selector(w, out float timeout);
                    yield return Until(() => Find(sel, true) != null, timeout, "clickable: " + sel);
                    break;
                }

                case "click":
                case "clickif":
                {
                    bool right = w.Length > 1 && w[w.Length - 1] == "right";
                    // "right" is cut off as its last 5 characters, so the selector keeps
                    // everything before it.
                    string sel = right ? arg.Substring(0, arg.Length - 5).Trim() : arg;
                    VisualElement e = Find(sel, true);
                    if (e == null)
                    {
                        if (w[0] == "click")
                        {
                            Fail("no clickable element: " + sel);
                        }
                        else
                        {
                            Note("skip, not shown: " + sel);
                        }
                        break;
                    }
                    Vector2 at = ScreenOf(e);
                    // A click lands on whatever is on top, so a control covered by another is named here.
                    VisualElement front = e.panel.Pick(e.worldBound.center);
                    if (front != null && front != e && !e.Contains(front))
                    {
                        Note("warning: " + sel + " is covered by " + front.name + " (" + front.GetType().Name + ")");
                    }
                    Note($"click {sel} at ({at.x:F0}, {at.y:F0})");
                    yield return Click(at, right ? 1 : 0);
                    break;
                }

                // Submitting instead of clicking, like Return or a gamepad A on a focused control.
                case "press":
                {
                    VisualElement submit = Find(arg, true);
                    if (submit == null)
                    {
                        Fail("no clickable element: " + arg);
                        break;
                    }
                    using (var sub = NavigationSubmitEvent.GetPooled())
                    {
                        sub.target = submit;
                        submit.SendEvent(sub);
                    }
                    Note("press " + arg);
                    yield return Frames(3);
                    break;
                }

                case "key":
                {
                    // Enter and Escape go straight to a focused text field as UI key events.
                    VisualElement field = FocusedText();
                    // Only a combo that is exactly Enter or Escape goes to the field. Any other
                    // combo, or no focused field, goes through the script's keyboard. Only the
                    // first word is used.
                    if (field != null && (w[1] == "Enter" || w[1] == "Escape"))
                    {
                        UiKey(field, w[1] == "Enter" ? '\n' : '\0', w[1] == "Enter" ? KeyCode.Return : KeyCode.Escape);
                        Note("ui key " + w[1]);
                        yield return Frames(3);
                        break;
                    }
                    yield return Keys(w[1]);
                    break;
                }

                case "type":
                    yield return TypeText(arg);
                    break;

                case "settext":
                {
                    if (Find(w[1], false) is TextField field)
                    {
                        // The selector is one word, w[1], and the text is everything after it.
                        field.value = arg.Substring(w[1].Length).Trim();
                    }
                    else
                    {
                        Fail("no text field: " + w[1]);
                    }
                    break;
                }

                case "savetext":
                {
                    VisualElement element = Find(w[1], false);
                    if (element == null)
                    {
                        Fail("no element: " + w[1]);
                        break;
                    }
                    // Every space is removed, so "AB 12" is saved as "AB12". FILE is one word.
                    string text = TextOf(element).Replace(" ", "").Trim();
                    File.WriteAllText(w[2], text);
                    Note($"saved '{text}' from {w[1]}");
                    break;
                }

                case "typefile":
                {
                    string path = w[1];
                    // The wait is for a non-empty file, so a file still being created is not typed
                    // half-written.
                    yield return Until(() => File.Exists(path) && new FileInfo(path).Length > 0,
                        Seconds(w, 2, 120f), "file " + path);
                    if (!File.Exists(path))
                    {
                        break;
                    }
                    yield return TypeText(File.ReadAllText(path).Trim());
                    break;
                }

                case "find":
                    FindCommand(w);
                    break;

                case "offset":
                    if (Cell(w[2], out Vector2Int origin))
                    {
                        _vars[w[1]] = new Vector2Int(
                            origin.x + int.Parse(w[3], CultureInfo.InvariantCulture),
                            origin.y + int.Parse(w[4], CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Fail("no cell " + w[2]);
                    }
                    break;

                case "pan":
                    if (Cell(w[1], out Vector2Int view) && CameraRig.Active != null)
                    {
                        CameraRig pan = CameraRig.Active;
                        // The +0.5 aims at the centre of the cell. The height defaults to the
                        // current one, and the azimuth is kept.
                        pan.SetView(view.x + 0.5f, view.y + 0.5f, Seconds(w, 2, pan.ViewHeight), pan.Azimuth);
                        yield return Frames(5);
                    }
                    else
                    {
                        Fail("cannot pan to " + w[1]);
                    }
                    break;

                // Keeps the camera on the first matching entity for a while.
                case "follow":
                {
                    float until = Time.realtimeSinceStartup + Seconds(w, 2, 10f);
                    float height = Seconds(w, 3, 0f);
                    while (Time.realtimeSinceStartup < until)
                    {
                        // The entity is looked up again on every pass, so the camera jumps if a
                        // different entity becomes the first match. A height of 0, or none given,
                        // keeps the current height.
                        int followed = FindEntity(w[1]);
                        CameraRig rig = CameraRig.Active;
                        if (followed >= 0 && rig != null)
                        {
                            rig.SetView(World.Entities[followed].X + 0.5f, World.Entities[followed].Y + 0.5f,
                                height > 0f ? height : rig.ViewHeight, rig.Azimuth);
                        }
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    break;
                }

                // A hover with no click, for a tooltip.
                case "hover":
                {
                    VisualElement hover = Find(arg, false);
                    if (hover == null)
                    {
                        Fail("no element: " + arg);
                        break;
                    }
                    Vector2 at = ScreenOf(hover);
                    Note($"hover {arg} at ({at.x:F0}, {at.y:F0})");
                    SetMouse(at);
                    yield return Frames(3);
                    break;
                }

                case "hovercell":
                    if (Cell(w[1], out Vector2Int hovered) && ScreenOfCell(hovered, out Vector2 hoverAt))
                    {
                        SetMouse(hoverAt);
                        yield return Frames(5);
                        Note($"hovercell {w[1]} {hovered}");
                    }
                    else
                    {
                        Fail("cannot hover " + w[1]);
                    }
                    break;

                case "mouse":
                    // These are input system screen coordinates, with the origin at the bottom
                    // left.
                    SetMouse(new Vector2(
                        float.Parse(w[1], CultureInfo.InvariantCulture),
                        float.Parse(w[2], CultureInfo.InvariantCulture)));
                    yield return Frames(3);
                    break;

                case "panfile":
                {
                    if (File.Exists(w[1]) && Cell(File.ReadAllText(w[1]).Trim(), out Vector2Int focus) && CameraRig.Active != null)
                    {
                        CameraRig pan = CameraRig.Active;
                        pan.SetView(focus.x + 0.5f, focus.y + 0.5f, Seconds(w, 2, pan.ViewHeight), pan.Azimuth);
                        yield return Frames(5);
                    }
                    else
                    {
                        Fail("cannot pan to the cell in " + w[1]);
                    }
                    break;
                }

                case "clickcell":
                {
                    if (!Cell(w[1], out Vector2Int pick))
                    {
                        Fail("no cell " + w[1]);
                        break;
                    }
                    if (!ScreenOfCell(pick, out Vector2 screen))
                    {
                        Fail($"cell {pick} not under any screen point");
                        break;
                    }
                    bool right = Array.IndexOf(w, "right") > 0;
                    bool shift = Array.IndexOf(w, "shift") > 0;
                    bool alt = Array.IndexOf(w, "alt") > 0;
                    Note($"clickcell {w[1]} {pick} at ({screen.x:F0}, {screen.y:F0})" +
                         (right ? " right" : "") +
                         (PerimeterInput.Pointer != null && PerimeterInput.Pointer.OverUi ? " (over UI)" : ""));
                    yield return Click(screen, right ? 1 : 0, shift, alt);
                    break;
                }

                case "dragcell":
                {
                    if (!Cell(w[1], out Vector2Int from) || !Cell(w[2], out Vector2Int to)
                        || !ScreenOfCell(from, out Vector2 a) || !ScreenOfCell(to, out Vector2 b))
                    {
                        Fail("cannot drag " + arg);
                        break;
                    }
                    Note($"dragcell {from} to {to}");
                    SetMouse(a);
                    yield return Frames(3);
                    SetMouse(a, 1);
                    yield return Frames(3);
                    // Twelve steps of 2 frames with the button held. The last one, at i = 12,
                    // lands exactly on the end cell before the release.
                    for (int i = 1; i <= 12; i++)
                    {
                        SetMouse(Vector2.Lerp(a, b, i / 12f), 1);
                        yield return Frames(2);
                    }
                    SetMouse(b);
                    yield return Frames(4);
                    break;
                }

                // Arming a build directly through the game controller.
                case "arm":
                    if (GameCore.Controller != null && Enum.TryParse(w[1], true, out StructureType arm))
                    {
                        GameCore.Controller.ArmBuild((int)arm);
                        yield return Frames(3);
                        Note("armed " + arm);
                    }
                    else
                    {
                        Fail("cannot arm " + w[1]);
                    }
                    break;

                case "shot":
                {
                    string path = Path.Combine(_out, _label + "-" + w[1] + ".png");
                    ScreenCapture.CaptureScreenshot(path);
                    // CaptureScreenshot writes at the end of a frame, so the frames give the file
                    // time to appear.
                    yield return Frames(3);
                    Note("shot " + path);
                    break;
                }

                case "quit":
                    // Quitting from here skips the remaining lines. Finish still reports the
                    // counts so far.
                    Finish();
                    // Application.Quit does not stop the script at once. The wait keeps later
                    // lines from running while the player shuts down.
                    yield return new WaitForSecondsRealtime(60f);
                    break;

                case "step":
                    Note("STEP " + arg);
                    break;

                case "log":
                    Note(arg);
                    break;

                case "waitcount":
                {
                    string filter = w[1];
                    string rel = w[2];
                    int target = int.Parse(w[3], CultureInfo.InvariantCulture);
                    yield return Until(() => Compare(Count(filter), rel, target), Seconds(w, 4, DefaultTimeoutS),
                        "count " + filter + " " + rel + " " + target);
                    // The count is read again for the log, so it can differ from the value that
                    // met the condition.
                    Note($"count {filter} = {Count(filter)}");
                    break;
                }

                case "expectcount":
                {
                    int count = Count(w[1]);
                    int wanted = int.Parse(w[3], CultureInfo.InvariantCulture);
                    if (Compare(count, w[2], wanted))
                    {
                        Note($"ok count {w[1]} = {count}");
                    }
                    else
                    {
                        Fail($"count {w[1]} = {count}, wanted {w[2]} {wanted}");
                    }
                    break;
                }

                // Whether any of the matching entities moves within two seconds; skipped once the HQ has
                // fallen.
                case "expectmove":
                {
                    if (GameCore.State != null && GameCore.State.Defeated)
                    {
                        Note("skip expectmove " + w[1] + ": the HQ has fallen");
                        break;
                    }
                    var before = new Dictionary<int, Vector2>();
                    EntityTable table = World.Entities;
                    for (int i = 0; i < table.Count; i++)
                    {
                        if (Accept(ref table[i], w[1]))
                        {
                            before[table[i].Id] = new Vector2(table[i].X, table[i].Y);
                        }
                    }
                    yield return new WaitForSecondsRealtime(2f);
                    int moved = 0;
                    // World.Entities is read again after the wait, so the positions compared are
                    // the ones it holds then.
                    table = World.Entities;
                    for (int i = 0; i < table.Count; i++)
                    {
                        if (before.TryGetValue(table[i].Id, out Vector2 was)
                            && (was - new Vector2(table[i].X, table[i].Y)).sqrMagnitude > 0.01f)
                        {
                            moved++;
                        }
                    }
                    if (moved == 0)
                    {
                        Fail($"none of {before.Count} {w[1]} moved in 2 s");
                    }
                    else
                    {
                        Note($"ok {moved} of {before.Count} {w[1]} moved in 2 s");
                    }
                    break;
                }

                case "expectui":
                    if (Find(arg, false) == null)
                    {
                        Fail("not shown: " + arg);
                    }
                    else
                    {
                        Note("ok shown: " + arg);
                    }
                    break;

                // The element's text must contain the wanted text, ignoring case.
                case "expecttext":
                case "waittext":
                {
                    // TEXT cannot contain "|". The third part, a timeout, is used only by
                    // waittext.
                    string[] parts = arg.Split('|');
                    string sel = parts[0].Trim();
                    string want = parts[1].Trim();
                    float timeout = parts.Length > 2 ? float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture) : DefaultTimeoutS;
                    Func<bool> match = () =>
                    {
                        VisualElement e = Find(sel, false);
                        return e != null && TextOf(e).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
                    };
                    if (w[0] == "waittext")
                    {
                        yield return Until(match, timeout, "text '" + want + "' in " + sel);
                    }
                    else if (!match())
                    {
                        Fail("no text '" + want + "' in " + sel);
                    }
                    else
                    {
                        Note("ok text '" + want + "' in " + sel);
                    }
                    break;
                }

                case "signal":
                    // This run's label, so whoever waits for the file can tell which run reached this point.
                    File.WriteAllText(w[1], _label);
                    Note("signal " + w[1]);
                    break;

                case "waitfile":
                {
                    string path = w[1];
                    // Only existence is awaited, so an empty file passes, unlike typefile.
                    yield return Until(() => File.Exists(path), Seconds(w, 2, 600f), "file " + path);
                    break;
                }

                default:
                    Fail($"line {number}: unknown command {w[0]}");
                    break;
            }
        }

        private void FindCommand(string[] w)
        {
            string kind = w[1];
            string name = w[2];
            bool found = false;
            Vector2Int cell = default;
            switch (kind)
            {
                case "node":
                    found = FindNode(w[3], out cell);
                    break;

                case "cell":
                {
                    int type = int.Parse(w[3], CultureInfo.InvariantCulture);
                    if (!Cell(w[5], out Vector2Int near))
                    {
                        break;
                    }
                    // The fourth word after find is not read; w[5] is the cell. The ring runs from
                    // 3 to 20 unless given.
                    int from = w.Length > 6 ? int.Parse(w[6], CultureInfo.InvariantCulture) : 3;
                    int to = w.Length > 7 ? int.Parse(w[7], CultureInfo.InvariantCulture) : 20;
                    found = FindCell(type, near, from, to, out cell);
                    break;
                }

                case "entity":
                {
                    int i = FindEntity(w[3]);
                    if (i >= 0)
                    {
                        cell = new Vector2Int((int)World.Entities[i].X, (int)World.Entities[i].Y);
                        found = true;
                    }
                    break;
                }
            }
            if (!found)
            {
                Fail("find " + string.Join(" ", w, 1, w.Length - 1) + ": nothing found");
                return;
            }
            // A repeated name overwrites the earlier cell.
            _vars[name] = cell;
            Note($"find {kind} {name} = ({cell.x}, {cell.y})");
        }
    }
}
