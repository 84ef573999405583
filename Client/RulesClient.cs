using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Perimeter.Client
{
    /// <summary>
    /// Typed adapter over the rules engine's client facade.
    ///
    /// Each call is built as a script expression whose operands are finite numbers,
    /// booleans and escaped strings, evaluated on the engine, and the flat text answer
    /// is decoded into typed values and rows. The raw answer of the last call is kept
    /// in <see cref="LastRaw"/>.
    /// </summary>
    public sealed class RulesClient
    {
        public const int FacadeVersion = 1;
        private const string Prefix = "PerimeterRules.client.";

        private readonly IJsHost _js;

        /// <summary>The reply exactly as the engine sent it, untouched: to put a match on
        /// record. The typed methods decode from it; no one else should need to.</summary>
        public string LastRaw { get; private set; } = "";

        public RulesClient(IJsHost js)
        {
            _js = js ?? throw new ArgumentNullException(nameof(js));
        }

        /// <summary>The bundle's own <c>client.version</c>, read from the engine on every access.</summary>
        public int BundleFacadeVersion => (int)_js.EvalNumber($"{Prefix}version");

        /// <summary>The facade's self-description, as text. Start-up wiring check.</summary>
        public string Describe() => Text(Begin("describe").End());

        /// <summary>This player's match. Returns the engine's numeric answer.</summary>
        public int Init(double seed, int players, string localPlayerId, string mapType = "")
        {
            // Begin returns this, so the optional tutorial argument below is appended to the same
            // expression before End closes it.
            Begin("init").Arg(seed).Arg(players).Arg(localPlayerId);
            // Only appended for a tutorial map type; otherwise the call is unchanged.
            if (MapTypes.IsTutorial(mapType)) Arg("tutorial");
            return (int)Number(End());
        }

        /// <summary>A new match on an engine already generated once (a rematch).</summary>
        public void Reset() => Void(Begin("reset").End());

        // MARK: - Derive

        public void UpsertStructure(int id, int type, int x, int y, double rot, double baseRot,
            bool operational, bool alive, string owner) =>
            Void(Begin("upsertStructure").Arg(id).Arg(type).Arg(x).Arg(y).Arg(rot).Arg(baseRot)
                .Arg(operational).Arg(alive).Arg(owner ?? "").End());

        public void RemoveStructure(int id) => Void(Begin("removeStructure").Arg(id).End());

        /// <summary>Per-depot contents whole, as one array of [id, contents] pairs.</summary>
        public void SetDepotStock(IReadOnlyList<int> ids, IReadOnlyList<string> contents)
        {
            Begin("setDepotStock");
            _expr.Append('[');
            // Precondition: contents has at least as many entries as ids. A null entry is sent as
            // an empty string.
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) _expr.Append(',');
                _expr.Append('[');
                AppendNumber(ids[i]);
                _expr.Append(',');
                AppendString(contents[i] ?? "");
                _expr.Append(']');
            }
            _expr.Append(']');
            // The array was written directly, bypassing Comma. Counting it as one argument keeps
            // any later argument comma-separated.
            _argCount = 1;
            Void(End());
        }

        public void SetTeamUnlocks(string packed) => Void(Begin("setTeamUnlocks").Arg(packed ?? "").End());

        public void SetSandbox(bool active) => Void(Begin("setSandbox").Arg(active).End());
        public void SetSubstrateDiscovery(string packedJson) => Void(Begin("setSubstrateDiscovery").Arg(packedJson ?? "").End());

        public void SetMeteorField(int id, int x, int y) => Void(Begin("setMeteorField").Arg(id).Arg(x).Arg(y).End());
        public void RemoveMeteorField(int id) => Void(Begin("removeMeteorField").Arg(id).End());

        public void AddInFlight(int commandId, int x, int y) => Void(Begin("addInFlight").Arg(commandId).Arg(x).Arg(y).End());
        public void ClearInFlight(int commandId) => Void(Begin("clearInFlight").Arg(commandId).End());

        // MARK: - Ask

        public GhostAnswer Ghost(int type, int x, int y, int rot, int exitFor = 0)
        {
            string raw = Text(Begin("ghost").Arg(type).Arg(x).Arg(y).Arg(rot).Arg(exitFor).End());
            // The reply is read by position: verdict, reason, reject, missing item, feeder id, in
            // that order.
            var r = new FieldReader(raw);
            return new GhostAnswer
            {
                Verdict = (PlacementVerdict)r.Int(), Reason = (GhostReason)r.Int(),
                Reject = r.Int(), MissingItem = r.Int(), FeederId = r.Int(),
            };
        }

        public int Validate(int type, int x, int y, int rot) =>
            (int)Number(Begin("validate").Arg(type).Arg(x).Arg(y).Arg(rot).End());

        public bool RelocateValid(int x, int y) =>
            Number(Begin("relocateValid").Arg(x).Arg(y).End()) != 0;

        public bool DemolishRefused(int type, int state, double amount) =>
            Number(Begin("demolishRefused").Arg(type).Arg(state).Arg(amount).End()) != 0;

        /// <summary>The outlet bits one exporter drives.</summary>
        public int ExportOutletBits(int id) => (int)Number(Begin("exportOutletBits").Arg(id).End());

        /// <summary>The span of one underground structure; false when the engine answers nothing.</summary>
        public bool TryUndergroundSpan(int id, out UndergroundSpan span)
        {
            string raw = Text(Begin("undergroundSpan").Arg(id).End());
            span = default;
            // An empty reply means no span. The span stays default and nothing is parsed.
            if (raw.Length == 0) return false;
            var r = new FieldReader(raw);
            span.X0 = r.Int();
            span.Y0 = r.Int();
            span.X1 = r.Int();
            span.Y1 = r.Int();
            span.Paired = r.Int() != 0;
            return true;
        }

        /// <summary>One run scan for the current gesture, from the start of its footprint to the
        /// cursor.</summary>
        public int WallRun(int type, int ax, int ay, int px, int py, int verdictRot,
            List<RowSlot> into)
        {
            string raw = Text(Begin("wallRun").Arg(type).Arg(ax).Arg(ay).Arg(px).Arg(py).Arg(verdictRot).End());
            // Reply layout: the side, then after '|' rows of x,y,verdict. For example,
            // "1|3,4,0;4,4,1" returns side 1 with two slots.
            var r = new FieldReader(raw);
            int side = r.Int();
            r.Section();
            ReadSlots(ref r, into);
            return side;
        }

        /// <summary>The belt drag axis a turn previews as (DragLabelMath.BeltDragAxis), for
        /// the start label to agree with the preview on a turning drag.</summary>
        public int BeltDragAxis(int ax, int ay, int px, int py, int previous) =>
            (int)Number(Begin("beltDragAxis").Arg(ax).Arg(ay).Arg(px).Arg(py).Arg(previous).End());

        /// <summary>The belt drag path as one scan, its turn snap included.</summary>
        public int BeltPathRun(int type, int ax, int ay, int px, int py, int axis, int endRot,
            List<DragTile> into)
        {
            string raw = Text(Begin("beltPathRun").Arg(type).Arg(ax).Arg(ay).Arg(px).Arg(py)
                .Arg(axis).Arg(endRot).End());
            var r = new FieldReader(raw);
            int side = r.Int();
            r.Section();
            // The caller's list is cleared and refilled, so it can be reused across calls.
            into.Clear();
            while (r.NextRow())
            {
                into.Add(new DragTile { X = r.Int(), Y = r.Int(), Rot = r.Int(), Valid = r.Int() != 0 });
            }
            return side;
        }

        /// <summary>The turn-drag belt's corrected end facing (DragLabelMath.SnapTurnBeltEnd).</summary>
        public int TurnBeltEnd(int current, int inRot) =>
            (int)Number(Begin("turnBeltEnd").Arg(current).Arg(inRot).End());

        /// <summary>The exit-suppressed underground run as one scan.</summary>
        public int UndergroundRun(int ax, int ay, int px, int py, List<DragTile> into, out bool hasExit)
        {
            string raw = Text(Begin("undergroundRun").Arg(ax).Arg(ay).Arg(px).Arg(py).End());
            // Three sections: run rotation | exit flag | rows of x,y,valid. Every tile takes the
            // run's rotation, so "2|1|5,5,1" gives one valid tile with Rot 2.
            var r = new FieldReader(raw);
            int rot = r.Int();
            r.Section();
            hasExit = r.Int() != 0;
            r.Section();
            into.Clear();
            while (r.NextRow())
            {
                into.Add(new DragTile { X = r.Int(), Y = r.Int(), Rot = rot, Valid = r.Int() != 0 });
            }
            return rot;
        }

        public void StructureRow(int type, int rot, int ax, int ay, int px, int py, List<RowSlot> into)
        {
            string raw = Text(Begin("structureRow").Arg(type).Arg(rot).Arg(ax).Arg(ay).Arg(px).Arg(py).End());
            var r = new FieldReader(raw);
            ReadSlots(ref r, into);
        }

        public void GroupMoveSlots(int order, double x, double y, int count, List<MoveSlot> into)
        {
            string raw = Text(Begin("groupMoveSlots").Arg(order).Arg(x).Arg(y).Arg(count).End());
            var r = new FieldReader(raw);
            into.Clear();
            while (r.NextRow()) into.Add(new MoveSlot { X = r.Double(), Y = r.Double() });
        }

        // MARK: - Recompute

        public void BeltFacts(List<BeltFact> into)
        {
            var r = new FieldReader(Text(Begin("beltFacts").End()));
            into.Clear();
            while (r.NextRow())
                into.Add(new BeltFact { Id = r.Int(), Shape = (BeltShape)r.Int(), Steps = r.Int(), Unpaired = r.Int() != 0 });
        }

        public void ConduitFacts(List<ConduitFact> into)
        {
            var r = new FieldReader(Text(Begin("conduitFacts").End()));
            into.Clear();
            while (r.NextRow())
                into.Add(new ConduitFact { Id = r.Int(), Shape = (ConduitShape)r.Int(), Steps = r.Int() });
        }

        public void PowerTrunk(List<TrunkEdge> into)
        {
            var r = new FieldReader(Text(Begin("powerTrunk").End()));
            into.Clear();
            while (r.NextRow())
                into.Add(new TrunkEdge { Id = r.Int(), ParentId = r.Int(), Bridge = r.Int() != 0 });
        }

        // MARK: - Adjust

        /// <summary>The decision for the first <c>count</c> machine rows, in one call. The
        /// rows cross packed into one string (fields by <c>,</c>, rows by <c>;</c>), and
        /// <c>nowMs</c>, the client clock, crosses as a separate argument.</summary>
        public void MachineStates(IReadOnlyList<MachineRow> rows, int count, double nowMs,
            List<MachineState> into)
        {
            Begin("machineStates");
            // The rows are packed into one string literal without escaping. This holds because
            // only AppendNumber output, commas, semicolons and the digits 1 and 0 go inside it,
            // and none of these is a quote or backslash.
            _expr.Append('"');
            // Precondition: count is at most rows.Count. A count of 0 sends an empty string.
            for (int i = 0; i < count; i++)
            {
                MachineRow row = rows[i];
                if (i > 0) _expr.Append(';');
                AppendNumber(row.Id); _expr.Append(',');
                AppendNumber(row.Type); _expr.Append(',');
                AppendNumber(row.State); _expr.Append(',');
                AppendNumber(row.Amount); _expr.Append(',');
                AppendNumber(row.Input); _expr.Append(',');
                AppendNumber(row.Input2); _expr.Append(',');
                AppendNumber(row.Output); _expr.Append(',');
                AppendNumber(row.CraftEndTick); _expr.Append(',');
                AppendNumber(row.ProductionEndTick); _expr.Append(',');
                AppendNumber(row.UpgradeEndTick); _expr.Append(',');
                AppendNumber(row.MachineRecipe); _expr.Append(',');
                // Booleans travel as 1 and 0 inside the packed text, not as true/false.
                _expr.Append(row.MachineEnabled ? '1' : '0'); _expr.Append(',');
                _expr.Append(row.Powered ? '1' : '0'); _expr.Append(',');
                AppendNumber(row.StallCode);
            }
            _expr.Append('"');
            // The packed string counts as the first argument, so Arg(nowMs) is preceded by a
            // comma.
            _argCount = 1;
            Arg(nowMs);
            ReadMachineStates(Text(End()), into);
        }

        /// <summary>Machine rows already packed (id,type,state,...;...): the caller
        /// owns the fields, so no second row table is needed beside its own.</summary>
        public void MachineStatesPacked(string packedRows, double nowMs, List<MachineState> into) =>
            ReadMachineStates(Text(Begin("machineStates").Arg(packedRows ?? "").Arg(nowMs).End()), into);

        private static void ReadMachineStates(string raw, List<MachineState> into)
        {
            // Each reply row is id, status, need, need item, severity, in that order.
            var r = new FieldReader(raw);
            into.Clear();
            while (r.NextRow())
                into.Add(new MachineState
                {
                    Id = r.Int(), Status = (MachineStatus)r.Int(),
                    Need = (NeedCode)r.Int(), NeedItem = r.Int(), Severity = (NeedSeverity)r.Int(),
                });
        }

        // MARK: - Wire

        private static void ReadSlots(ref FieldReader r, List<RowSlot> into)
        {
            into.Clear();
            while (r.NextRow())
                into.Add(new RowSlot { X = r.Int(), Y = r.Int(), Verdict = (PlacementVerdict)r.Int() });
        }

        private readonly StringBuilder _expr = new StringBuilder(256);
        private int _argCount;

        private RulesClient Begin(string entry)
        {
            // One builder serves every call. An expression must be finished by End before the next
            // Begin, and calls from several threads at once would mix their text.
            _expr.Clear();
            _expr.Append(Prefix).Append(entry).Append('(');
            _argCount = 0;
            return this;
        }

        private RulesClient Arg(double value)
        {
            Comma();
            AppendNumber(value);
            return this;
        }

        private RulesClient Arg(bool value)
        {
            Comma();
            _expr.Append(value ? "true" : "false");
            return this;
        }

        private RulesClient Arg(string value)
        {
            Comma();
            AppendString(value);
            return this;
        }

        private void Comma()
        {
            // A comma precedes every argument but the first.
            if (_argCount++ > 0) _expr.Append(',');
        }

        private string End()
        {
            _expr.Append(')');
            return _expr.ToString();
        }

        /// <summary>
        /// Worked values: 42.0 writes 42, -0.0 writes 0, 2.5 writes 2.5. Below 1e15 the long cast
        /// is exact. From 1e15 up the "R" form is used, e.g. 1E+15, which is still a numeric
        /// literal to the engine.
        /// </summary>
        private void AppendNumber(double value)
        {
            // A NaN in an expression would be read as something the host invented.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentException("rules client: a number argument is not finite");
            // Integers print as integers: the host's intOf reads the wire as an integer.
            if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
                _expr.Append(((long)value).ToString(CultureInfo.InvariantCulture));
            else
                _expr.Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        // Strings are escaped rather than trusted: a quote or a backslash in one would
        // otherwise end the engine-expression string and run the rest as code.
        private void AppendString(string value)
        {
            // U+2028 and U+2029 are escaped too, because older script engines end a string literal
            // at them.
            _expr.Append('"');
            foreach (char c in value)
            {
                if (c == '"') _expr.Append("\\\"");
                else if (c == '\\') _expr.Append("\\\\");
                else if (c == '\n') _expr.Append("\\n");
                else if (c == '\r') _expr.Append("\\r");
                else if (c == '\t') _expr.Append("\\t");
                else if (c < 0x20 || c == '\u2028' || c == '\u2029')
                    _expr.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else _expr.Append(c);
            }
            _expr.Append('"');
        }

        private string Text(string expression)
        {
            // Wrapping in String(...) returns any answer as text, a number or undefined included.
            // A null result is recorded as an empty string.
            LastRaw = _js.EvalString("String(" + expression + ")") ?? "";
            return LastRaw;
        }

        private double Number(string expression)
        {
            double value = _js.EvalNumber(expression);
            // LastRaw holds the number in round-trip form, the same form used when numbers are
            // written to the engine.
            LastRaw = value.ToString("R", CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>A void entry point is executed as a statement; its recorded answer is empty.</summary>
        private void Void(string expression)
        {
            // LastRaw is cleared so it never shows the previous call's answer.
            _js.Execute(expression + ";", "rules-client");
            LastRaw = "";
        }

        /// <summary>
        /// Reads the flat grammar the client encoder writes: sections separated by <c>|</c>,
        /// rows by <c>;</c>, fields by <c>,</c>. Values are integers or decimal numbers,
        /// parsed with the invariant culture.
        /// </summary>
        private struct FieldReader
        {
            private readonly string _s;
            private int _i;
            private bool _rowStarted;

            public FieldReader(string s)
            {
                _s = s ?? "";
                _i = 0;
                _rowStarted = false;
            }

            /// <summary>Abandons the rest of the current section.</summary>
            public void Section()
            {
                while (_i < _s.Length && _s[_i] != '|') _i++;
                // The '|' itself is consumed, so reading resumes at the start of the next section.
                if (_i < _s.Length) _i++;
                _rowStarted = false;
            }

            /// <summary>Positions on the next row of the current section; fields are then
            /// read with <see cref="Int"/> until the next call.</summary>
            public bool NextRow()
            {
                // On every call after the first in a section, the unread fields of the current row
                // are skipped up to the next ';'.
                if (_rowStarted)
                {
                    while (_i < _s.Length && _s[_i] != ';' && _s[_i] != '|') _i++;
                    // Stops at '|' without consuming it, so Section must be called to move on.
                    if (_i >= _s.Length || _s[_i] == '|') return false;
                    _i++;
                }
                _rowStarted = true;
                // An empty reply or an empty section yields no rows.
                return _i < _s.Length && _s[_i] != '|';
            }

            /// <summary>
            /// Math.Round defaults to banker's rounding: 2.5 reads as 2, 3.5 as 4.
            /// </summary>
            public int Int() => (int)Math.Round(Double());

            public double Double()
            {
                int start = _i;
                while (_i < _s.Length && _s[_i] != ',' && _s[_i] != ';' && _s[_i] != '|') _i++;
                // An empty field throws FormatException. This happens with ",," in a row, or when
                // more fields are read than the row holds.
                double value = double.Parse(_s.AsSpan(start, _i - start), NumberStyles.Float | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture);
                // Only a ',' is consumed. A ';' or '|' is left for NextRow and Section.
                if (_i < _s.Length && _s[_i] == ',') _i++;
                return value;
            }
        }
    }
}
