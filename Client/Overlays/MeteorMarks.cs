using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Game;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Meteor telegraphs: between announce and arrival a threat ring hovers
    /// over the impact cell and a beacon column plumbs it to the sky, so
    /// "something hits there" survives the terrain hiding a ground circle.
    /// Announces come as messages this frame (GameEvents.MeteorAnnounces).
    /// A telegraph ends on an impact message, or once the meteor's field
    /// shows up in state.meteorFields, which the pass polls.
    /// </summary>
    public sealed class MeteorMarks : IOverlay
    {
        const int TelegraphHex = 0xFFB13B;
        /// <summary>
        /// Fields are checked at most every 500 ms; impact messages end telegraphs the same frame.
        /// </summary>
        const double FieldPollMs = 500;

        MarkPool _rings;
        MarkPool _beams;
        readonly Dictionary<int, Telegraph> _telegraphs = new Dictionary<int, Telegraph>();
        readonly List<int> _keys = new List<int>(16);
        double _lastPoll = double.NegativeInfinity;

        public int TelegraphCount => _telegraphs.Count;

        public void Init()
        {
            _rings = new MarkPool("MeteorRing", OverlayMeshes.FlatRing(
                    "OverlayMeteorRing", 0.72f, 0.94f, 32), OverlayDraw.Mark("MeteorRing", 3007, true, false, false));
            _beams = new MarkPool("MeteorBeam", OverlayMeshes.Cone(
                    "OverlayMeteorBeam", 0.22f, 0.04f, 7f, 16), OverlayDraw.Mark("MeteorBeam", OverlayQueue.Telegraph, true, false, false));
            _telegraphs.Clear();
            _lastPoll = double.NegativeInfinity;
        }

        /// <summary>
        /// Start (or refresh) a telegraph from an announce payload: only an
        /// exact-cell announce with sim coordinates names a spot to ring.
        /// </summary>
        public void Announce(int id, bool exact, bool hasCell, float x, float y)
        {
            // An announce that is not exact or lacks a coordinate starts no telegraph.
            if (!exact || !hasCell) return;
            float h = World.HeightAt(x, y);
            // A repeated id replaces the telegraph, so Age restarts at 0 and the height is
            // re-sampled.
            _telegraphs[id] = new Telegraph
            {
                At = OverlayDraw.W(x + 0.5f, h + 0.08f, y + 0.5f)
            };
        }

        /// <summary>End a telegraph - the announced meteor has arrived.</summary>
        public void Show(int id, float x, float y) => _telegraphs.Remove(id);

        public void Frame(in OverlayFrame f)
        {
            GameEventQueue<MeteorAnnounceMessage> marks = GameEvents.MeteorAnnounces;
            for (int n = 0; n < marks.Count; n++)
            {
                ref readonly MeteorAnnounceMessage m = ref marks[n];
                Announce((int)m.MeteorId, m.Exact, m.HasX && m.HasY, (float)m.X, (float)m.Y);
            }
            // Impacts are applied after announces, so an announce and impact arriving in one frame
            // leave no telegraph.
            GameEventQueue<MeteorImpactMessage> hits = GameEvents.MeteorImpacts;
            for (int n = 0; n < hits.Count; n++)
            {
                ref readonly MeteorImpactMessage m = ref hits[n];
                Show((int)m.MeteorId, (float)m.X, (float)m.Y);
            }
            if (f.NowMs - _lastPoll >= FieldPollMs)
            {
                _lastPoll = f.NowMs;
                PollFields();
            }
            // Age every telegraph and draw it: a gentle breath on the ring,
            // the beacon column fading in and out.
            Color tele = OverlayDraw.Hex(TelegraphHex);
            // Keys are copied first because writing back into the dictionary while enumerating
            // Keys would break the enumerator.
            _keys.Clear();
            foreach (int id in _telegraphs.Keys) _keys.Add(id);
            for (int n = 0; n < _keys.Count; n++)
            {
                int id = _keys[n];
                Telegraph t = _telegraphs[id];
                t.Age += f.Dt;
                // Telegraph is a struct, so the aged copy must be stored back.
                _telegraphs[id] = t;
                // The ring scale breathes between 0.86 and 1.14 while the ring turns 0.8 rad per
                // second.
                float s = 1f + Mathf.Sin(t.Age * 8f) * 0.14f;
                Matrix4x4 ring = Matrix4x4.TRS(t.At, Quaternion.Euler(0f, t.Age * 0.8f * Mathf.Rad2Deg, 0f),
                        new Vector3(s, 1f, s));
                _rings.Add(in ring, OverlayDraw.WithAlpha(tele, 0.92f));
                Matrix4x4 beam = Matrix4x4.Translate(t.At);
                _beams.Add(in beam, OverlayDraw.WithAlpha(tele,
                        0.20f + (Mathf.Sin(t.Age * 6f) + 1f) * 0.08f));
            }
        }

        // Sim truth: a meteor field in state means that meteor has arrived,
        // so its telegraph ends.
        void PollFields()
        {
            GameState st = GameBuild.StateSource != null ? GameBuild.StateSource() : null;
            if (st == null || st.meteorFields == null) return;
            foreach (DictionaryEntry e in st.meteorFields.items)
            {
                var f = e.Value as MeteorFieldState;
                if (f == null) continue;
                // Entries whose key is not an integer id are skipped.
                if (!int.TryParse(e.Key as string,
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int fid)) continue;
                Show(fid, (float)f.x, (float)f.y);
            }
        }

        public int Submit(Camera camera) =>
            _beams.Submit(camera) + _rings.Submit(camera);

        public void Shutdown()
        {
            _rings?.Release();
            _beams?.Release();
            _telegraphs.Clear();
        }

        struct Telegraph
        {
            public Vector3 At;
            public float Age;
        }
    }
}
