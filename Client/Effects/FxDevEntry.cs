/*
 * Runs the dev effect firing as a timed state machine in Frame. It waits for the map and an HQ (20
 * seconds of its own clock at most), picks the cell and optional camera view, and waits the delay.
 * It then fires in one of three modes: once when a trigger file appears, all together with
 * optional repeats, or one at a time with a screenshot each. Init reads every setting from the
 * command line, and nothing runs unless -fx lists at least one entry. AllNames and FireAt offer
 * the nameable effects and one-off firing to other code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Perimeter.Client.Structures;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Development entry behind <c>-fx &lt;names&gt; [x z]</c>: fires the named effects at a cell, by default the
/// HQ's, for eyeballing. <c>-fxView &lt;height&gt;[,&lt;azimuth degrees&gt;]</c> sets the camera; <c>-fxDelay</c> and
/// <c>-fxGap</c> the pauses; <c>-fxShots &lt;dir&gt;</c> fires them one after another and captures each at its
/// <c>name@seconds</c> time; <c>-fxRepeat &lt;s&gt;</c> fires the whole list again at that spacing; <c>-fxWhen
/// &lt;file&gt;</c> fires once that file appears; <c>-stay</c> keeps the app running after the shots.</summary>
public sealed partial class FxDevEntry : IFrameSystem
{
    /// <summary>
    /// Names accepted beyond the burst library's events and effects. AllNames appends them after
    /// the library names.
    /// </summary>
    private static readonly string[] SpecialNames =
    {
        "commander", "scorch", "meteor-scorch", "fireball", "nuke-hq", "nuke-commander",
        "debris-s", "debris-m", "debris-l", "shockwave", "strategic-launch", "nuclear-launch",
        "marks", "work-beams", "repair-stream", "reclaim-stream",
    };

    private readonly List<Entry> entries = new List<Entry>();
    private float delay = 4f, gap = 7f;
    private float viewHeight = -1f;
    private bool active;
    private float clock;
    private float readyAt = -1f;
    private bool hasCell;
    private float cellX, cellZ;
    /// <summary>
    /// Shot mode's position in entries. firedAt stays -1 until the current entry has fired.
    /// </summary>
    private int index;
    private float firedAt = -1f;
    private bool captured;
    /// <summary>
    /// Seconds between full re-fires in the plain mode. A value of 0 fires only once.
    /// </summary>
    private float repeat;
    private float nextRepeat;
    private string shotDir;
    private string whenFile;     // fire when this file appears
    private float whenCheck;
    private float azimuthDeg;
    private bool stay;

    private struct Entry { public string Name; public float CaptureAt; }

    public int Order { get { return 495; } }
    public string Stage { get { return "effects"; } }

    public void Init()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        entries.Clear();
        active = false;
        int at = Array.IndexOf(args, "-fx");
        if (at < 0 || at + 1 >= args.Length)
        {
            return;
        }

        foreach (string token in args[at + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string name = token;
            float captureAt = 0.5f;
            int sep = token.IndexOf('@');
            // An '@' at position 0 is not taken as a separator, so the whole token stays the name.
            if (sep > 0)
            {
                name = token.Substring(0, sep);
                float.TryParse(token.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out captureAt);
            }

            entries.Add(new Entry { Name = name.Trim(), CaptureAt = captureAt });
        }

        // The cell is used only when both arguments after the list parse as numbers, as in -fx
        // blast 40 52.
        if (at + 3 < args.Length && Num(args[at + 2], out cellX) && Num(args[at + 3], out cellZ))
        {
            hasCell = true;
        }

        Float(args, "-fxDelay", ref delay);
        Float(args, "-fxRepeat", ref repeat);
        Float(args, "-fxGap", ref gap);
        int shotFlag = Array.IndexOf(args, "-fxShots");
        if (shotFlag >= 0 && shotFlag + 1 < args.Length)
        {
            shotDir = args[shotFlag + 1];
        }

        int viewAt = Array.IndexOf(args, "-fxView");
        if (viewAt >= 0 && viewAt + 1 < args.Length)
        {
            string[] parts = args[viewAt + 1].Split(',');
            // An unparsable height gives 0. Like the default -1, that leaves the camera where it
            // is.
            Num(parts[0], out viewHeight);
            if (parts.Length > 1)
            {
                Num(parts[1], out azimuthDeg);
            }
        }

        int whenAt = Array.IndexOf(args, "-fxWhen");
        whenFile = whenAt >= 0 && whenAt + 1 < args.Length ? args[whenAt + 1] : null;
        stay = Array.IndexOf(args, "-stay") >= 0;
        active = entries.Count > 0;
        clock = 0f;
        readyAt = -1f;
        index = 0;
        firedAt = -1f;
        Debug.Log("[fx] " + entries.Count + " effect(s) queued" + (shotDir != null ? ", shots to " + shotDir : ""));
    }

    public void Shutdown() { }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale.
    /// </summary>
    private static bool Num(string s, out float v)
    {
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// Leaves value at its default when the flag is missing, has nothing after it, or does not
    /// parse.
    /// </summary>
    private static void Float(string[] a, string flag, ref float value)
    {
        int at = Array.IndexOf(a, flag);
        float v;
        if (at >= 0 && at + 1 < a.Length && Num(a[at + 1], out v))
        {
            value = v;
        }
    }

    public void Frame(float dt)
    {
        if (!active)
        {
            return;
        }

        clock += dt;
        EffectsSystem fxSystem = EffectsSystem.Instance;
        if (fxSystem == null || World.Map == null)
        {
            return;
        }

        // First phase, run until readyAt is set: pick the cell and the view, then start the delay.
        if (readyAt < 0f)
        {
            // Wait for the HQ to appear, or twenty seconds at most.
            if (!HasHq() && clock < 20f)
            {
                return;
            }

            // Example: with the HQ found at 3 s and the default 4 s delay, firing starts at 7 s.
            readyAt = clock + delay;
            if (!hasCell)
            {
                cellX = World.Map.HqX;
                cellZ = World.Map.HqY;
            }
            Debug.Log("[fx] cell " + cellX.ToString(CultureInfo.InvariantCulture) + " "
                + cellZ.ToString(CultureInfo.InvariantCulture));
            if (viewHeight > 0f)
            {
                CameraRig rig = CameraRig.Active;
                if (rig == null)
                {
                    return;
                }

                // Aims at the cell's centre and converts the azimuth to radians.
                rig.SetView(cellX + 0.5f, cellZ + 0.5f, viewHeight, azimuthDeg * Mathf.Deg2Rad);
            }

            return;
        }

        if (clock < readyAt)
        {
            return;
        }

        EffectsContext context = fxSystem.Context;
        if (whenFile != null)
        {
            // Poll for the file four times a second and fire everything once it appears.
            if (firedAt >= 0f || clock < whenCheck)
            {
                return;
            }

            whenCheck = clock + 0.25f;
            if (!File.Exists(whenFile))
            {
                return;
            }

            foreach (Entry entry in entries)
            {
                FireNamed(context, entry.Name);
            }

            firedAt = clock;
            Debug.Log("[fx] fired on " + whenFile);
            return;
        }

        // Without -fxShots, every entry fires together. With -fxRepeat 5 they fire again every 5
        // s; otherwise they fire only once.
        if (shotDir == null)
        {
            if (firedAt < 0f
                || (repeat > 0f && clock >= nextRepeat))
            {
                foreach (Entry entry in entries)
                {
                    FireNamed(context, entry.Name);
                }

                firedAt = clock;
                nextRepeat = clock + repeat;
            }

            return;
        }

        // All shots are taken: stop one second after the last advance, and quit unless -stay was
        // given.
        if (index >= entries.Count)
        {
            if (firedAt >= 0f && clock >= firedAt + 1f)
            {
                active = false;
                Debug.Log("[fx] shots done");
                if (!stay)
                {
                    Application.Quit();
                }
            }

            return;
        }

        Entry current = entries[index];
        // Each entry fires once, and its capture waits until CaptureAt seconds after that frame.
        if (firedAt < 0f)
        {
            FireNamed(context, current.Name);
            firedAt = clock;
            captured = false;
            return;
        }

        if (!captured && clock >= firedAt + current.CaptureAt)
        {
            Directory.CreateDirectory(shotDir);
            string marked = entries.FindAll(e => e.Name == current.Name).Count > 1
                ? current.Name + "-" + current.CaptureAt.ToString(CultureInfo.InvariantCulture) + "s"
                : current.Name;
            string file = Path.Combine(shotDir, marked.Replace(':', '-') + ".png");
            ScreenCapture.CaptureScreenshot(file);
            Debug.Log("[fx] " + current.Name + " at " + current.CaptureAt.ToString("F2", CultureInfo.InvariantCulture)
                + " s -> " + file);
            captured = true;
        }

        // Moves on after the larger of CaptureAt + 0.5 s and gap. With the default gap of 7, a 0.5
        // s capture advances at 7 s and an 8 s capture at 8.5 s. After the last entry, firedAt is
        // set to now for the one-second quit wait.
        if (captured && clock >= firedAt + Mathf.Max(current.CaptureAt + 0.5f, gap))
        {
            index++;
            firedAt = index >= entries.Count ? clock : -1f;
        }
    }

    /// <summary>
    /// Scans every entity for the HQ structure type. It runs on each frame while the first phase
    /// waits.
    /// </summary>
    private static bool HasHq()
    {
        EntityTable entities = World.Entities;
        for (int i = 0; i < entities.Count; i++)
        {
            if (entities[i].Type == (int)StructureType.HQ)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Event names come first, in ordinal order. An effect follows only if it is neither an event
    /// name nor the first item of any event. Then come the special names, then breakup:&lt;type&gt;
    /// for each structure type that has type info and a model rig.
    /// </summary>
    public static List<string> AllNames()
    {
        List<string> names = new List<string>();
        // With no effects system or context running, only the special and breakup names are
        // returned.
        BurstLibrary burst = EffectsSystem.Instance?.Context?.Bursts.Library;
        if (burst != null)
        {
            HashSet<string> incarnations = new HashSet<string>();
            List<string> events = new List<string>(burst.Events.Keys);
            events.Sort(StringComparer.Ordinal);
            foreach (string name in events)
            {
                names.Add(name);
                incarnations.Add(burst.Events[name].Item1);
            }

            List<string> effects = new List<string>(burst.Effects.Keys);
            effects.Sort(StringComparer.Ordinal);
            foreach (string name in effects)
            {
                if (!incarnations.Contains(name) && !burst.Events.ContainsKey(name))
                {
                    names.Add(name);
                }
            }
        }

        names.AddRange(SpecialNames);
        foreach (StructureType type in Enum.GetValues(typeof(StructureType)))
        {
            StructureTypeInfo info = StructureTypes.Get((int)type);
            if (info != null && ModelRigs.Get(info.ModelKey) != null)
            {
                names.Add("breakup:" + type);
            }
        }

        return names;
    }

    public static void FireAt(string name, float x, float z)
    {
        EffectsSystem fxSystem = EffectsSystem.Instance;
        if (fxSystem == null)
        {
            return;
        }

        // A throwaway instance carries just the cell into FireNamed, and its other settings stay
        // at their defaults.
        FxDevEntry host = new FxDevEntry { cellX = x, cellZ = z };
        host.FireNamed(fxSystem.Context, name);
    }

    private static void Launch(bool nuclear, float x, float z)
    {
        // Does nothing when the feed has no free slot.
        if (!CombatFeeds.StrategicLaunches.TryAdd(out int slot))
        {
            return;
        }

        ref CombatEvent launch = ref CombatFeeds.StrategicLaunches.Items[slot];
        // Cleared first, so nothing from the slot's earlier use carries over.
        launch = default(CombatEvent);
        launch.Shooter = 0;
        launch.Type = nuclear ? 53 : 52;
        // Starts 24 units toward -x from the target and flies for 90 ticks. Nuclear uses type 53
        // and radius 8; otherwise it uses 52 and 5.
        launch.FromX = x - 24f;
        launch.FromY = z;
        launch.ToX = x;
        launch.ToY = z;
        launch.FlightTicks = 90;
        launch.Radius = nuclear ? 8 : 5;
    }

    /// <summary>
    /// Lays a test patch around the cell. There are six 0.7-long steps of two tread tracks, at
    /// x-4.3 and x-3.7, and of a tyre track at x+3.7, running from z-3 to z+1.2. Footprints
    /// alternate between x-1 and x-0.5, five impacts lie along z+2 at ground height, and one burn
    /// strip sits near z+3.
    /// </summary>
    private static void Marks(EffectsContext fx, float x, float z)
    {
        GroundMarkPools marks = fx.MarkPools;
        for (int i = 0; i < 6; i++)
        {
            float z4 = z - 3f + i * 0.7f;
            marks.StampSegment(MarkKind.Tread, x - 4.3f, z4, x - 4.3f, z4 + 0.7f, 0.22f, 0.85f);
            marks.StampSegment(MarkKind.Tread, x - 3.7f, z4, x - 3.7f, z4 + 0.7f, 0.22f, 0.85f);
            marks.StampSegment(MarkKind.Tyre, x + 3.7f, z4, x + 3.7f, z4 + 0.7f, 0.20f, 0.85f);
            marks.Footprint(x - 1f + (i % 2) * 0.5f, z - 3f + i * 0.6f, 0f, 0.45f, 0.85f);
        }

        for (int i = 0; i < 5; i++)
        {
            marks.Impact(x + 1.5f + i * 0.4f, GroundSurface.SurfaceHeight(x + 1.5f + i * 0.4f, z + 2f),
                z + 2f, 0.3f, false);
        }

        marks.Burn(x - 2f, z + 3f, x + 2f, z + 3.5f, 0.2f);
    }
}
