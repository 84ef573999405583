/*
 * Clears UnitsState and registers the four unit frame systems at load, before the first scene.
 * Ground converts sim cells and world points to heights. UnitHulls keeps, per owner key, the
 * unit-models string read from the session's member records. It refreshes this at most every half
 * second and resolves the model for an owner and unit type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Units
{
    internal static class UnitsBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UnitsState.Clear();
            FrameSystems.Register(new UnitAimsSystem());
            FrameSystems.Register(new UnitRigsSystem());
            FrameSystems.Register(new UnitIconsSystem());
            FrameSystems.Register(new UnitUploadSystem());
        }
    }

    // Ground heights sampled from the world height function.
    internal static class Ground
    {
        /// <summary>
        /// Both coordinates are floored to the cell corner: (3.7, 2.2) samples HeightAt(3, 2).
        /// </summary>
        public static float Cell(float simX, float simY) =>
            World.HeightAt(Mathf.Floor(simX), Mathf.Floor(simY));

        // Surface height under a world-space point.
        public static float Surface(float worldX, float worldZ) => World.HeightAt(worldX - 0.5f, worldZ - 0.5f);
    }

    // Which unit model each member's prefab uses, re-read off the member records every half second.
    internal static class UnitHulls
    {
        const float RefreshSeconds = 0.5f;
        static readonly Dictionary<string, string> ByOwner = new Dictionary<string, string>();
        /// <summary>
        /// Starting at infinity makes the first Tick refresh at once.
        /// </summary>
        static float sinceRefresh = float.PositiveInfinity;

        public static void Tick(float dt)
        {
            sinceRefresh += dt;
            if (sinceRefresh < RefreshSeconds) return;
            sinceRefresh = 0f;
            // The table is rebuilt from scratch, so owners no longer in the member records
            // disappear at the next refresh.
            ByOwner.Clear();
            GameSession.Current?.State?.members?.ForEach(Collect);
        }

        static readonly Action<string, Perimeter.Protocol.MemberState> Collect = (key, member) =>
        {
            // A null models string is stored as empty, so the owner still counts as known.
            if (member != null) ByOwner[key] = member.unitModels ?? "";
        };

        // The model for an owner's unit type, or 0 for stock.
        public static int For(string owner, int type)
        {
            // A missing or unknown owner falls back to 0 without parsing.
            if (string.IsNullOrEmpty(owner) || !ByOwner.TryGetValue(owner, out var raw)) return 0;
            return PackedUnitModels.ModelFor(raw, type);
        }

        public static void Reset()
        {
            ByOwner.Clear();
            // Resetting to infinity forces a refresh on the next Tick.
            sinceRefresh = float.PositiveInfinity;
        }
    }
}
