/*
 * Draws tutorial guidance markers from TutorialFeed's current view as flat coloured geometry in
 * one triangle batch, rebuilt every Frame. Entity markers get corner brackets, and ghost markers
 * get brackets, a fill and optional port arrows. Ring markers get a ring at their radius, and any
 * other kind gets a spot ring with a repeating sonar ping and a vertical beam. The first-seen time
 * of each marker key, kept in _born, drives a lock-on shrink and a pulsing opacity. Track
 * refreshes those times only when the feed hands over a different view object.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using static Perimeter.Client.Overlays.OverlayDraw;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// In-world tutorial prompts. Every marker kind is laid out flat at the terrain
    /// height plus one constant lift.
    /// </summary>
    public sealed class TutorialMarks : IOverlay
    {
        private const int Accent = 0x4FD4E6;
        private const int Warn = 0xE6A23A;
        private const float Lift = 0.06f, BracketArm = 0.42f, BracketWidth = 0.10f, BracketPad = 0.35f;
        /// <summary>
        /// Brackets start at 1.9 times their final size and shrink to 1 during the lock-on.
        /// </summary>
        private const float BracketOpacity = 0.95f, LockOnFrom = 1.9f;
        private const double LockOnMs = 420.0, PulseMs = 1400.0;
        private const float GhostOpacity = 0.22f, RingWidth = 0.12f, RingOpacity = 0.55f;
        private const float SpotRadius = 0.9f, SpotWidth = 0.09f, SpotOpacity = 0.8f;
        private const double SonarMs = 1600.0;
        private const float SonarFrom = 0.3f, SonarTo = 3.2f, SonarWidth = 0.05f;
        private const float BeamHeight = 4.5f, BeamWidth = 0.18f, BeamOpacity = 0.35f;
        private const int RingSegments = 64;
        private const float ExitOpacity = 0.4f, ArrowOpacity = 0.95f, ArrowTip = 0.42f,
            ArrowHead = 0.05f, ArrowHalf = 0.34f, ShaftTail = 0.40f, ShaftHalf = 0.11f;

        public int Count { get; private set; }
        private MeshBatch _batch;
        private TutorialView _view;

        // --- Marker locks -------------------------------------------------------
        // A marker's key is kind + (entity ID when it has one, else its position) +
        // the structure type + the label. Each key keeps the time it first appeared,
        // which drives its lock-on and pulse.
        private readonly Dictionary<string, double> _born = new Dictionary<string, double>();
        private readonly HashSet<string> _seen = new HashSet<string>();
        private readonly List<string> _drop = new List<string>();

        public void Init()
        {
            _batch = new MeshBatch("TutorialMarks",
                Vertex("TutorialMarks", 3015, false, CullMode.Off, true, 0f, false, false),
                MeshTopology.Triangles);
            _born.Clear();
            _view = null;
        }

        void IOverlay.Frame(in OverlayFrame f) => Frame(in f);

        public void Frame(in OverlayFrame f)
        {
            Count = 0;
            _batch.Begin();
            TutorialView view = TutorialFeed.View;
            // With no active tutorial, no view, a completed view or no map, nothing is drawn. The
            // birth times are cleared so markers lock on afresh next time, and End still runs so
            // the batch is left empty.
            if (!TutorialFeed.Active || view == null || view.Complete || World.Map == null)
            {
                _born.Clear();
                _view = null;
                _batch.End();
                return;
            }
            // Tracking runs only when the view object changes, so a view changed in place keeps
            // its existing birth times.
            if (!ReferenceEquals(view, _view)) { _view = view; Track(view, f.NowMs); }

            Vector3 right = f.CameraRotation * Vector3.right;
            for (int i = 0; i < view.Markers.Count; i++)
            {
                TutorialMarker m = view.Markers[i];
                // A key missing from _born gets age LockOnMs, so it draws already locked on
                // instead of animating.
                double age = _born.TryGetValue(KeyOf(m), out double first) ? f.NowMs - first : LockOnMs;

                // 420 ms ease-out lock-on from 1.9x, plus a slow pulse between
                // 50 % and full strength.
                float progress = (float)Math.Min(1.0, age / LockOnMs);
                // Cubic ease-out: at 210 ms progress is 0.5 and eased is 1 − 0.5³ = 0.875, so the
                // brackets are already at 1.9 − 0.9 × 0.875 ≈ 1.11 times their size.
                float eased = 1f - (1f - progress) * (1f - progress) * (1f - progress);
                float pulse = 0.75f + 0.25f * Mathf.Cos((float)(age / PulseMs) * Mathf.PI * 2f);
                // Opacity rises as the marker locks on, then breathes with the pulse.
                float alive = (0.35f + 0.65f * eased) * pulse;

                Color color = Hex(m.Warn ? Warn : Accent, 1f);
                // Rect gives the marker's centre and size on the ground plane; brackets add
                // BracketPad to each half-size.
                m.Rect(out float cx, out float cz, out float sx, out float sz);
                float y = Surface(cx, cz) + Lift;

                switch (m.Kind)
                {
                    case TutorialMarkerKind.Entity:
                        Brackets(cx, y, cz, sx / 2f + BracketPad,
                            sz / 2f + BracketPad, LockOnFrom + (1f - LockOnFrom) * eased,
                            WithAlpha(color, BracketOpacity * alive));
                        break;
                    case TutorialMarkerKind.Ghost:
                        Brackets(cx, y, cz, sx / 2f + BracketPad, sz / 2f + BracketPad,
                            LockOnFrom + (1f - LockOnFrom) * eased, WithAlpha(color, BracketOpacity * alive));
                        if (m.Kind == TutorialMarkerKind.Ghost)
                        {
                            Fill(cx, y, cz, sx / 2f, sz / 2f, WithAlpha(color, GhostOpacity * alive));
                            if (m.HasStructureType) Ports(m, color, alive);
                        }
                        break;
                    case TutorialMarkerKind.Ring:
                        // The radius is the marker's own, and the 0.12 band lies inside it because
                        // Ring takes the width inward from the radius.
                        Ring(cx, y, cz, (float)m.Radius, RingWidth, WithAlpha(color, RingOpacity * alive));
                        break;
                    default: // Spot
                        Ring(cx, y, cz, SpotRadius, SpotWidth, WithAlpha(color, SpotOpacity * alive));
                        // Sonar pings at 1.6 s from 0.3 to 3.2, with a 4.5-high beam.
                        float sonar = (float)(age % SonarMs / SonarMs);
                        // Example: at age 800 ms the phase is 0.5, which gives a ring of radius
                        // 0.3 + 2.9 × 0.5 = 1.75, width 0.0875 and alpha 0.35. The ping's alpha
                        // follows only its phase, not alive.
                        float sonarRadius = SonarFrom + (SonarTo - SonarFrom) * sonar;
                        Ring(cx, y, cz, sonarRadius, SonarWidth * sonarRadius,
                            WithAlpha(color, 0.7f * (1f - sonar)));
                        // Camera right is passed in so the beam quad turns to face the viewer
                        // horizontally.
                        Beam(cx, y, cz, right, WithAlpha(color, BeamOpacity * alive));
                        break;
                }
                Count++;
            }
            _batch.End();
        }

        /// <summary>
        /// Adds a birth time at nowMs for each new key and removes keys no longer in the view. A
        /// marker that carries over into the next view keeps its age and does not replay its
        /// lock-on.
        /// </summary>
        private void Track(TutorialView view, double nowMs)
        {
            _seen.Clear();
            for (int i = 0; i < view.Markers.Count; i++)
            {
                string key = KeyOf(view.Markers[i]);
                _seen.Add(key);
                if (!_born.ContainsKey(key)) _born[key] = nowMs;
            }
            _drop.Clear();
            foreach (KeyValuePair<string, double> entry in _born)
                if (!_seen.Contains(entry.Key)) _drop.Add(entry.Key);
            for (int i = 0; i < _drop.Count; i++) _born.Remove(_drop[i]);
        }

        private static string KeyOf(TutorialMarker m)
        {
            // Entity markers are keyed by ID, so they keep their age as the entity moves. Other
            // markers are keyed by position rounded to 0.1, so two such markers with the same
            // kind, type and label whose coordinates round alike share one key and one birth time.
            string where = m.HasEntityId
                ? "e" + m.EntityId
                : m.X.ToString("0.0") + "," + m.Y.ToString("0.0");
            return (int)m.Kind + ":" + where + ":"
                + (m.HasStructureType ? m.StructureType.ToString() : "") + ":" + m.Label;
        }

        /// <summary>
        /// Unit direction for each rotation step: 0 is +x, 1 is +z, 2 is −x and 3 is −z. rot must
        /// be 0–3 to index these arrays.
        /// </summary>
        private static readonly int[] RotWx = { 1, 0, -1, 0 };
        private static readonly int[] RotWz = { 0, 1, 0, -1 };

        /// <summary>
        /// Corners go (x0,z0), (x1,z0), (x1,z1), (x0,z1), all at one height.
        /// </summary>
        private void Quad(float x0, float z0, float x1, float z1, float y, Color32 c)
            => _batch.Quad(W(x0, y, z0), W(x1, y, z0), W(x1, y, z1), W(x0, y, z1), c);

        private void Fill(float cx, float y, float cz, float hx, float hz, Color color)
            => Quad(cx - hx, cz - hz, cx + hx, cz + hz, y, color);

        // Four L-shaped corner brackets, 0.42 long, 0.10 wide, 0.35 outside the rect.
        private void Brackets(float cx, float y, float cz, float hx, float hz,
            float scale, Color c)
        {
            // The padded half-size, the arm and the width all scale together, so the whole bracket
            // box closes onto the rect as scale goes from 1.9 to 1.
            hx *= scale;
            hz *= scale;
            float arm = BracketArm * scale;
            float width = BracketWidth * scale;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                // For each pair of corner signs, the first quad is the arm running inward along x
                // from the corner. The second runs inward along z and starts one width in, so the
                // two arms do not overlap.
                float x = cx + sx * hx, z = cz + sz * hz;
                Quad(x, z, x - sx * arm, z - sz * width, y, c);
                Quad(x, z - sz * width, x - sx * width, z - sz * arm, y, c);
            }
        }

        // A belt tile gets one arrow along its rotation; other structures fill each
        // port tile at 0.4 opacity and draw its arrow at 0.95.
        private void Ports(TutorialMarker m, Color color, float fade)
        {
            int type = m.StructureType;
            int rot = TypeTables.NormalizeRotSteps((int)m.Rot);
            int originX = (int)m.X, originY = (int)m.Y;
            if (TypeTables.IsBeltTileType(type))
            {
                Arrow(originX + 0.5f, originY + 0.5f, rot, WithAlpha(color, ArrowOpacity * fade));
                return;
            }
            if (!TypeTables.HasIoPorts(type)) return;
            IoPort[] ports = TypeTables.StructureIoPorts(type, rot);
            for (int i = 0; i < ports.Length; i++)
            {
                // ArrowOf gives the tile the port arrow sits on and the arrow's rotation. That
                // tile is filled and the arrow drawn on it, both at that tile's terrain height.
                PortArrows.ArrowOf(in ports[i], originX, originY,
                    out int ax, out int ay, out int arot);
                float cx = ax + 0.5f, cz = ay + 0.5f;
                Fill(cx, Surface(cx, cz) + Lift, cz, 0.5f, 0.5f,
                    WithAlpha(color, ExitOpacity * fade));
                Arrow(cx, cz, arot, WithAlpha(color, ArrowOpacity * fade));
            }
        }

        // A 0.22-wide shaft from -0.40 to -0.05 plus a 0.68-wide head from there to 0.42.
        private void Arrow(float cx, float cz, int rot, Color c)
        {
            float y = Surface(cx, cz) + RingWidth;
            float wx = RotWx[rot], wz = RotWz[rot];
            // (px, pz) is the direction turned 90° in the ground plane and sets the arrow's width.
            float px = -wz, pz = wx;
            Color32 k = c;
            int h0 = _batch.Vertex(W(cx + wx * ArrowTip, y, cz + wz * ArrowTip), k);
            int h1 = _batch.Vertex(W(cx - wx * ArrowHead + px * ArrowHalf,
                y, cz - wz * ArrowHead + pz * ArrowHalf), k);
            int h2 = _batch.Vertex(W(cx - wx * ArrowHead - px * ArrowHalf,
                y, cz - wz * ArrowHead - pz * ArrowHalf), k);
            _batch.Triangle(h0, h1, h2);
            _batch.Triangle(h0, h2, h1);

            int t0 = _batch.Vertex(W(cx - wx * ShaftTail + px * ShaftHalf,
                y, cz - wz * ShaftTail + pz * ShaftHalf), k);
            int t1 = _batch.Vertex(W(cx - wx * ArrowHead + px * ShaftHalf,
                y, cz - wz * ArrowHead + pz * ShaftHalf), k);
            int t2 = _batch.Vertex(W(cx - wx * ArrowHead - px * ShaftHalf,
                y, cz - wz * ArrowHead - pz * ShaftHalf), k);
            int t3 = _batch.Vertex(W(cx - wx * ShaftTail - px * ShaftHalf,
                y, cz - wz * ShaftTail - pz * ShaftHalf), k);
            _batch.Triangle(t0, t1, t2);
            _batch.Triangle(t0, t2, t1);
            _batch.Triangle(t0, t2, t3);
            _batch.Triangle(t0, t3, t2);
        }

        // Radius markers show a 0.12-wide ring at the physical radius, and spots
        // show a 0.9-radius 0.09-wide ring.
        private void Ring(float cx, float y, float cz, float radius, float width, Color c)
        {
            // The inner radius floors at 0.01, so a width at or above the radius draws a
            // near-solid disc.
            float inner = Mathf.Max(0.01f, radius - width);
            Color32 k = c;
            int previousOuter = -1;
            // There are 65 vertex pairs, and the last one repeats angle 2π so the strip closes on
            // itself.
            for (int i = 0; i <= RingSegments; i++)
            {
                float a = i / (float)RingSegments * Mathf.PI * 2f;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                int outer = _batch.Vertex(
                    W(cx + cos * radius, y, cz + sin * radius), k);
                _batch.Vertex(W(cx + cos * inner, y, cz + sin * inner), k);
                if (previousOuter >= 0)
                {
                    // This relies on each inner vertex taking the index right after its outer one,
                    // since the two Vertex calls emit them back to back.
                    _batch.Triangle(previousOuter, previousOuter + 1, outer);
                    _batch.Triangle(outer, previousOuter + 1, outer + 1);
                }
                previousOuter = outer;
            }
        }

        // A 0.18-wide, 4.5-high vertical beam over a spot marker,
        // built as one camera-right facing quad rather than a round prism.
        private void Beam(float cx, float y, float cz, Vector3 right, Color c)
        {
            Vector3 basePoint = W(cx, y, cz);
            Vector3 half = right * SpotWidth;
            Vector3 up = Vector3.up * BeamHeight;
            _batch.Quad(basePoint - half, basePoint + half,
                basePoint + half + up, basePoint - half + up, c);
        }

        public int Submit(Camera camera) => _batch.Submit();

        public void Shutdown()
        {
            _batch?.Release();
            _born.Clear();
            _view = null;
        }
    }
}
