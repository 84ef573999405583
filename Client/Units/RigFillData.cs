/*
 * Fill records: items with lane ranges, and lanes that hold a raw instance-data destination.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
    public struct FillItem
    {
        public int PartsBase;
        public int LaneStart, LaneCount;
        public int Rank, RankBase;
        public float4 Owner, Lit, Dark;
    }

    public struct FillLane
    {
        public int Slot;
        public int VarIndex;
        public bool Identity;
        public Affine Offset;
        /// <summary>
        /// The attribute lets a job struct carry this raw pointer, and Unity's safety checks then
        /// ignore it.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        public unsafe InstanceData* Dst;
    }
}
