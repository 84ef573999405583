using System;
using Perimeter.Protocol;
using Perimeter.Sim;
using Perimeter.Client;
using Colyseus;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The seam between the mirrored simulation and the effects.
    /// The core (<c>Perimeter.Client.*</c>) compiles to the Colyseus/Mono
    /// sandbox and known nothing about effects; the core called nothing in
    /// here except through fields left NULL for the MonoBehaviour to bind
    /// (RendererSetup). Bound, the core reports readbacks and message bytes
    /// up and effects reads the table and history around, and still the core
    /// neither names nor compiles any of it. What crosses is the readbacks
    /// the renderer made up: terrain height, visibility, the message bytes.
    /// </summary>
    public static class CoreBridge
    {
        /// <summary>
        /// Hands the Colyseus transport the message bytes directly, rather than
        /// leaving it its one allocation a message: the RAW set registered here
        /// is the core's hand, and its one allocation a resync is happens once,
        /// at the decoded record.
        /// </summary>
        public static void RegisterRaw(string type, SpanHandler handler)
        {
            // The span views buffer[offset, offset + count) in place instead of copying that range
            // out.
            RawMessages.Register(type, (byte[] buffer, int offset, int count) => handler(new ReadOnlySpan<byte>(buffer, offset, count)));
        }

        /// <summary>The View's world camera (RendererSetup.World.Camera).</summary>
        public static Camera Camera => World.Camera;

        /// <summary>
        /// Terrain height in simulation units under (simX, simY).
        /// </summary>
        public static float Ground(float simX, float simY)
        {
            return World.HeightAt(simX, simY);
        }

        /// <summary>
        /// A point in Unity space above the ground at simulation (simX, simY):
        /// <c>lift</c> simulation units above it, on it exactly at zero.
        /// </summary>
        public static Vector3 AboveGround(float simX, float simY, float lift)
        {
            // Height is sampled at the simulation point before conversion, so lift is measured
            // from the terrain there.
            return Perimeter.Client.Coords.WorldToUnity(
                simX, World.HeightAt(simX, simY) + lift, simY);
        }

        /// <summary>
        /// A point in Unity space above the bottom corner of cell
        /// (<c>cellX</c>, <c>cellY</c>) — where the simulation places a
        /// structure — <c>lift</c> simulation units above the terrain there.
        /// </summary>
        public static Vector3 AboveCell(float cellX, float cellY, float lift)
        {
            // The position is the cell's corner, but the height comes from its centre (cell + 0.5
            // on both axes).
            return Perimeter.Client.Coords.ToUnity(
                cellX, cellY, World.HeightAt(cellX + 0.5f, cellY + 0.5f) + lift);
        }

        /// <summary>The simulation (x, y) of a Unity-space position (the y lift is not carried).</summary>
        public static Vector2 ToSim(Vector3 unity)
        {
            // Unity x is the mirror of simulation x; VisibleAt negates it the same way.
            return new Vector2(-unity.x, unity.z);
        }

        /// <summary>
        /// Whether a Unity-space position is in sensor range — the same test
        /// that hides a dot or an entity.
        /// </summary>
        public static bool VisibleAt(Vector3 unity)
        {
            return World.VisibleAt(-unity.x, unity.z);
        }

        /// <summary>Whether a simulation position is in sensor range.</summary>
        public static bool Visible(float simX, float simY)
        {
            return World.VisibleAt(simX, simY);
        }

        /// <summary>
        /// The simulation position and config type of a unit structure or
        /// enemy by id (a rally marshals around the former; a beacon's arc is
        /// aimed about and its reward judged from the latter). False when it
        /// is not in the table.
        /// </summary>
        public static bool TryEntity(int id, out float simX, out float simY, out int type)
        {
            // Ids of 0 or below are never looked up.
            if (id > 0 && World.Entities.TryGetIndex(id, out int index))
            {
                ref var rec = ref World.Entities[index];
                simX = rec.X;
                simY = rec.Y;
                type = rec.Type;
                return true;
            }
            // On a miss the outputs are zeroed, so callers must go by the return value, not by the
            // coordinates.
            simX = 0f;
            simY = 0f;
            type = 0;
            return false;
        }

        /// <summary>
        /// The whole <see cref="EntityRecord"/> for a live structure or enemy by
        /// id, base rotation and turrets included.
        /// </summary>
        public static bool TryRecord(int id, out EntityRecord record)
        {
            // Same id rule as TryEntity: non-positive ids return false with a default record.
            if (id > 0 && World.Entities.TryGetIndex(id, out int index))
            {
                record = World.Entities[index];
                return true;
            }
            record = default;
            return false;
        }

        /// <summary>
        /// The footprint rotation (0..3) a structure's mask and door take
        /// (<c>TypeInfo.FootprintRot</c>) — the yard reads it to carry a
        /// facade to the wall side a featured door points at.
        /// </summary>
        public static int StructureRot(int id)
        {
            // Unknown or non-positive ids fall back to rotation 0.
            if (id > 0 && World.Entities.TryGetIndex(id, out int index))
            {
                ref var rec = ref World.Entities[index];
                return TypeInfo.FootprintRot(rec.Type, rec.Rot, rec.BaseRot);
            }
            return 0;
        }
    }
}
