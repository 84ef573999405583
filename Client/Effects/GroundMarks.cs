using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Weapon ground marks, forwarded to <see cref="GroundMarkPools"/> with the x axis
    /// mirrored into its frame.
    /// </summary>
    public static class GroundMarks
    {
        public static void Scorch(EffectsContext fx, Vector3 ground, float radius)
        {
            if (radius <= 0f)
            {
                return;
            }

            // x is negated into the pool's frame. z is passed through unchanged.
            fx.MarkPools.Scorch(-ground.x, ground.z, radius);
        }

        public static void Impact(EffectsContext fx, Vector3 at, float size, bool onStructures)
            => fx.MarkPools.Impact(-at.x, at.y, at.z, size, onStructures);

        public static void Burn(EffectsContext fx, Vector3 from, Vector3 to, float width)
            => fx.MarkPools.Burn(-from.x, from.z, -to.x, to.z, width);
    }
}
