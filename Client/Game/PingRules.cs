using System;
using System.Collections.Generic;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Pure ping math: sector pick, wheel-open threshold, per-client rate. No state, no
    /// engine — the gesture composes these.
    /// </summary>
    public static class PingRules
    {
        /// <summary>Drag radius past which a held primary opens the wheel.</summary>
        public const float OpenDragPx = 10f;

        /// <summary>Held-time alternative: a still hold this long opens the wheel too.</summary>
        public const double OpenHoldMs = 160.0;

        /// <summary>Sectors below this distance from the anchor are undecided.</summary>
        public const float PickRadiusPx = 22f;

        /// <summary>The four fixed ping kinds.</summary>
        public const int KindCount = 4;

        /// <summary>Most pings a client may send within the rate window.</summary>
        public const int PING_RATE_LIMIT = 4;

        public const double PING_RATE_WINDOW_MS = 3000.0;

        /// <summary>
        /// Sector under a screen delta from the anchor (+x right, +y up): count equal sectors,
        /// sector 0 centred straight down, numbered counter-clockwise. -1 inside the center
        /// hole (distance below pickRadiusPx) or when count &lt;= 0.
        /// </summary>
        public static int SectorAt(float dx, float dy, int count = KindCount, float pickRadiusPx = PickRadiusPx)
        {
            // count <= 0 is refused here, before step divides by it.
            if (count <= 0 || Math.Sqrt(dx * dx + dy * dy) < pickRadiusPx)
            {
                return -1;
            }

            double step = (2.0 * Math.PI) / count;
            // With 4 sectors (step pi/2), straight down (0,-30) gives 0, right (30,0) gives 1, up
            // 2, left 3. The +0.5 centres each sector on its axis, and the double modulo turns a
            // floor of -1 into 3.
            return ((int)Math.Floor((Math.Atan2(dy, dx) + Math.PI / 2.0) / step + 0.5) % count + count) % count;
        }

        /// <summary>
        /// Did this gesture open the wheel: it was already open, or the cursor moved past the
        /// drag radius, or it was held past the hold threshold.
        /// </summary>
        public static bool WheelShouldOpen(
            bool wheelOpen,
            float movedPx,
            double heldMs,
            float openDragPx = OpenDragPx,
            double openHoldMs = OpenHoldMs) => wheelOpen || movedPx >= openDragPx || heldMs >= openHoldMs;

        /// <summary>
        /// The per-client rate check: drops entries older than the window and reports whether
        /// fewer than limit sends remain in it. The caller records an allowed send.
        /// </summary>
        public static bool RateAllows(
            List<double> recentMs,
            double nowMs,
            int limit = PING_RATE_LIMIT,
            double windowMs = PING_RATE_WINDOW_MS)
        {
            int idx = 0;
            // Expects recentMs in ascending time order and stops at the first entry inside the
            // window. At window 3000 and now 5000, an entry at 2000 is kept and one at 1999 is
            // dropped.
            while (idx < recentMs.Count && nowMs - recentMs[idx] > windowMs)
            {
                idx++;
            }

            if (idx > 0)
            {
                recentMs.RemoveRange(0, idx);
            }

            // With limit 4, four sends inside the window refuse the fifth.
            return recentMs.Count < limit;
        }
    }

    public sealed class PingGesture
    {
        /// <summary>True between Begin and End.</summary>
        public bool Active { get; private set; }

        public float AnchorX { get; private set; }
        public float AnchorY { get; private set; }
        public float CurX { get; private set; }
        public float CurY { get; private set; }

        /// <summary>The world cell the gesture targeted.</summary>
        public int WorldX { get; private set; }
        public int WorldY { get; private set; }
        public double StartMs { get; private set; }
        public bool OnMinimap { get; private set; }

        /// <summary>The wheel is up: the release selects the highlighted sector.</summary>
        public bool WheelOpen { get; private set; }

        /// <summary>The pixel scale Refresh divides screen deltas by.</summary>
        public float PixelScale = 1f;

        /// <summary>
        /// The highlighted 0..3 sector, -1 undecided. The sector commits at End.
        /// </summary>
        public int Pick { get; private set; } = -1;

        /// <summary>Bumps on every state change.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Holds at most the limit plus one.
        /// </summary>
        readonly List<double> m_sendTimes = new List<double>(PingRules.PING_RATE_LIMIT + 1);

        /// <returns>False while a gesture is already active (one at a time).</returns>
        public bool Begin(float worldX, float worldY, float screenX, float screenY, double nowMs, bool onMinimap)
        {
            if (Active)
            {
                return false;
            }

            Active = true;
            AnchorX = CurX = screenX;
            AnchorY = CurY = screenY;
            // Floor, not truncation, so -0.5 maps to cell -1 rather than 0.
            WorldX = (int)Math.Floor(worldX);
            WorldY = (int)Math.Floor(worldY);
            StartMs = nowMs;
            OnMinimap = onMinimap;
            WheelOpen = false;
            Pick = -1;
            Version++;
            return true;
        }

        /// <summary>
        /// Track the cursor: once the wheel opens it stays open; while open the highlighted
        /// sector follows the cursor.
        /// </summary>
        public void Refresh(float screenX, float screenY, double nowMs)
        {
            if (!Active)
            {
                return;
            }

            CurX = screenX;
            CurY = screenY;
            // A zero or negative scale falls back to 1.
            float scale = PixelScale > 0f ? PixelScale : 1f;

            // Screen y grows downward; the game's dy is +y up (SectorAt twin).
            float dx = (screenX - AnchorX) / scale;
            float dy = (AnchorY - screenY) / scale;
            // Measures straight-line distance from the anchor, not the path travelled. At scale 2,
            // the 10 px threshold takes 20 screen pixels.
            if (!WheelOpen && PingRules.WheelShouldOpen(false, (float)Math.Sqrt(dx * dx + dy * dy), nowMs - StartMs))
            {
                WheelOpen = true;
                Version++;
            }

            if (WheelOpen)
            {
                // Moving back within 22 px of the anchor sets Pick back to -1.
                int picked = PingRules.SectorAt(dx, dy);
                if (picked != Pick)
                {
                    Pick = picked;
                    Version++;
                }
            }
        }

        /// <summary>
        /// Ends the gesture and reports the picked kind (0 when undecided) and world cell.
        /// Returns true when the caller should send the ping: the gesture was active, not
        /// cancelled, and within the per-client rate.
        /// </summary>
        public bool End(bool cancel, double nowMs, out PingKind kind, out int x, out int y)
        {
            // The out values are filled before the Active check, so they are set on every path. An
            // undecided pick reports kind 0, and that ping is still sent.
            kind = (PingKind)(Pick >= 0 ? Pick : 0);
            x = WorldX;
            y = WorldY;

            if (!Active)
            {
                return false; // not armed
            }

            Active = false;
            WheelOpen = false;
            Pick = -1;
            Version++;
            if (cancel)
            {
                return false; // aborted / off-game release
            }

            // Cancelled gestures never reach the rate check, so they use up no budget; refused
            // sends are not recorded.
            if (!PingRules.RateAllows(m_sendTimes, nowMs))
            {
                return false; // over the per-client limit
            }

            m_sendTimes.Add(nowMs);
            return true; // caller sends the ping.
        }
    }
}
