using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// Shared effect meshes, built once. Projectile shells and tiny simulated
    /// spatter use one centered cube: the 1.414 m diagonal carries its shell's
    /// nose-to-tail axis (2 m at the classic ×1.414 scale).
    public static class Meshes
    {
        /// <summary>
        /// Built on the first call and returned to every later caller. All body batches share this
        /// one Mesh instance, so it must not be edited per user.
        /// </summary>
        static Mesh box;

        public static Mesh Box()
        {
            if (box != null) return box;
            // 24 vertices, 4 per face rather than 8 shared corners, so each face carries its own
            // flat normal. The 36 indices are 6 faces × 2 triangles × 3.
            var v = new Vector3[24];
            var n = new Vector3[24];
            var t = new int[36];
            Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up,
                                Vector3.down, Vector3.forward, Vector3.back };
            for (int i = 0; i < 6; i++)
            {
                Vector3 f = faces[i];
                // Rotating the components of an axis-aligned unit vector gives a perpendicular
                // one. For f = right (1,0,0): u = (0,0,1) and w = f × u = (0,-1,0).
                Vector3 u = new Vector3(f.y, f.z, f.x);
                Vector3 w = Vector3.Cross(f, u);
                // Face centre at half an edge out, so the cube spans -0.5..0.5 on each axis. That
                // makes a 1 m edge and a √2 ≈ 1.414 m face diagonal.
                Vector3 c = f * 0.5f;
                v[i * 4] = c - u * 0.5f - w * 0.5f;
                v[i * 4 + 1] = c + u * 0.5f - w * 0.5f;
                v[i * 4 + 2] = c + u * 0.5f + w * 0.5f;
                v[i * 4 + 3] = c - u * 0.5f + w * 0.5f;
                for (int k = 0; k < 4; k++) n[i * 4 + k] = f;
                t[i * 6] = i * 4; t[i * 6 + 1] = i * 4 + 1; t[i * 6 + 2] = i * 4 + 2;
                t[i * 6 + 3] = i * 4; t[i * 6 + 4] = i * 4 + 2; t[i * 6 + 5] = i * 4 + 3;
            }
            box = new Mesh { name = "EffectBox", vertices = v, normals = n, triangles = t };
            box.RecalculateBounds();
            return box;
        }
    }

    /// Authoritative muzzle-tip and target-point resolution (LASERS.md,
    /// SHOT_EFFECTS.md): live interpolated registry state plus the posed
    /// rigs, or — under headless replay, where the source shows no models —
    /// recomputed from type/id with the same sim-to-world mapping as the
    /// shared bar.
    public static class Muzzles
    {
        /// Shot mounts: a turret in primary or alternate centreline motion,
        /// and the rocket rack's own aim-row origin (CANON_SURFACE_TABLE).
        public const int MainGun = -1, Rack = -2;

        /// The classic tip recipe for non-visible entities: the cell centre
        /// over the anchor, raised by the perimeter-derived axis height.
        public static Vector3 Tower(int id, int type, float simX, float simY)
        {
            // The centre offset depends on the structure's current rotation, so a rotated building
            // gets a different muzzle cell.
            Vector2 c = TypeInfo.CentreOffset(type, CoreBridge.StructureRot(id));
            return CoreBridge.AboveCell(simX + c.x, simY + c.y, TypeInfo.TowerMuzzleHeight(type));
        }

        public static Vector3 Mover(int type, float simX, float simY) =>
            CoreBridge.AboveGround(simX, simY, TypeInfo.MoverMuzzleHeight(type));

        /// A mount's posed tip and instantaneous axis — the effect authority's
        /// owned poses (LASERS.md "Muzzle origins"), false when this entity is
        /// not posed (a visual-only non-visible tower, or one without poses).
        public static bool Posed(int id, int type, int mount, int barrel,
                                 out Vector3 tip, out Vector3 axis)
        {
            // Structures are resolved by barrel alone; the mount argument is not passed on for
            // them.
            if (TypeInfo.IsStructure(type))
                return Structures.StructureMuzzles.Tip(id, barrel, out tip, out axis);
            var source = RigPoses.UnitMuzzle;
            // With no unit pose source registered, unit mounts always report unposed and the
            // caller takes the classic tip.
            if (source != null) return source(id, mount, barrel, out tip, out axis);
            // Zeroed outputs on the unposed path; callers must check the return value before using
            // tip or axis.
            tip = axis = default(Vector3);
            return false;
        }

        /// Tip of a bolt's source, falling back to a classic computation when
        /// its model is not visible or not yet posed.
        public static bool Of(int id, out Vector3 pos, out int type) =>
            Of(id, MainGun, -1, out pos, out type);

        public static bool Of(int id, int mount, int barrel,
                              out Vector3 pos, out int type)
        {
            float x, y;
            // Returns false only for an entity the core no longer knows. Every known entity yields
            // a position, posed or classic.
            if (!CoreBridge.TryEntity(id, out x, out y, out type))
            {
                pos = default(Vector3);
                return false;
            }
            Vector3 axis;
            if (Posed(id, type, mount, barrel, out pos, out axis)) return true;
            pos = TypeInfo.IsStructure(type)
                ? Tower(id, type, x, y) : Mover(type, x, y);
            return true;
        }

        /// A unit's CURRENT lens-bearing tip — the bounded primary
        /// front-lens stream emission point (LASERS.md "Source/target
        /// observability"): false for a dead or hidden source, which emits
        /// nothing; an unposed source falls back to its classic tip.
        public static bool Lens(int id, out Vector3 pos)
        {
            float x, y;
            int type;
            // Unlike Of, a source standing outside the visible area also returns false.
            if (!CoreBridge.TryEntity(id, out x, out y, out type) ||
                !CoreBridge.Visible(x, y))
            {
                pos = default(Vector3);
                return false;
            }
            Vector3 axis;
            if (!Posed(id, type, MainGun, 0, out pos, out axis))
                pos = Mover(type, x, y);
            return true;
        }

        /// Target point: the target's live representation head height when its
        /// model is visible, else its classic hit height above a fallback.
        public static Vector3 Target(int target, float fallbackX,
                                     float fallbackY, float fallbackLift)
        {
            float x, y;
            int type;
            // A known target is placed from its type's hit height alone; the posed rigs are not
            // consulted here.
            if (CoreBridge.TryEntity(target, out x, out y, out type))
            {
                if (TypeInfo.IsStructure(type))
                {
                    Vector2 c = TypeInfo.CentreOffset(type, CoreBridge.StructureRot(target));
                    return CoreBridge.AboveCell(x + c.x, y + c.y, TypeInfo.HitHeight(type));
                }
                return CoreBridge.AboveGround(x, y, TypeInfo.HitHeight(type));
            }
            // A target no longer known to the core still gets an impact point, taken from the
            // caller's fallback coordinates and lift.
            return CoreBridge.AboveGround(fallbackX, fallbackY, fallbackLift);
        }
    }
}
