/*
 * Registers four wave fixtures and holds the helpers that build their data. BuildState turns a
 * state slug into a WaveSlice plus an HQ fraction and sandbox flag, commits them to the HUD store
 * through Commit and syncs the bridge's wave clock, so the wave group and the wave console read
 * identical slices for the same slug. The notice fixture builds its own slices with the same
 * helpers, and the minimap fixture fills its feed with a synthetic map. Each panel is mounted on
 * the context from EconomyFixtures.On, framed in Build and again in AfterLayout once sizes are
 * measured, then Check asserts state-specific facts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>Registers its fixtures at assembly load, wherever the assembly is loaded from.</summary>
    public static class WaveFixtures
    {
        /// <summary>
        /// Re-registering a name replaces its factory, so running this again does not duplicate the
        /// four fixtures.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GalleryFixtures.Register("wave-group", delegate { return new WaveGroupFixture(); });
            GalleryFixtures.Register("wave-console", delegate { return new WaveConsoleFixture(); });
            GalleryFixtures.Register("wave-notice", delegate { return new WaveNoticeFixture(); });
            GalleryFixtures.Register("wave-minimap", delegate { return new MinimapFixture(); });
        }

        internal static WaveSlice Wave(string phase, int waveNumber, int faction = 0)
        {
            // The nested initializer sets Known on the Match the new slice already holds rather
            // than assigning a new object.
            return new WaveSlice { Phase = phase, WaveNumber = waveNumber, Faction = faction, Match = { Known = true } };
        }

        /// <summary>Commits the wave slice the group and the console read, with the HQ and debug it reads beside.</summary>
        internal static void Commit(GalleryStage stage, WaveSlice wave, float hqFraction, bool sandbox)
        {
            HudStore store = stage.Context.Store;
            store.Wave.Commit(wave);
            // HP is 5000 times the fraction, so 0.55 gives 2750.
            store.Hq.Commit(new HqSlice { Fraction = hqFraction, Hp = 5000f * hqFraction });
            store.Debug.Commit(new DebugSlice { Active = sandbox });
            // Fresh Intel and Notice slices replace whatever the store held, so a caller that
            // wants intel or a notice must commit it after this call.
            store.Intel.Commit(new IntelSlice());
            store.Notice.Commit(new NoticeSlice());
        }

        internal static void Threat(WaveSlice wave, float north, float east, float south, float west, params int[] inbound)
        {
            // Corridor indexes run north, east, south, west; CorridorThreat must hold at least
            // four entries.
            wave.CorridorThreat[0] = north;
            wave.CorridorThreat[1] = east;
            wave.CorridorThreat[2] = south;
            wave.CorridorThreat[3] = west;
            // With no inbound arguments the params array is empty and no edges are added, as in
            // the lull state.
            wave.InboundEdges.AddRange(inbound);
        }

        /// <summary>One committed situation per state slug, both surfaces reading the same slices.</summary>
        internal static void BuildState(GalleryStage stage, string state)
        {
            WaveClock clock = stage.Context.Bridge.WaveClock;
            double nowMs = stage.Context.Clock.NowMs;
            WaveSlice wave;
            float hq = 1f;
            bool sandbox = false;
            switch (state)
            {
                // The default branch serves "between" and any unrecognised slug: wave 4 between
                // waves, air waves 5 and 7 listed, and the wave deadline synced at 84 against the
                // current clock time.
                default:
                    wave = Wave("betweenWaves", 4, 0);
                    wave.AirWaves.Add(5);
                    wave.AirWaves.Add(7);
                    clock.SyncWaveDeadline(84.0, nowMs);
                    break;
                // on-field, defeated and sandbox make no SyncWaveDeadline call.
                case "on-field":
                    wave = Wave("active", 6, 1);
                    wave.EnemiesAlive = 148;
                    wave.SubWaveIndex = 1;
                    wave.SubWaveCount = 3;
                    Threat(wave, 0.82f, 0.38f, 0f, 0f, 0, 1);
                    hq = 0.55f;
                    break;
                case "lull":
                    wave = Wave("lull", 6, 1);
                    wave.SubWaveIndex = 1;
                    wave.SubWaveCount = 3;
                    Threat(wave, 0.10f, 0f, 0f, 0f);
                    hq = 0.20f;
                    clock.SyncWaveDeadline(23.0, nowMs);
                    break;
                case "defeated":
                    wave = Wave("active", 9, 1);
                    wave.Defeated = true;
                    Threat(wave, 1f, 1f, 0.6f, 0.2f, 2);
                    hq = 0f;
                    break;
                case "sandbox":
                    wave = Wave("betweenWaves", 3, 0);
                    sandbox = true;
                    break;
            }
            // Commit runs before the intel block below, because Commit resets Intel to an empty
            // slice.
            Commit(stage, wave, hq, sandbox);

            if (state == "between")
            {
                IntelSlice intel = new IntelSlice();
                intel.Lines.Add(new IntelLine { Radar = true, WaveNumber = 5, Edges = "North & East",
                    Composition = "Weave · 40 Runners, 12 Brutes, up to Mk3" });
                intel.Lines.Add(new IntelLine { Radar = false, WaveNumber = 5, Edges = "South" });
                stage.Context.Store.Intel.Commit(intel);
                // The intel deadline for wave 5 uses the same 84 as the wave deadline set for this
                // state.
                clock.SyncIntelDeadline(WaveClock.Slot(true, 5), 84.0, nowMs);
            }
        }
    }

    /// <summary>The wave group mounted beside the topbar in every wave state.</summary>
    internal sealed class WaveGroupFixture : GalleryFixture
    {
        public override string Name { get { return "wave-group"; } }
        public override string[] States { get { return new[] { "between", "on-field", "lull", "defeated", "sandbox" }; } }

        private TopbarPanel topbar;
        private WaveGroupPanel group;

        public override void Build(GalleryStage stage, string state)
        {
            EconomyFixtures.Economy(stage.Context.Bridge, 2, false, false);
            // Only on-field sets the wave-open flag; Cleanup clears it so the next fixture starts
            // with it off.
            stage.Context.Ui.WaveOpen = state == "on-field";
            WaveFixtures.BuildState(stage, state);

            HudContext context = EconomyFixtures.On(stage);
            // The topbar is mounted before the group, and Check expects the group's element to
            // have a parent afterwards.
            topbar = new TopbarPanel();
            topbar.Mount(context);
            group = new WaveGroupPanel();
            group.Mount(context);
            topbar.Frame(0f);
            group.Frame(0f);

            stage.Cleanup = delegate { stage.Context.Ui.WaveOpen = false; };
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // Only the group is framed again after layout; the topbar keeps its Build-time frame.
            group.Frame(0f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            if (group.Group.parent == null)
                report.Fail("wave group is not in the topbar slot");
        }
    }

    /// <summary>The wave console open in every wave state; its height must not change, and Call Wave shows only between waves.</summary>
    internal sealed class WaveConsoleFixture : GalleryFixture
    {
        public override string Name { get { return "wave-console"; } }
        public override string[] States { get { return new[] { "between", "on-field", "lull", "defeated", "sandbox" }; } }

        private WaveConsolePanel panel;
        /// <summary>
        /// NaN marks that no reference height is recorded yet; being an instance field, it carries
        /// across states only while the same instance builds them.
        /// </summary>
        private float firstHeight = float.NaN;

        public override void Build(GalleryStage stage, string state)
        {
            stage.Context.Ui.WaveOpen = true;
            WaveFixtures.BuildState(stage, state);

            panel = new WaveConsolePanel();
            panel.Mount(EconomyFixtures.On(stage));
            panel.Frame(0f);

            stage.Cleanup = delegate { stage.Context.Ui.WaveOpen = false; };
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            panel.Frame(0f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            float laid = panel.Root.layout.height;
            // The first state with a positive height sets the reference; later states fail if they
            // differ by more than half a unit, so 212 then 212.3 passes and 213 fails. A NaN or
            // zero height fails without touching the reference.
            if (float.IsNaN(laid) || laid <= 0f)
                report.Fail("wave console has no height");
            else if (float.IsNaN(firstHeight))
                firstHeight = laid;
            else if (System.Math.Abs(laid - firstHeight) > 0.5f)
                report.Fail("wave console height " + laid + " differs from " + firstHeight);

            VisualElement call = panel.Root.Q("call-wave-button");
            // The button counts as shown unless its display is None, and it must be shown exactly
            // in the "between" state.
            bool shown = call.resolvedStyle.display != DisplayStyle.None;
            if (shown != (state == "between"))
                report.Fail("Call Wave Early shown " + shown + " in state " + state);
        }
    }

    /// <summary>
    /// The wave notice card in its compositions. /entry/ commits no notice; /start/ and /boss/ carry intel
    /// in sandbox, /final/ is the final preparation and /air/ announces an air wave.
    /// </summary>
    internal sealed class WaveNoticeFixture : GalleryFixture
    {
        public override string Name { get { return "wave-notice"; } }
        public override string[] States { get { return new[] { "entry", "start", "boss", "final", "air" }; } }

        private WaveNoticePanel panel;

        public override void Build(GalleryStage stage, string state)
        {
            WaveSlice wave;
            NoticeSlice notices = new NoticeSlice();
            NoticeIntel intel = new NoticeIntel();
            bool sandbox = false;
            // "entry" falls to the default wave 2 between waves and later commits no notice.
            switch (state)
            {
                case "start":
                    wave = WaveFixtures.Wave("active", 4, 0);
                    intel.Composition = "40 Runners, 12 Brutes";
                    // This sandbox flag reaches only BuildNotice; Commit below is passed false, so
                    // the store's debug slice stays inactive.
                    sandbox = true;
                    break;
                case "boss":
                    wave = WaveFixtures.Wave("active", 8, 1);
                    intel.Theme = "Iron March";
                    sandbox = true;
                    break;
                case "final":
                    wave = WaveFixtures.Wave("betweenWaves", 15, 1);
                    wave.Match.FinalPreparation = true;
                    break;
                case "air":
                    wave = WaveFixtures.Wave("betweenWaves", 4, 0);
                    wave.AirWaves.Add(5);
                    break;
                default:
                    wave = WaveFixtures.Wave("betweenWaves", 2, 0);
                    break;
            }
            // Commit resets the notice slice, so the notice below is committed after it.
            WaveFixtures.Commit(stage, wave, 1f, false);

            if (state != "entry")
            {
                // Between-waves states (final, air) build a Next notice; active ones (start, boss)
                // build a Start notice.
                WaveNoticeKind kind = wave.Phase == "betweenWaves" ? WaveNoticeKind.Next : WaveNoticeKind.Start;
                HudWave.BuildNotice(notices.Current, kind, wave, sandbox, intel, 7);
                notices.HasCurrent = true;
                stage.Context.Store.Notice.Commit(notices);
            }

            panel = new WaveNoticePanel();
            panel.Instant = true;
            panel.Mount(EconomyFixtures.On(stage));
            panel.Frame(0f);
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            panel.Frame(0f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            // Visibility is required in every state, entry included.
            if (!panel.Visible)
                report.Fail("notice not shown");
            bool large = panel.Card.ClassListContains("large");
            // The card must carry "large" exactly for boss, final and air, and must lack it for
            // start and entry.
            if (large != (state == "boss" || state == "final" || state == "air"))
                report.Fail("notice size wrong: large " + large);
        }
    }

    /// <summary>
    /// The minimap without a map, and with a filled feed in its plain and turned compositions,
    /// its clock pinned and its live feed off.
    /// </summary>
    internal sealed class MinimapFixture : GalleryFixture
    {
        public override string Name { get { return "wave-minimap"; } }
        public override string[] States { get { return new[] { "no-map", "base", "turned" }; } }

        private MinimapPanel panel;

        public override void Build(GalleryStage stage, string state)
        {
            WaveSlice wave = WaveFixtures.Wave("active", 6, 0);
            WaveFixtures.Threat(wave, 0.9f, 0.3f, 0f, 0f, 0, 1);
            WaveFixtures.Commit(stage, wave, 1f, false);

            panel = new MinimapPanel();
            // The live feed is turned off and the clock pinned to 1650 before mounting, so only
            // Fill's data is drawn and ping ages are fixed: the pings pushed at 1000 and 1500 are
            // 650 and 150 old.
            panel.LiveFeed = false;
            panel.NowOverride = delegate { return 1650.0; };
            panel.Mount(EconomyFixtures.On(stage));
            // no-map mounts the panel with its feed left unfilled.
            if (state != "no-map")
                Fill(panel.Feed, state == "turned");
            panel.Frame(0f);
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            panel.Frame(0f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            // Only filled states must emit vertices; no-map passes with an empty canvas.
            if (state != "no-map" && panel.Canvas.LastVertexCount == 0)
                report.Fail("minimap drew nothing");
        }

        private static void Fill(MinimapFeed feed, bool turned)
        {
            // A 512-cell map: land masses in three corners and a base disc.
            byte[] cells = new byte[512 * 512];
            byte[] belonging = new byte[512 * 512];
            for (int z = 0; z < 512; z++)
                for (int x = 0; x < 512; x++)
                {
                    // Row-major layout: cell (x, z) sits at z*512+x, so (10, 2) is index 1034.
                    int idx = z * 512 + x;
                    if ((x < 150 && z < 90) || (x > 380 && z > 400) || (x > 420 && z < 160))
                        cells[idx] = 1;
                    int ox = x - 120, oz = z - 380;
                    // The belonging disc has radius 40 about (120, 380): (150, 400) gives
                    // 900+400=1300, below 1600, so it is inside.
                    if (ox * ox + oz * oz < 40 * 40)
                        belonging[idx] = 1;
                }
            feed.MapSize = 512;
            feed.Terrain = MinimapFeed.BuildTerrainMask(cells, 512, 128, belonging);
            feed.HqKnown = true;
            // The HQ sits at the map centre, 256, 256, which the structures and the viewport below
            // also centre on.
            feed.HqX = 256f;
            feed.HqY = 256f;

            // Structures spiralling about the HQ, cycling through the shape classes.
            int[] shapes = new[] { -1, 2, 3, 1, -1, 4 };
            for (int shot = 0; shot < 60; shot++)
            {
                float angle = shot * 0.7f;
                // The radius cycles every 12 shots from 6 to 30.2 in steps of 2.2 while the angle
                // advances 0.7 radians per shot; shot 13 sits at radius 8.2 and angle 9.1 with
                // shapes[1] = 2, since shapes repeat every 6 shots.
                float radius = 6f + (shot % 12) * 2.2f;
                feed.PushStructure(256f + Mathf.Cos(angle) * radius, 256f + Mathf.Sin(angle) * radius,
                    shapes[shot % shapes.Length]);
            }
            // Forty hostiles in a 10-by-4 grid from (240, 60), 4 apart across and 6 down, reaching
            // (276, 78).
            for (int drone = 0; drone < 40; drone++)
                feed.PushHostile(240f + (drone % 10) * 4, 60f + (drone / 10) * 6);
            // The committed squads on the field.
            for (int squad = 0; squad < 8; squad++)
                feed.PushHostile(266f + (squad % 4) * 4, 244f + (squad / 4) * 5);
            // Twelve blips in three rows of four, stepping left from x 450 to 432 and down from y
            // 250 to 264.
            for (int corpse = 0; corpse < 12; corpse++)
                feed.PushBlip(450f - (corpse % 4) * 6, 250f + (corpse / 4) * 7);

            feed.PushPing(300f, 200f, 1, 1000.0);
            feed.PushPing(230f, 290f, 2, 1500.0);

            // A 44×40 view rectangle about the centre, turned a quarter or three quarters of a half-turn.
            float turn = turned ? (float)(System.Math.PI * 3.0 / 4.0) : (float)(System.Math.PI / 4.0);
            // Offsets of plus or minus 44 and 40 from the centre, as x,y pairs in corner order.
            float[] half = new[] { -44f, -40f, 44f, -40f, 44f, 40f, -44f, 40f };
            float[] corners = new float[8];
            for (int corner = 0; corner < 4; corner++)
            {
                // A standard rotation by turn, shifted to 256: at a quarter of a half-turn the
                // corner (44, -40) lands near (315.4, 258.8).
                corners[corner * 2] = 256f + half[corner * 2] * Mathf.Cos(turn) - half[corner * 2 + 1] * Mathf.Sin(turn);
                corners[corner * 2 + 1] = 256f + half[corner * 2] * Mathf.Sin(turn) + half[corner * 2 + 1] * Mathf.Cos(turn);
            }
            // The eight floats reach SetViewport as four interleaved x,y corners.
            feed.SetViewport(corners);
        }
    }
}
