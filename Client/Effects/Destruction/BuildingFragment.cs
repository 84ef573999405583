namespace Perimeter.Client.Effects.Destruction;

using UnityEngine;

/// <summary>One building fragment: its mesh, the pivot it is placed at, and
/// its local bounds half-extent (drives debris mass).</summary>
public sealed class BuildingFragment {
    public Mesh Mesh;
    public Vector3 Pivot;
    /// <summary>
    /// Its length weights the debris, and it is also the physics body's half-extent.
    /// </summary>
    public Vector3 Half;
}
