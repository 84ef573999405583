/*
 * Declares entity-picking delegates over an entity record, the cursor kinds, and the
 * radius-and-height pick volume that a bounds sampler returns.
 */
using UnityEngine;

namespace Perimeter.Client.Input
{
    public delegate PickBounds BoundsSampler(in EntityRecord e);
    public delegate bool EntityFilter(in EntityRecord e);

    public enum CursorKind
    {
        Default,
        Route,
        Select,
        Move,
        Attack,
        Repair,
        Build,
        Reclaim,
        Demolish,
    }

    public struct PickBounds
    {
        public float Radius;
        public float Height;
    }
}
