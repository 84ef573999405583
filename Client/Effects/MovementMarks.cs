using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Ground marks left by units and enemies as they move: tread and tyre ruts laid as segments that
    /// keep growing while a wheel runs straight, and alternating footprints for walkers.
    /// </summary>
    public sealed class MovementMarks
    {
        /// <summary>A segment only grows while the wheel stays within this angle of its line.</summary>
        const float SegmentMergeRad = 0.034906585f;

        /// <summary>
        /// A segment stops growing past this length and the next stretch of travel starts a new one.
        /// </summary>
        const float SegmentMaxLength = 0.75f;

        /// <summary>
        /// A move this far in one step is a teleport, and lays nothing.
        /// </summary>
        const float TeleportTiles = 2f;

        /// <summary>A body advancing less than this is not driving anywhere.</summary>
        const float MoveEpsilon = 0.002f;
        /// <summary>
        /// A body turning more than this without travel is a pivot, which both ends of a track lay.
        /// </summary>
        const float TurnEpsilon = 0.002f;

        const float MinStampStep = 0.05f;
        const float StampStepPerWidth = 0.5f;
        /// <summary>
        /// This is scaled by the width for tread corners and by the stride for footprints, so both
        /// sit inset from the body's ends.
        /// </summary>
        const float EndInsetPerWidth = 0.3f;

        const float FootprintScale = 1.25f;
        const float FootprintStrength = 0.85f;

        sealed class Mover
        {
            public int Type;
            public Contact Contact;
            public float Strength;
            public Emitter[] Emitters;
            public float X, Z, Rot;

            // Walkers.
            public float Stride, Travel;
            public float FootSize, FootLateral;
            public int FootSide;

            public int Seen;
        }

        enum Contact : byte { None, Tread, Tyre, Foot }

        /// <summary>Which end of a body trails its travel.</summary>
        static class End
        {
            public const int Rear = -1;
            public const int Front = 1;
            public const int Both = 0;
            public const int Neither = 2;
        }

        /// <summary>One wheel's corner, its segment in flight, and the line it is laid straight along.</summary>
        struct Emitter
        {
            /// <summary>
            /// -1 for a rear corner, +1 for a front one; a corner lays its mark while its end trails.
            /// </summary>
            public int End;
            public float Lateral;
            public float Forward;
            public float Width;

            public float LastX, LastZ;
            public float AnchorX, AnchorZ, DirX, DirZ;
            public bool HasLast;
            public SegmentHandle Handle;
        }

        readonly Dictionary<int, Mover> movers = new Dictionary<int, Mover>(512);
        readonly List<int> gone = new List<int>(64);
        int pass;

        public int Stamped;

        public void Forget(int id) => movers.Remove(id);

        public void Clear() => movers.Clear();

        public void Update(EffectsContext fx)
        {
            GroundMarkPools marks = fx.MarkPools;

            pass++;
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord e = ref entities[i];
                if (e.Kind != EntityKind.Unit && e.Kind != EntityKind.Enemy) continue;

                // A mover is recreated when its slot now holds another type, so its emitters and
                // strength always match its type.
                if (!movers.TryGetValue(e.Id, out Mover m) || m.Type != e.Type)
                {
                    // New, or the slot now holds another type: start from where it stands.
                    m = Create(e.Type);
                    m.X = e.X;
                    m.Z = e.Y;
                    m.Rot = e.Rot;
                    movers[e.Id] = m;
                    m.Seen = pass;
                    // The first sighting lays nothing, because there is no earlier position to
                    // measure travel from.
                    continue;
                }
                m.Seen = pass;
                // Bodies that leave no mark stay tracked, so their seen-stamp keeps them from
                // being recreated every pass.
                if (m.Contact == Contact.None) continue;

                // Only operational movers on visible ground leave marks.
                bool emit = TypeInfo.IsOperational(e.State) && CoreBridge.Visible(e.X, e.Y);
                if (m.Contact == Contact.Foot) Walk(marks, m, e.X, e.Y, e.Rot, emit);
                else Step(marks, m, e.X, e.Y, e.Rot, emit);
            }

            // A mover absent from this pass's table is forgotten. If it reappears, it starts fresh
            // from where it stands.
            gone.Clear();
            foreach (KeyValuePair<int, Mover> kv in movers)
            {
                if (kv.Value.Seen != pass) gone.Add(kv.Key);
            }
            for (int i = 0; i < gone.Count; i++) movers.Remove(gone[i]);
        }

        /// <summary>
        /// Lays one footprint where a foot has been put down.
        /// </summary>
        public void FootDown(EffectsContext fx, float worldX, float worldZ, float worldYaw, float footSize)
        {
            float size = footSize * FootprintScale;
            if (size <= 0f) return;
            // This turns the yaw into the footprint's angle. For example, a yaw of 0 gives
            // Atan2(1, 0) = pi/2.
            fx.MarkPools.Footprint(worldX, worldZ, Mathf.Atan2(Mathf.Cos(worldYaw), -Mathf.Sin(worldYaw)),
                size, FootprintStrength);
            Stamped++;
        }

        static Mover Create(int type)
        {
            var m = new Mover { Type = type, Contact = ContactOf(type, out float strength), Strength = strength };

            // Everything below is sized from the body's radius.
            float half = (float)(TypeInfo.IsEnemy(type)
                ? TypeTables.EnemyBodyRadiusOf(type)
                : TypeTables.UnitBodyRadius(type));
            // This is the fallback when the type tables give no radius.
            if (half <= 0f) half = 0.40f;

            switch (m.Contact)
            {
                case Contact.Tread:
                    // Both ends of both tracks.
                    float axisZ = half * 0.55f;
                    float spacing = half * 0.32f;
                    float length = half * 1.5f;
                    // This insets each end corner from the track's end. With half 0.40 it gives
                    // axisZ 0.22, spacing 0.128, length 0.6 and forward 0.3 - 0.0384 = 0.2616.
                    float forward = Mathf.Max(0f, length / 2f - spacing * EndInsetPerWidth);
                    m.Emitters = new[]
                    {
                        Make(-1, -axisZ, -forward, spacing),
                        Make(+1, -axisZ, +forward, spacing),
                        Make(-1, +axisZ, -forward, spacing),
                        Make(+1, +axisZ, +forward, spacing),
                    };
                    break;

                case Contact.Tyre:
                    // Four wheels, front and rear on either side.
                    float axisX = half * 0.6f;
                    float lane = half * 0.25f;
                    float span = half * 0.7f;
                    m.Emitters = new[]
                    {
                        Make(-1, -axisX, -span, lane),
                        Make(+1, -axisX, +span, lane),
                        Make(-1, +axisX, -span, lane),
                        Make(+1, +axisX, +span, lane),
                    };
                    break;

                case Contact.Foot:
                    // A walker's stride, foot size and how far each foot sits off the centre line.
                    m.Stride = half * 1.1f;
                    m.FootSize = Mathf.Clamp(half * 0.45f, 0.12f, 0.6f);
                    m.FootLateral = half * 0.7f;
                    break;
            }
            return m;
        }

        static Emitter Make(int end, float lateral, float forward, float width)
        {
            return new Emitter { End = end, Lateral = lateral, Forward = forward, Width = width };
        }

        static Contact ContactOf(int type, out float strength)
        {
            // This is the default strength for any type not set below.
            strength = 0.72f;
            if (TypeInfo.IsAir(type)) return Contact.None;

            switch (type)
            {
                case (int)UnitType.Harvester:
                    strength = FootprintStrength;
                    return Contact.Tyre;
                case (int)UnitType.Picket:
                    strength = 0.6f;
                    return Contact.Tread;
                case (int)UnitType.Dragoon:
                case (int)UnitType.Ranger:
                    strength = 0.72f;
                    return Contact.Tread;
                case (int)UnitType.Warden:
                case (int)UnitType.Skyguard:
                case (int)UnitType.Lancer:
                    strength = FootprintStrength;
                    return Contact.Tread;
                case (int)UnitType.Aegis:
                    strength = 0.9f;
                    return Contact.Tread;
                case (int)UnitType.Bastion:
                    strength = 1f;
                    return Contact.Tread;
            }

            // Only enemies fall through to the combat-type table. Any other ground type not listed
            // leaves no mark.
            if (!TypeInfo.IsEnemy(type)) return Contact.None;
            switch (TypeInfo.CombatType(type))
            {
                case (int)EnemyType.Stinger:
                case (int)EnemyType.Harrier:
                case (int)EnemyType.Rivet:
                case (int)EnemyType.Bulwark:
                case (int)EnemyType.Razor:
                case (int)EnemyType.Anvil:
                    return Contact.None;
                case (int)EnemyType.Outrider:
                    strength = 0.6f;
                    return Contact.Tread;
                case (int)EnemyType.Salvo:
                case (int)EnemyType.Detonator:
                    strength = 0.72f;
                    return Contact.Tread;
                case (int)EnemyType.Ironclad:
                    strength = FootprintStrength;
                    return Contact.Tread;
                case (int)EnemyType.Howitzer:
                case (int)EnemyType.Citadel:
                case (int)EnemyType.CitadelPyre:
                case (int)EnemyType.CitadelHail:
                case (int)EnemyType.CitadelReaper:
                    strength = 0.9f;
                    return Contact.Tread;
                case (int)EnemyType.Dreadnought:
                case (int)EnemyType.Crucible:
                    strength = 1f;
                    return Contact.Tread;
                // Any enemy combat type not listed walks, and leaves footprints.
                default:
                    strength = FootprintStrength;
                    return Contact.Foot;
            }
        }

        void Step(GroundMarkPools marks, Mover m, float x, float z, float rot, bool emit)
        {
            float dx = x - m.X;
            float dz = z - m.Z;

            // A jump this long is a teleport, and lays nothing.
            bool teleport = Mathf.Sqrt(dx * dx + dz * dz) > TeleportTiles;

            // Travel measured against the body's facing, so forward and reverse trail opposite ends.
            float cos = Mathf.Cos(rot);
            float sin = Mathf.Sin(rot);
            // Forward distance is the displacement projected onto the facing (cos, sin). The turn
            // is wrapped, so crossing from +pi to -pi reads as a small turn, not a pivot.
            int travel = teleport ? End.Neither : TrailingEnd(dx * cos + dz * sin, WrapAngle(rot - m.Rot));

            for (int e = 0; e < m.Emitters.Length; e++)
            {
                ref Emitter em = ref m.Emitters[e];
                // The corner offset is rotated into the world, with forward along (cos, sin) and
                // lateral along (-sin, cos).
                float wx = x + cos * em.Forward - sin * em.Lateral;
                float wz = z + sin * em.Forward + cos * em.Lateral;

                // A corner that lays nothing this step only moves on, and its segment is broken there.
                if (!emit || travel == End.Neither || (travel != End.Both && em.End != travel) || !em.HasLast)
                {
                    em.LastX = wx;
                    em.LastZ = wz;
                    em.HasLast = true;
                    em.Handle = default;
                    continue;
                }

                float sx = wx - em.LastX;
                float sz = wz - em.LastZ;
                float travelled = Mathf.Sqrt(sx * sx + sz * sz);

                // Nothing is laid until the corner has moved at least half its width.
                if (travelled < Mathf.Max(MinStampStep, em.Width * StampStepPerWidth)) continue;

                // Nothing is laid on blocked ground; the segment breaks there.
                if (marks.IsBlocked((wx + em.LastX) / 2f, (wz + em.LastZ) / 2f))
                {
                    em.LastX = wx;
                    em.LastZ = wz;
                    em.Handle = default;
                    continue;
                }

                if (em.Handle.Valid)
                {
                    float cx = wx - em.AnchorX;
                    float cz = wz - em.AnchorZ;
                    float dist = Mathf.Sqrt(cx * cx + cz * cz);
                    // This is the cosine of the angle between anchor-to-corner and the segment's
                    // direction. The floor on dist keeps a zero-length offset from dividing by
                    // zero.
                    float along = (cx * em.DirX + cz * em.DirZ) / Mathf.Max(dist, 1e-9f);
                    if (dist <= SegmentMaxLength
                        && along >= Mathf.Cos(SegmentMergeRad)
                        && marks.ExtendSegment(em.Handle, em.AnchorX, em.AnchorZ, wx, wz, em.Width))
                    {
                        em.LastX = wx;
                        em.LastZ = wz;
                        continue;
                    }
                }

                // A new segment starts at the corner's last position, which becomes the anchor for
                // later growth.
                em.Handle = marks.StampSegment(
                    m.Contact == Contact.Tyre ? MarkKind.Tyre : MarkKind.Tread,
                    em.LastX, em.LastZ, wx, wz, em.Width, m.Strength);
                Stamped++;
                em.AnchorX = em.LastX;
                em.AnchorZ = em.LastZ;
                // Travelled is at least MinStampStep here, so the division is safe.
                em.DirX = sx / travelled;
                em.DirZ = sz / travelled;
                em.LastX = wx;
                em.LastZ = wz;
            }

            m.X = x;
            m.Z = z;
            m.Rot = rot;
        }

        /// <summary>
        /// Walker feet: footprints alternating either side of the body's centre line, one per stride of
        /// distance travelled.
        /// </summary>
        void Walk(GroundMarkPools marks, Mover m, float x, float z, float rot, bool emit)
        {
            float dx = x - m.X;
            float dz = z - m.Z;
            float travelled = Mathf.Sqrt(dx * dx + dz * dz);

            // The position is updated before the early returns, so a teleport or an unseen move
            // never counts towards the next stride.
            m.X = x;
            m.Z = z;
            m.Rot = rot;

            // A jump past the teleport distance lays nothing.
            if (travelled > TeleportTiles || !emit) return;

            m.Travel += travelled;
            if (m.Travel < m.Stride) return;
            // Only the leftover beyond the stride is kept, and at most one footprint is laid per
            // update however far the body moved.
            m.Travel -= m.Stride;
            // FootSide starts at 0, so the first print goes on the +1 side and the side then
            // alternates.
            m.FootSide = m.FootSide == 0 ? 1 : -m.FootSide;

            float cos = Mathf.Cos(rot);
            float sin = Mathf.Sin(rot);
            float side = m.FootLateral * m.FootSide;

            // Set a little ahead of the body's centre, once per completed stride.
            const float ping = FootprintScale;
            // For example, with half 0.40 the stride is 0.44 and the print sits 0.132 ahead.
            float forward = m.Stride * EndInsetPerWidth;
            float wx = x + cos * forward - sin * side;
            float wz = z + sin * forward + cos * side;

            marks.Footprint(wx, wz, Mathf.Atan2(cos, sin), m.FootSize * ping, FootprintStrength);
            Stamped++;
        }

        /// <summary>
        /// Which end sits behind the body's direction of travel. Forward travel trails the rear, reverse
        /// the front; a turn in place lays both ends, and no motion lays neither.
        /// </summary>
        static int TrailingEnd(float forwardDistance, float turnRadians)
        {
            // Travel outranks turning, so a body that moves while turning lays only its trailing
            // end.
            if (forwardDistance > MoveEpsilon) return End.Rear;
            if (forwardDistance < -MoveEpsilon) return End.Front;
            if (Mathf.Abs(turnRadians) > TurnEpsilon) return End.Both;
            return End.Neither;
        }

        // Wraps an angle into -pi..pi.
        static float WrapAngle(float angle)
        {
            // For example, 3pi/2 wraps to -pi/2.
            return Mathf.Atan2(Mathf.Sin(angle), Mathf.Cos(angle));
        }
    }
}
