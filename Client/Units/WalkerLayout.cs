using System;

namespace Perimeter.Client.Units
{
    /// <summary>Nudge channel of a spawned walker piece, in slot order: legs (Coxa, Femur, Tibia, Knee,
    /// Piston, Foot per leg), then weapon and spinner for turreted types, then rotor hubs for airborne
    /// types, then rack rounds, then hardpoints and their spinners. Built once per spec.</summary>
    public enum WalkerPiece
    {
        /// <summary>
        /// Body through RackRound must keep the same order as KindNodes, because the layout casts
        /// these values straight to a KindNodes index and a piece index.
        /// </summary>
        Body,
        Coxa,
        Femur,
        Tibia,
        Knee,
        Piston,
        Foot,
        Weapon,
        Spinner,
        Rotor,
        RackRound,
        Hardpoint,
        HardpointSpinner,
    }

    /// <summary>A walker's spec-derived slot layout. Pure data, no Unity API — built once per spec.</summary>
    public sealed class WalkerLayout
    {
        public const int LegPieces = 6;

        public readonly WalkerSpec Spec;
        public readonly int LegBase;
        public readonly int WeaponSlot;
        public readonly int SpinnerSlot;
        public readonly int RotorBase;
        public readonly int RackBase;
        public readonly int HardpointBase;
        public readonly int HardpointCount;
        /// <summary>The spinner's slot per hardpoint, -1 where the hardpoint has no spinner.</summary>
        public readonly int[] HardpointSpinnerSlot;
        public readonly int SlotCount;
        /// <summary>The piece kind of each slot.</summary>
        public readonly WalkerPiece[] PieceOf;
        /// <summary>Each slot's node name.</summary>
        public readonly string[] NodeOf;
        /// <summary>Each slot's <see cref="ModelPool"/> piece source index. Enum order is authoritative:
        /// the first <see cref="HardpointBase"/> slots map 1:1 to it, and each hardpoint's pair
        /// (geometry + spinner) maps to the matching <c>HardpointPieceIndex</c> pair.</summary>
        public readonly int[] PieceIndex;

        /// <summary>
        /// Indexed by (int)WalkerPiece for Body..RackRound. Hardpoint piece indices start at
        /// KindNodes.Length (11), so mount 2's spinner is 11 + 2*2 + 1 = 16.
        /// </summary>
        public static readonly string[] KindNodes = { "body", "coxa", "femur", "tibia", "knee",
            "piston", "foot", "weapon.geometry", "weapon.spinner.geometry", "rotor", "rackRound" };

        /// <summary>Piece-source index for the two mesh-bearing pieces of hardpoint <paramref name="mount"/>
        /// (geometry when not spinner, spinner when it is) — the same pairing HardpointNode uses for names.</summary>
        public static int HardpointPieceIndex(int mount, bool spinner) => KindNodes.Length + mount * 2 + (spinner ? 1 : 0);

        /// <summary>
        /// Slot example: 4 legs, a weapon with a spinner, no air, 2 rack seats and 1 hardpoint with
        /// a spinner give body 0, legs 1–24, weapon 25, spinner 26, rack 27–28, hardpoint 29, its
        /// spinner 30, and SlotCount 31.
        /// </summary>
        public WalkerLayout(WalkerSpec spec)
        {
            Spec = spec;
            int s = 1; // slot 0: body
            // legs must not be null here, unlike rackSeats and hardpointMounts. WalkerSpecs.All
            // replaces a null legs array with an empty one.
            LegBase = s; s += spec.legs.Length * LegPieces;
            WeaponSlot = spec.hasWeapon ? s++ : -1;
            // A spinner gets a slot only when there is also a weapon. hasSpinner alone adds
            // nothing.
            SpinnerSlot = spec.hasWeapon && spec.hasSpinner ? s++ : -1;
            // rotorHubs is read only when hasAir is set, and then it must not be null.
            RotorBase = s; s += spec.hasAir ? spec.rotorHubs.Length : 0;
            RackBase = s; s += spec.rackSeats?.Length ?? 0;
            var hardpoints = spec.hardpointMounts ?? Array.Empty<WalkerHardpointSpec>();
            HardpointBase = s;
            HardpointCount = hardpoints.Length;
            // All hardpoint geometry slots are contiguous, and their spinner slots follow after
            // all of them. A spinner therefore need not sit next to its own hardpoint.
            s += HardpointCount;
            HardpointSpinnerSlot = new int[HardpointCount];
            for (int m = 0; m < HardpointCount; m++)
                HardpointSpinnerSlot[m] = hardpoints[m].hasSpinner ? s++ : -1;
            SlotCount = s;

            PieceOf = new WalkerPiece[SlotCount];
            PieceOf[0] = WalkerPiece.Body;
            for (int i = 0; i < spec.legs.Length; i++)
            {
                int b = LegBase + i * LegPieces;
                PieceOf[b + 0] = WalkerPiece.Coxa; PieceOf[b + 1] = WalkerPiece.Femur;
                PieceOf[b + 2] = WalkerPiece.Tibia; PieceOf[b + 3] = WalkerPiece.Knee;
                PieceOf[b + 4] = WalkerPiece.Piston; PieceOf[b + 5] = WalkerPiece.Foot;
            }
            if (WeaponSlot >= 0) PieceOf[WeaponSlot] = WalkerPiece.Weapon;
            if (SpinnerSlot >= 0) PieceOf[SpinnerSlot] = WalkerPiece.Spinner;
            // Rotor and rack slots are exactly the gaps between consecutive bases, so each is
            // filled by range.
            for (int r = RotorBase; r < RackBase; r++) PieceOf[r] = WalkerPiece.Rotor;
            for (int r = RackBase; r < HardpointBase; r++) PieceOf[r] = WalkerPiece.RackRound;

            NodeOf = new string[SlotCount];
            PieceIndex = new int[SlotCount];
            // The loop stops at HardpointBase because hardpoint slots still hold the default Body
            // kind here and take per-mount names instead of KindNodes.
            for (int slot = 0; slot < HardpointBase; slot++)
            {
                NodeOf[slot] = KindNodes[(int)PieceOf[slot]];
                PieceIndex[slot] = (int)PieceOf[slot];
            }
            for (int m = 0; m < HardpointCount; m++)
            {
                PieceOf[HardpointBase + m] = WalkerPiece.Hardpoint;
                NodeOf[HardpointBase + m] = HardpointNode(m, false);
                PieceIndex[HardpointBase + m] = HardpointPieceIndex(m, false);
                int sp = HardpointSpinnerSlot[m];
                if (sp >= 0)
                {
                    PieceOf[sp] = WalkerPiece.HardpointSpinner;
                    NodeOf[sp] = HardpointNode(m, true);
                    PieceIndex[sp] = HardpointPieceIndex(m, true);
                }
            }
        }

        /// <summary>
        /// Example: mount 1 with spinner gives "hardpoints.1.spinner.geometry".
        /// </summary>
        public static string HardpointNode(int mount, bool spinner) => $"hardpoints.{mount}" + (spinner ? ".spinner.geometry" : ".geometry");

        /// <summary>Whether the slot holds a rack round.</summary>
        public bool IsRackRound(int slot) => slot >= RackBase && slot < HardpointBase;
    }
}
