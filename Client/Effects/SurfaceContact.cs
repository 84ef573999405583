using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Contact sample on a renderable surface.
    ///
    /// Mesh and submesh select the renderable geometry. Point and normal are
    /// the stored world contact sample. LocalPoint and LocalNormal hold the
    /// same sample relative to the renderer.
    /// </summary>
    public struct SurfaceContact
    {
        /// <summary>
        /// A default contact has Valid false, so zeroed or unfilled storage reads as no contact.
        /// </summary>
        public bool Valid;
        public int Target;
        public int Generation;
        public int Part;
        public Mesh Mesh;
        public int Submesh;
        public Vector3 Point;
        public Vector3 Normal;
        public Vector3 LocalPoint;
        public Vector3 LocalNormal;
    }

    /// <summary>
    /// Mesh and Submesh pick geometry as in SurfaceContact; Matrix gives its placement.
    /// </summary>
    public struct SurfacePart
    {
        public Mesh Mesh;
        public int Submesh;
        public Matrix4x4 Matrix;
    }
}
