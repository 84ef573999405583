using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>What a fixture builds into: a root the harness already sized, and a place to undo everything.</summary>
    public sealed class GalleryStage
    {
        /// <summary>
        /// The harness sizes the root before Build.
        /// </summary>
        public VisualElement Root;
        public HudContext Context;
        /// <summary>Restores any shared state the fixture touched, run before the next fixture.</summary>
        public Action Cleanup;
    }

    /// <summary>
    /// One fixture per game-native surface. A fixture names its states and builds one of them per
    /// call to `Build`; the harness then lays it out, polls it and checks it.
    /// </summary>
    public abstract class GalleryFixture
    {
        /// <summary>
        /// Name is the key used to order fixtures and is written into each case report.
        /// </summary>
        public abstract string Name { get; }
        public abstract string[] States { get; }

        public abstract void Build(GalleryStage stage, string state);

        /// <summary>True when the fixture renders over a scene image (it declares it; the backdrop is named in the report).</summary>
        public virtual bool Translucent { get { return false; } }

        /// <summary>The HUD's UI scale for the given state.</summary>
        public virtual float UiScale(string state) { return 1f; }

        /// <summary>
        /// Runs once the stage is **laid out**, before anything is polled. `Build` runs against an
        /// unmeasured surface, so anything that places itself absolutely places itself again here.
        /// </summary>
        public virtual void AfterLayout(GalleryStage stage, string state) { }

        /// <summary>Evidence beyond pixels and contrast: a fixture's states must *differ*, not all paint the same.</summary>
        public virtual void Check(GalleryStage stage, string state, GalleryCaseReport report) { }
    }

    /// <summary>
    /// Every fixture a build wants evidence for, registered explicitly by name.
    /// </summary>
    public static class GalleryFixtures
    {
        /// <summary>
        /// The two lists are kept parallel: Names[i] belongs to Factories[i], and they grow
        /// together.
        /// </summary>
        private static readonly List<Func<GalleryFixture>> Factories = new List<Func<GalleryFixture>>();
        private static readonly List<string> Names = new List<string>();

        public static void Register(string name, Func<GalleryFixture> factory)
        {
            // Names are matched with ordinal string equality.
            int index = Names.IndexOf(name);
            if (index >= 0)
            {
                // A re-registration (script reload, test run) replaces rather than appending
                // a second copy that polls and reports twice.
                Factories[index] = factory;
                return;
            }
            Names.Add(name);
            Factories.Add(factory);
        }

        /// <summary>One instance per registered fixture, sorted by name.</summary>
        public static List<GalleryFixture> CreateAll()
        {
            // Every call creates fresh instances, so per-instance fields such as a reference
            // height start over on each run.
            List<GalleryFixture> instances = new List<GalleryFixture>(Factories.Count);
            for (int index = 0; index < Factories.Count; index++)
                instances.Add(Factories[index]());
            // A stable poll order.
            instances.Sort(delegate(GalleryFixture a, GalleryFixture b) { return string.CompareOrdinal(a.Name, b.Name); });
            return instances;
        }
    }

    /// <summary>
    /// The verdict for one rendered (fixture, state): the evidence paths, failures and notes,
    /// and the contrast-qualifying fills.
    /// </summary>
    public sealed class GalleryCaseReport
    {
        public string Fixture;
        public string State;
        /// <summary>
        /// Png stays empty until an image is written.
        /// </summary>
        public string Png = "";
        public GalleryBackdrop Backdrop;
        public float UiScale;
        public bool Rendered;
        public readonly List<string> Failures = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<ContrastEntry> Contrast = new List<ContrastEntry>();

        public void Fail(string message)
        {
            Failures.Add(message);
        }
    }

    /// <summary>The whole run's record, rendered as JSON.</summary>
    public sealed class GalleryReport
    {
        public string Platform = "";
        public int Width;
        public int Height;
        public readonly List<GalleryCaseReport> Cases = new List<GalleryCaseReport>();
        public readonly List<string> Notes = new List<string>();

        public int FailureCount
        {
            get
            {
                // The total is recounted on every read, so it includes failures added after
                // earlier reads.
                int total = 0;
                for (int index = 0; index < Cases.Count; index++)
                    total += Cases[index].Failures.Count;
                return total;
            }
        }

        public bool AnyRendered
        {
            get
            {
                for (int index = 0; index < Cases.Count; index++)
                    if (Cases[index].Rendered)
                        return true;
                return false;
            }
        }

        /// <summary>Hand-rendered JSON.</summary>
        public string ToJson()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder json = new StringBuilder();
            // A null platform is written as a bare null.
            json.Append("{\n  \"platform\": ").Append(Q(Platform));
            json.Append(",\n  \"width\": ").Append(Width).Append(", \"height\": ").Append(Height);
            json.Append(",\n  \"failures\": ").Append(FailureCount);
            json.Append(",\n  \"notes\": [");
            for (int index = 0; index < Notes.Count; index++)
                json.Append(index == 0 ? "" : ", ").Append(Q(Notes[index]));
            json.Append("],\n  \"cases\": [");
            for (int index = 0; index < Cases.Count; index++)
            {
                GalleryCaseReport c = Cases[index];
                // The first element gets a newline and later ones get a comma before the newline,
                // so an empty list renders as [].
                json.Append(index == 0 ? "\n" : ",\n");
                json.Append("    {\"fixture\": ").Append(Q(c.Fixture)).Append(", \"state\": ").Append(Q(c.State));
                json.Append(", \"backdrop\": ").Append(Q(c.Backdrop.ToString()));
                // The invariant culture keeps the decimal point a dot. "0.##" writes 1.5 as 1.5
                // and 1 as 1.
                json.Append(", \"uiScale\": ").Append(c.UiScale.ToString("0.##", inv));
                json.Append(", \"png\": ").Append(Q(c.Png));
                json.Append(", \"rendered\": ").Append(c.Rendered ? "true" : "false");
                json.Append(",\n     \"failures\": [");
                for (int f = 0; f < c.Failures.Count; f++)
                    json.Append(f == 0 ? "" : ", ").Append(Q(c.Failures[f]));
                json.Append("], \"notes\": [");
                for (int n = 0; n < c.Notes.Count; n++)
                    json.Append(n == 0 ? "" : ", ").Append(Q(c.Notes[n]));
                json.Append("],\n     \"contrast\": [");
                for (int e = 0; e < c.Contrast.Count; e++)
                {
                    ContrastEntry entry = c.Contrast[e];
                    json.Append(e == 0 ? "\n" : ",\n");
                    json.Append("       {\"path\": ").Append(Q(entry.Path)).Append(", \"text\": ").Append(Q(entry.Text));
                    // The text colour keeps its alpha, while the worst background is written as
                    // RGB only.
                    json.Append(", \"color\": ").Append(Q("#" + ColorUtility.ToHtmlStringRGBA(entry.TextColor)));
                    json.Append(", \"worstBackground\": ").Append(Q("#" + ColorUtility.ToHtmlStringRGB(entry.WorstBackground)));
                    // The ratio is written with two decimals, for example 4.5 as 4.50.
                    json.Append(", \"ratio\": ").Append(entry.Ratio.ToString("0.00", inv));
                    json.Append(", \"exempt\": ").Append(entry.Exempt ? "true" : "false");
                    json.Append(", \"pass\": ").Append(entry.Pass ? "true" : "false").Append('}');
                }
                json.Append("]}");
            }
            json.Append("\n  ]\n}\n");
            return json.ToString();
        }

        // Quotes a JSON string; `\r` is dropped rather than escaped.
        private static string Q(string s)
        {
            // Null becomes an unquoted JSON null, not an empty string.
            if (s == null)
                return "null";
            StringBuilder o = new StringBuilder(s.Length + 2);
            o.Append('"');
            for (int index = 0; index < s.Length; index++)
            {
                char c = s[index];
                switch (c)
                {
                    case '"': o.Append("\\\""); break;
                    case '\\': o.Append("\\\\"); break;
                    case '\n': o.Append("\\n"); break;
                    case '\r': break;
                    case '\t': o.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            o.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            o.Append(c);
                        break;
                }
            }
            o.Append('"');
            return o.ToString();
        }
    }
}
