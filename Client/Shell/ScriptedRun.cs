/*
 * Drives an unattended client session from the command line. Script hosts or joins a room through
 * ShellFlow and marks the local player as a ready commander. As host it then waits for the
 * requested number of ready commanders and keeps starting the game until the screen leaves the
 * lobby. With a smoke path, the host places one structure and the joiner watches for a new
 * structure owned by another session, and both aim the camera and take a screenshot. Each step
 * records JSON-ready values in _result, which Run writes out and turns into an exit code, and each
 * wait polls against a Stopwatch and throws TimeoutException at its limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using UnityEngine;

namespace Perimeter.Client.Shell
{
    // The scripted run: host or join by command line, wait for players, start the game, and, for a
    // smoke run, PLACE OR SEE one structure, SHOOT a frame, and write a result file.
    public sealed class ScriptedRun
    {
        const double LobbyTimeoutS = 120;
        const double PlayersTimeoutS = 900;
        const double GameTimeoutS = 300;
        const double SmokeTimeoutS = 60;
        /// <summary>
        /// This is the role the script gives itself, and the only role ReadyCommanders counts.
        /// </summary>
        const int LocalRoleCommander = 2;

        readonly ShellFlow _flow;
        readonly GameBoot _boot;
        readonly ShellArgs _args;
        readonly Dictionary<string, string> _result = new Dictionary<string, string>();

        public ScriptedRun(ShellFlow flow, GameBoot boot, ShellArgs args, BootOptions options)
        {
            _flow = flow;
            _boot = boot;
            _args = args;
        }

        // An exception is logged and recorded as the result's error.
        public async void Run()
        {
            var ok = false;
            // Any exception, including a TimeoutException from a wait, leaves ok false and stores
            // its message under "error".
            try { ok = await Script(); }
            catch (Exception exception) { UnityEngine.Debug.LogException(exception); Put("error", exception.Message); }
            // Without a smoke path no result file is written and the process keeps running.
            if (_args.Smoke == "") return;
            Put("pass", ok);
            WriteResult();
            UnityEngine.Debug.Log("[script] smoke " + (ok ? "PASS" : "FAIL") + ", result " + _args.Smoke);
            if (_args.Stay) return;
            // Unless -stay was given, the process quits two seconds later with exit code 0 on pass
            // and 1 on fail.
            await Seconds(2);
            _flow.Quit(ok ? 0 : 1);
        }

        async Task<bool> Script()
        {
            var host = _args.Host;
            Put("role", host ? "host" : "join");
            if (host) await _flow.Host(_args.Visibility);
            else await _flow.Join(_args.Join);
            var session = _flow.Session;
            // A null session means Host or Join did not get a room; the flow's Error text is
            // recorded instead.
            if (session == null)
            {
                Put("error", "no room: " + _flow.State.Error);
                return false;
            }
            Put("sessionId", session.SessionId);
            // The room code is read only after both the session's state and the code are present.
            await WaitUntil(() => session.State?.session != null && _flow.State.RoomCode != "",
                LobbyTimeoutS, "the room state");
            var code = _flow.State.RoomCode;
            Put("roomCode", code);
            UnityEngine.Debug.Log("[script] room code " + code);
            if (host && _args.CodeFile != "") WriteText(_args.CodeFile, code);
            // Host and joiner both become ready commanders, so the host's own entry counts toward
            // Players.
            _flow.SetRole(LocalRoleCommander);
            _flow.SetReady(true);
            if (host)
            {
                // Example: with -players 2 the host waits for itself plus one more ready
                // commander.
                await WaitUntil(() => ReadyCommanders() >= _args.Players, PlayersTimeoutS,
                    _args.Players + " ready players");
                var sw = Stopwatch.StartNew();
                // StartGame is retried every two seconds while the screen is still Lobby, for at
                // most LobbyTimeoutS.
                while (_flow.State.Screen == AppScreen.Lobby)
                {
                    if (sw.Elapsed.TotalSeconds > LobbyTimeoutS) throw new TimeoutException("the game did not start");
                    _flow.StartGame();
                    await Seconds(2);
                }
            }
            await WaitUntil(() => _flow.State.Screen == AppScreen.Game, GameTimeoutS, "the game screen");
            Put("gameScreen", true);
            Put("inputReady", PerimeterInput.Ready);
            Put("gameCore", GameCore.Controller != null);
            Put("frameSystems", FrameSystems.Count);
            UnityEngine.Debug.Log($"[script] in game: input {PerimeterInput.Ready}, game core {GameCore.Controller != null}, " +
                                  $"{FrameSystems.Count} systems, {World.Entities.Count} entities");
            // A run without a smoke path passes as soon as the game screen is reached.
            if (_args.Smoke == "") return true;
            return host ? await PlaceOne(session) : await SeeOne(session);
        }

        // Place one structure at the first valid cell outside the HQ zone, then find it replicated.
        async Task<bool> PlaceOne(GameSession session)
        {
            await Seconds(5);
            // Both the command facade and its placement session must exist, because FindCell
            // validates cells against that session.
            var commands = GameCore.Commands;
            if (commands == null || commands.Session == null)
            {
                Put("error", "no command facade or placement session");
                return false;
            }
            var type = _args.SmokeType;
            if (!FindCell(commands.Session, type, out var x, out var y))
            {
                Put("error", "no valid cell near the HQ");
                return false;
            }
            var commandId = commands.PlaceStructure(type, x, y, 0, false);
            PutRaw("placed", Obj("type", type, "x", x, "y", y, "commandId", commandId));
            UnityEngine.Debug.Log($"[script] placed type {type} at ({x}, {y}), command {commandId}");
            // The wait lambda assigns id as a side effect, so after the wait id holds the matching
            // entity's Id. Only a structure of this type at this cell owned by this session
            // counts.
            var id = -1;
            await WaitUntil(() => (id = FindStructure(type, x, y, session.SessionId, true)) >= 0,
                SmokeTimeoutS, "the placed structure");
            Put("ownRow", id);
            return await Shoot(x, y);
        }

        // Watch for the other player's structure of the same type to appear on the board.
        async Task<bool> SeeOne(GameSession session)
        {
            var type = _args.SmokeType;
            // Ids present before the wait are excluded, so only structures that appear afterwards
            // count.
            var before = new HashSet<int>();
            var table = World.Entities;
            for (var i = 0; i < table.Count; i++) before.Add(table[i].Id);
            var found = -1;
            await WaitUntil(() =>
            {
                for (var i = 0; i < table.Count; i++)
                {
                    ref var record = ref table[i];
                    if (record.Type == type && !before.Contains(record.Id) &&
                        !string.IsNullOrEmpty(record.Owner) && record.Owner != session.SessionId)
                    {
                        found = i;
                        return true;
                    }
                }
                return false;
            }, SmokeTimeoutS, "the other player's structure");
            var hit = table[found];
            var cx = (int)hit.X;
            var cy = (int)hit.Y;
            PutRaw("seen", Obj("id", hit.Id, "type", hit.Type, "x", cx, "y", cy));
            Put("seenOwner", hit.Owner);
            UnityEngine.Debug.Log($"[script] saw type {hit.Type} id {hit.Id} at ({cx}, {cy}) owned by {hit.Owner}");
            return await Shoot(cx, cy);
        }

        // Aim the camera at the structure, let the frame render, and capture a screenshot.
        async Task<bool> Shoot(int x, int y)
        {
            // The camera aims at the cell's centre, half a cell past its integer corner. The
            // three-second wait lets frames render before the entities are counted and the screen
            // is captured.
            _boot.Rig?.SetView(x + 0.5f, y + 0.5f, 24f, 0f);
            await Seconds(3);
            Put("entities", World.Entities.Count);
            if (_args.Shot == "") return true;
            var folder = Path.GetDirectoryName(Path.GetFullPath(_args.Shot));
            // The folder is created first. The file is checked only after a two-second wait, and
            // whether it exists decides the pass.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            ScreenCapture.CaptureScreenshot(_args.Shot);
            await Seconds(2);
            var saved = File.Exists(_args.Shot);
            Put("shot", _args.Shot);
            Put("shotSaved", saved);
            return saved;
        }

        /// <summary>
        /// Searches square rings around the HQ by Chebyshev distance, from 4 to 24; ring r holds 8r
        /// cells, for example 32 cells at distance 4. Cells on the map's outer edge are skipped,
        /// and a Validate result of -1 is taken as placeable. Returns false with (0, 0) when no
        /// ring has such a cell.
        /// </summary>
        static bool FindCell(RulesClient rules, int type, out int x, out int y)
        {
            var map = World.Map;
            for (var ring = 4; ring <= 24; ring++)
            {
                for (var dy = -ring; dy <= ring; dy++)
                {
                    for (var dx = -ring; dx <= ring; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        x = map.HqX + dx;
                        y = map.HqY + dy;
                        if (x >= 1 && y >= 1 && x < map.Size - 1 && y < map.Size - 1 &&
                            rules.Validate(type, x, y, 0) == -1) return true;
                    }
                }
            }
            x = y = 0;
            return false;
        }

        /// <summary>
        /// Matches type and truncated position; when mine is set, the owner must also equal the
        /// given owner. Returns the entity's Id rather than its index, or -1 when nothing matches.
        /// </summary>
        static int FindStructure(int type, int x, int y, string owner, bool mine)
        {
            var table = World.Entities;
            for (var i = 0; i < table.Count; i++)
            {
                ref var record = ref table[i];
                if (record.Type != type || (int)record.X != x || (int)record.Y != y) continue;
                if (mine && record.Owner != owner) continue;
                return record.Id;
            }
            return -1;
        }

        int ReadyCommanders()
        {
            var n = 0;
            foreach (var m in _flow.State.Members) if (m.Ready && m.Role == LocalRoleCommander) n++;
            return n;
        }

        // -- Result
        void Put(string key, string value) { var sb = new StringBuilder(); Preferences.AppendString(sb, value ?? ""); _result[key] = sb.ToString(); }
        /// <summary>
        /// Strings pass through Preferences.AppendString, bools become true or false, and ints use
        /// the invariant culture, so WriteResult can insert each stored value unchanged.
        /// </summary>
        void Put(string key, bool value) { _result[key] = value ? "true" : "false"; }
        void Put(string key, int value) { _result[key] = value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Builds a flat object from alternating keys and values; values are written unquoted
        /// through invariant Convert.ToString, and a trailing odd element is dropped. Example:
        /// Obj("x", 3, "y", 5) gives {"x":3,"y":5}.
        /// </summary>
        static string Obj(params object[] kv)
        {
            var sb = new StringBuilder("{");
            for (var i = 0; i + 1 < kv.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(kv[i]).Append("\":").Append(Convert.ToString(kv[i + 1], CultureInfo.InvariantCulture));
            }
            return sb.Append('}').ToString();
        }
        void PutRaw(string key, string json) => _result[key] = json;

        void WriteResult()
        {
            // Every entry except the last gets a trailing comma, so the output is one JSON object
            // with one key per line.
            var sb = new StringBuilder("{\n");
            var i = 0;
            foreach (var pair in _result)
            {
                sb.Append("  \"").Append(pair.Key).Append("\": ").Append(pair.Value);
                sb.Append(++i < _result.Count ? ",\n" : "\n");
            }
            sb.Append("}\n");
            WriteText(_args.Smoke, sb.ToString());
        }

        /// <summary>
        /// Creates the target folder first; a failed write is only logged as a warning and does not
        /// change the run's outcome.
        /// </summary>
        static void WriteText(string path, string text)
        {
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(path, text);
            }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("[script] could not write " + path + ": " + exception.Message); }
        }

        /// <summary>
        /// The condition is checked before the first yield, so a condition that is already true
        /// returns without waiting.
        /// </summary>
        static async Task WaitUntil(Func<bool> condition, double timeoutS, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > timeoutS) throw new TimeoutException($"timed out after {timeoutS} s waiting for {what}");
                await Task.Yield();
            }
        }

        /// <summary>
        /// Waits by yielding repeatedly until the Stopwatch passes s seconds, not by a timer.
        /// </summary>
        static async Task Seconds(double s)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < s) await Task.Yield();
        }
    }
}
