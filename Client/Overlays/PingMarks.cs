using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>Ping lifecycle rules, in one testable place.</summary>
    public static class PingLife
    {
        public const int MaxLivePerPlayer = 3;
        public const double LifetimeMs = 8000;
        public const double FadeMs = 1200;
        public const int Capacity = 24;

        /// <summary>
        /// Opacity over a ping's life: flat, then the last 1.2 s fades to
        /// nothing. Alpha multiplies through every surface, so the cap is
        /// this one multiplier (never above 1).
        /// </summary>
        public static float Fade(double bornMs, double nowMs)
        {
            // With born at 0, a time of 5000 leaves 3000 ms, capped to 1. A time of 7400 leaves
            // 600 ms, giving 0.5. From 8000 on the result is 0.
            double left = bornMs + LifetimeMs - nowMs;
            if (left <= 0) return 0f;
            return (float)Math.Min(1.0, left / FadeMs);
        }

        /// <summary>
        /// The card's pop: scale from 0 to full over the first 280 ms with
        /// a gentle overshoot settling to 1. Past the pop it stays at full
        /// scale.
        /// </summary>
        public static float CardPop(float ageS)
        {
            // Past 280 ms t clamps to 1, so u is 0 and the result is exactly 1. At t 0, u is -1,
            // giving 1 - 2.7 + 1.7 = 0.
            float t = Mathf.Min(1f, ageS / 0.28f);
            float u = t - 1f;
            // easeOutBack (c1 = 1.7): 0 at t = 0, overshoots past 1, back to 1.
            return 1f + 2.7f * u * u * u + 1.7f * u * u;
        }
    }

    /// <summary>
    /// The visible ping net: every ping placed in the room flashes at its
    /// world cell as a stroke ring with a tick cluster, a short sonar pulse
    /// on the ground, a slim pillar and, atop it, a camera-facing card
    /// holding the kind's glyph.
    /// </summary>
    public sealed class PingMarks : IOverlay
    {
        const float RingRadius = 1f;
        const float RingStroke = 0.07f;
        const float GroundLift = 0.05f;
        const float SpikeWidth = 0.62f;
        const float PillarHeight = 1.6f;
        // The card's screen size in pixels at 1080p.
        const float CardScreenPx = 44f;
        const int SonarCount = 2;
        const float SonarSeconds = 0.9f;
        const float SonarStagger = 0.22f;
        const float SonarFrom = 0.2f;
        const float SonarTo = 2.4f;
        const float RingOpacity = 0.66f;
        const float CardOpacity = 0.9f;
        const float SpikeOpacity = 0.5f;
        const float PulsePeriodS = 1f;
        const float PulseMin = 0.5f;

        MarkPool _rings, _ticks, _sonar, _pillars;
        MarkPool _cardBacks, _cards;
        readonly List<PingMark> _live = new List<PingMark>(24);

        public IReadOnlyList<PingMark> Live => _live;

        /// <summary>
        /// The ping colour per kind. The card, ring and glyph all take this
        /// one colour.
        /// </summary>
        public static int KindColor(int kind)
        {
            switch (kind)
            {
                case (int)PingKind.Danger: return 0xD7452F;
                case (int)PingKind.Attention: return 0xE6C832;
                case (int)PingKind.Resources: return 0x7CE0BD;
                default: return 0xEEF6F9;
            }
        }

        public void Init()
        {
            _rings = new MarkPool("PingRing", OverlayMeshes.Octagon(
                    "OverlayPingRing", RingRadius, RingStroke), OverlayDraw.Mark("PingRing", OverlayQueue.Ping, false, false, false));
            _ticks = new MarkPool("PingTicks", OverlayMeshes.PingTicks(
                    RingRadius, SonarStagger, RingStroke), OverlayDraw.Mark("PingTicks", OverlayQueue.Ping, false, false, false));
            _sonar = new MarkPool("PingSonar", OverlayMeshes.Octagon(
                    "OverlayPingSonar", RingRadius, GroundLift), OverlayDraw.Mark("PingSonar", OverlayQueue.Ping, false, false, false));
            _pillars = new MarkPool("PingPillar", OverlayMeshes.Spike, OverlayDraw.Mark("PingPillar", 3016, false, false, false));
            _cardBacks = new MarkPool("PingCardBack", OverlayMeshes.Quad, OverlayDraw.Mark("PingCardBack", 3017, false, false, true));
            _cards = new MarkPool("PingCard", OverlayMeshes.Quad, OverlayDraw.Mark("PingCard", 3017, false, false, true));
            _live.Clear();
        }

        /// <summary>
        /// Place a ping: cell origin in flat logical sim coordinates (x, y),
        /// short-term - an 8 s lifetime capped at 3 per player and 24 overall,
        /// the oldest of player or room forgotten first.
        /// </summary>
        public void Place(string playerId, int kind, float x, float y, double nowMs)
        {
            while (_live.Count >= PingLife.Capacity) _live.RemoveAt(0);
            // The list is in placement order. The room cap drops from index 0, the oldest overall,
            // before the per-player cap is applied.
            int mine = 0;
            for (int i = 0; i < _live.Count; i++) if (_live[i].PlayerId == playerId) mine++;
            while (mine >= PingLife.MaxLivePerPlayer)
            {
                // FindIndex returns the player's first entry, which is that player's oldest ping.
                int oldest = _live.FindIndex(p => p.PlayerId == playerId);
                if (oldest < 0) break;
                _live.RemoveAt(oldest);
                mine--;
            }
            // The ping sits on the terrain surface at the cell centre; with
            // no map loaded yet its ground is 0.
            float wx = x + 0.5f, wz = y + 0.5f;
            _live.Add(new PingMark
            {
                PlayerId = playerId,
                Kind = kind,
                X = wx,
                Z = wz,
                Ground = World.Map != null ? OverlayDraw.Surface(wx, wz) : 0f,
                BornMs = nowMs
            });
        }

        /// <summary>Forget every ping past its lifetime.</summary>
        public void Expire(double nowMs)
        {
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (nowMs >= _live[i].BornMs + PingLife.LifetimeMs)
                    _live.RemoveAt(i);
        }

        public void Frame(in OverlayFrame f)
        {
            GameEventQueue<PingPlacedMessage> placed = GameEvents.PingsPlaced;
            for (int n = 0; n < placed.Count; n++)
            {
                ref readonly PingPlacedMessage m = ref placed[n];
                // A null player id becomes "", so all such pings share one per-player cap.
                Place(m.PlayerId ?? "", (int)m.Kind, (float)m.X, (float)m.Y, f.NowMs);
            }
            // Expiry runs after this frame's placements and before drawing, so nothing past its
            // lifetime is drawn.
            Expire(f.NowMs);
            if (_live.Count == 0) return;
            // The card's size in world units.
            float cardSize = CardScreenPx * Mathf.Max(0.55f, Screen.height / 1080f) * f.WorldPerPixel;
            for (int i = 0; i < _live.Count; i++)
            {
                PingMark m = _live[i];
                float age = (float)((f.NowMs - m.BornMs) / 1000.0);
                float fade = PingLife.Fade(m.BornMs, f.NowMs);
                // phase runs from 0.5 to 1: it is 0.5 at birth, peaks at 0.5 s, and is back to 0.5
                // at 1 s. Only the ring stroke pulses; the ticks stay steady.
                float phase = 0.5f + 0.5f * ((1f - Mathf.Cos(age / PulsePeriodS * 2f * Mathf.PI)) / 2f);
                Color tint = OverlayDraw.Hex(KindColor(m.Kind));
                float ground = m.Ground + GroundLift;
                Vector3 at = OverlayDraw.W(m.X, ground, m.Z);
                // The ring's own matrix, shared by its stroke and tick layers.
                var ring = Matrix4x4.Translate(at);
                _rings.Add(in ring, OverlayDraw.WithAlpha(tint, RingOpacity * phase * fade));
                _ticks.Add(in ring, OverlayDraw.WithAlpha(tint, RingOpacity * fade));

                // The outward pulse: ring-sonar, no trail, two staggered.
                for (int w = 0; w < SonarCount; w++)
                {
                    // The second wave starts 0.22 s after the first. Each grows from 0.2 to 2.4
                    // radii over 0.9 s, so no sonar remains after 1.12 s.
                    float local = (age - w * SonarStagger) / SonarSeconds;
                    if (local < 0f || local > 1f) continue;
                    float s = RingRadius * (SonarFrom + (SonarTo - SonarFrom) * local);
                    Matrix4x4 wave = Matrix4x4.TRS(at, Quaternion.identity, new Vector3(s, 1f, s));
                    _sonar.Add(in wave, OverlayDraw.WithAlpha(tint, 0.8f * (1f - local) * fade));
                }

                // The vertical stroke (a slim spike column).
                Matrix4x4 pillar = Matrix4x4.TRS(at + Vector3.up * (PillarHeight * 0.5f),
                             f.CameraRotation, new Vector3(SpikeWidth, PillarHeight, 1f));
                _pillars.Add(in pillar, OverlayDraw.WithAlpha(tint, SpikeOpacity * fade));
                // And the card atop it, riding the same camera-facing billboard.
                Sprite card = Icons.Ping(m.Kind);
                // A kind without a sprite still gets its ring, sonar and pillar, just no card.
                if (card == null) continue;
                Vector4 uv = Icons.UvScaleOffset(card);
                float s2 = cardSize * PingLife.CardPop(age) * 0.828125f;
                // The card's centre sits half a card above the pillar top, so its bottom edge
                // rests on the pillar.
                var origin = at + Vector3.up * (PillarHeight + cardSize * 0.5f);
                // Color is a struct, so fading this copy leaves the shared static rim untouched.
                Color stroke = CardStroke;
                stroke.a *= fade;
                // The back is 14% larger than the front so its dark rim shows around the card.
                Matrix4x4 back = Matrix4x4.TRS(origin, f.CameraRotation, new Vector3(s2 * 1.14f, s2 * 1.14f, 1f));
                _cardBacks.Add(in back, stroke, uv);
                Matrix4x4 front = Matrix4x4.TRS(origin, f.CameraRotation, new Vector3(s2, s2, 1f));
                _cards.Add(in front, OverlayDraw.WithAlpha(tint, CardOpacity * fade), uv);
            }
        }

        // The card's dark rim.
        static readonly Color CardStroke = new Color(0.0018f, 0.003f, 0.0037f, 0.92f);

        public int Submit(Camera camera) =>
            _rings.Submit(camera) + _ticks.Submit(camera) + _sonar.Submit(camera) + _pillars.Submit(camera)
            + _cardBacks.Submit(camera) + _cards.Submit(camera);

        public void Shutdown()
        {
            _rings?.Release();
            _ticks?.Release();
            _sonar?.Release();
            _pillars?.Release();
            _cardBacks?.Release();
            _cards?.Release();
            _live.Clear();
        }
    }
}
