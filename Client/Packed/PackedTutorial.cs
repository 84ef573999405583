/*
 * Builds a tutorial snapshot from a JSON object. TutorialView.Parse walks the top-level keys and
 * fills scalar fields, string lists, counters, markers, an optional focus point and the set of
 * allowed structure types. Marker objects are read by TutorialMarker.Read and counters by
 * ReadCounter, both on the same JsonReader, so the cursor moves through the nested values in one
 * pass. Unknown keys are skipped. The finished view answers whether an acknowledgement is
 * requested or already given and whether a structure type is allowed, and each marker reports a
 * rectangle for drawing.
 */
using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    /// <summary>
    /// One highlighted spot, ring, entity or ghost structure; when their keys are absent, size and
    /// radius default to 1 and the label to empty.
    /// </summary>
    public sealed class TutorialMarker
    {
        public TutorialMarkerKind Kind;
        public double X;
        public double Y;
        public double W = 1;
        public double H = 1;
        /// <summary>
        /// Tells an absent structureType apart from a read value of 0; Rect uses the footprint only
        /// when it is set.
        /// </summary>
        public bool HasStructureType;
        public int StructureType;
        public double Rot;
        public double Radius = 1;
        public string Label = "";

        /// <summary>
        /// Tells an absent entityId apart from a read value of 0.
        /// </summary>
        public bool HasEntityId;

        public int EntityId;

        /// <summary>
        /// True only for the eight listed labels; any other label, including the empty default, is
        /// not a warning.
        /// </summary>
        public bool Warn
        {
            get
            {
                switch (Label)
                {
                    case "wrongWay":
                    case "noPower":
                    case "noDepot":
                    case "depotEmpty":
                    case "noAmmo":
                    case "brownout":
                    case "beamWaits":
                    case "repair":
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Produces centre and size in grid units. Ghosts with a structure type use the TypeTables
        /// footprint, spots cover one cell, and every other case passes X, Y, W and H through.
        /// </summary>
        public void Rect(out float cx, out float cz, out float w, out float h)
        {
            if (Kind == TutorialMarkerKind.Ghost && HasStructureType)
            {
                TypeTables.FootprintRect(StructureType, (int)X, (int)Y, (int)Rot,
                    out int minX, out int maxX, out int minY, out int maxY);
                // The max values are inclusive cell indices, hence the +1: cells 4..6 give centre
                // 5.5 and width 3.
                cx = (minX + maxX + 1) * 0.5f;
                cz = (minY + maxY + 1) * 0.5f;
                w = maxX - minX + 1;
                h = maxY - minY + 1;
                return;
            }
            if (Kind == TutorialMarkerKind.Spot)
            {
                // X and Y name a cell, so cell (3,7) is centred at (3.5,7.5) with size 1.
                cx = (float)X + 0.5f;
                cz = (float)Y + 0.5f;
                w = 1;
                h = 1;
                return;
            }
            // A ghost without a structure type also reaches this point and uses its raw fields.
            cx = (float)X;
            cz = (float)Y;
            w = (float)W;
            h = (float)H;
        }

        /// <summary>
        /// Reads one marker object at the reader's position; if the value is not an object, every
        /// field keeps its default.
        /// </summary>
        internal void Read(JsonReader r)
        {
            if (!r.BeginObject())
                return;
            while (r.NextKey())
            {
                // A null or unrecognised kind string becomes Spot through KindOf.
                if (r.KeyIs("kind")) Kind = KindOf(r.ReadString(null));
                else if (r.KeyIs("x")) X = r.ReadNumber();
                else if (r.KeyIs("y")) Y = r.ReadNumber();
                else if (r.KeyIs("w")) W = r.ReadNumber();
                else if (r.KeyIs("h")) H = r.ReadNumber();
                else if (r.KeyIs("radius")) Radius = r.ReadNumber();
                else if (r.KeyIs("structureType"))
                {
                    HasStructureType = true;
                    StructureType = (int)r.ReadNumber();
                }
                else if (r.KeyIs("rot")) Rot = r.ReadNumber();
                else if (r.KeyIs("label")) Label = r.ReadString(null) ?? "";
                else if (r.KeyIs("entityId"))
                {
                    HasEntityId = true;
                    EntityId = (int)r.ReadNumber();
                }
                else r.Skip();
            }
        }

        private static TutorialMarkerKind KindOf(string kind)
        {
            switch (kind)
            {
                case "entity": return TutorialMarkerKind.Entity;
                case "ring": return TutorialMarkerKind.Ring;
                case "ghost": return TutorialMarkerKind.Ghost;
                default: return TutorialMarkerKind.Spot;
            }
        }
    }
    /// <summary>
    /// Progress toward one tutorial goal, compared against its target by Done.
    /// </summary>
    public struct TutorialCounter
    {
        public string Id;
        public double Value;
        public double Target;
        /// <summary>
        /// With a nonzero target it is done once Value reaches it, so value 3 with target 5 is not
        /// done. With target 0 it is done only when Value is exactly 0.
        /// </summary>
        public bool Done => Target != 0 ? Value >= Target : Value == 0;
    }

    public sealed class TutorialView
    {
        public string Chapter = "";
        public string PlayerId = "";
        public string PartnerId = "";
        public int StepIndex;
        public int StepCount;
        public string StepId = "";
        public string Section = "";
        public int SectionIndex;
        public int SectionCount;
        /// <summary>
        /// Ack lists events the step asks for, queried by Asks; Acks lists those already received,
        /// queried by Acked.
        /// </summary>
        public readonly List<string> Sections = new List<string>();
        public readonly List<string> Ack = new List<string>();
        public readonly List<string> Acks = new List<string>();
        public readonly List<TutorialCounter> Counters = new List<TutorialCounter>();
        public readonly List<TutorialMarker> Markers = new List<TutorialMarker>();
        /// <summary>
        /// Structure types the step permits, filled from the allowed array and queried by Allows.
        /// </summary>
        public readonly HashSet<int> Allowed = new HashSet<int>();
        public bool HasFocus;
        public double FocusX;
        public double FocusY;
        public bool Complete;

        public bool Asks(string ackEvent) => Ack.Contains(ackEvent);

        public bool Acked(string ackEvent) => Acks.Contains(ackEvent);

        public bool Allows(int structureType) => Allowed.Contains(structureType);

        /// <summary>
        /// Returns null for an empty string, a root that is not an object, or when End reports
        /// failure; keys that are absent leave their defaults.
        /// </summary>
        public static TutorialView Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            TutorialView view = new TutorialView();
            JsonReader r = PackedJson.Begin(json);
            if (!r.BeginObject())
                return null;
            // Scratch list that receives the allowed numbers before they are copied into the set.
            List<double> values = new List<double>();
            while (r.NextKey())
            {
                if (r.KeyIs("chapter")) view.Chapter = r.ReadString(null) ?? "";
                else if (r.KeyIs("playerId")) view.PlayerId = r.ReadString(null) ?? "";
                else if (r.KeyIs("partnerId")) view.PartnerId = r.ReadString(null) ?? "";
                else if (r.KeyIs("stepIndex")) view.StepIndex = (int)r.ReadNumber();
                else if (r.KeyIs("stepCount")) view.StepCount = (int)r.ReadNumber();
                else if (r.KeyIs("stepId")) view.StepId = r.ReadString(null) ?? "";
                else if (r.KeyIs("section")) view.Section = r.ReadString(null) ?? "";
                else if (r.KeyIs("sectionIndex")) view.SectionIndex = (int)r.ReadNumber();
                else if (r.KeyIs("sectionCount")) view.SectionCount = (int)r.ReadNumber();
                else if (r.KeyIs("sections")) PackedJson.ReadStrings(r, view.Sections);
                else if (r.KeyIs("ack")) PackedJson.ReadStrings(r, view.Ack);
                else if (r.KeyIs("acks")) PackedJson.ReadStrings(r, view.Acks);
                else if (r.KeyIs("counters"))
                {
                    // A non-array value breaks out of the key loop, leaving later keys unread; the
                    // End check below then settles the result.
                    if (!r.BeginArray())
                        break;
                    while (r.NextItem())
                        view.Counters.Add(ReadCounter(r));
                }
                else if (r.KeyIs("markers"))
                {
                    if (!r.BeginArray())
                        break;
                    while (r.NextItem())
                    {
                        TutorialMarker m = new TutorialMarker();
                        m.Read(r);
                        view.Markers.Add(m);
                    }
                }
                else if (r.KeyIs("focus"))
                {
                    // A null focus leaves HasFocus false. An object sets it even when x or y is
                    // missing, and a missing one stays 0.
                    if (!r.ReadNull())
                    {
                        if (!r.BeginObject())
                            break;
                        view.HasFocus = true;
                        while (r.NextKey())
                        {
                            if (r.KeyIs("x")) view.FocusX = r.ReadNumber();
                            else if (r.KeyIs("y")) view.FocusY = r.ReadNumber();
                            else r.Skip();
                        }
                    }
                }
                else if (r.KeyIs("allowed"))
                {
                    // Each number is truncated to int, so 3.9 becomes type 3; duplicates collapse
                    // in the set.
                    r.ReadNumbers(values);
                    for (int i = 0; i < values.Count; i++)
                        view.Allowed.Add((int)values[i]);
                }
                else if (r.KeyIs("complete")) view.Complete = r.ReadBool();
                else r.Skip();
            }
            // Trailing or malformed input discards the whole view instead of returning a partial
            // one.
            if (!r.End())
                return null;
            return view;
        }

        private static TutorialCounter ReadCounter(JsonReader r)
        {
            // Id starts empty rather than null. A non-object item returns this counter with Value
            // and Target 0, which Done reports as done.
            TutorialCounter counter = new TutorialCounter { Id = "" };
            if (!r.BeginObject())
                return counter;
            while (r.NextKey())
            {
                if (r.KeyIs("id")) counter.Id = r.ReadString(null) ?? "";
                else if (r.KeyIs("value")) counter.Value = r.ReadNumber();
                else if (r.KeyIs("target")) counter.Target = r.ReadNumber();
                else r.Skip();
            }
            return counter;
        }
    }
}
