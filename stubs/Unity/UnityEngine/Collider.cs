// Stand-in for the engine's colliders: the components exist; there is no physics.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public Bounds bounds => default;
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}
}
