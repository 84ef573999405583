/*
 * Registers the structure frame systems before the first scene loads, with StructureInit among
 * them. StructureInit loads the catalog, the model library and the structure types in its Init and
 * does nothing per frame or on shutdown.
 */
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Structures
{
    /// <summary>Loads the catalog, the model library and the structure types before the
    /// structure systems run.</summary>
    internal sealed class StructureInit : IFrameSystem
    {
        public int Order => 399;

        public string Stage => "rigs";

        public void Init()
        {
            // Catalog first, then models, then structure types; this order is kept as written.
            Catalog.Load();
            ModelLibrary.Load();
            StructureTypes.Build();
        }

        public void Frame(float dt)
        {
        }

        public void Shutdown()
        {
        }
    }

    /// <summary>Registers the structure frame systems before the first scene loads.</summary>
    public static class StructuresBoot
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            FrameSystems.Register(new StructureInit());
            // Kept in a local so the same instance can also be handed to the showcase below.
            var system = new StructureSystem();
            FrameSystems.Register(system);
            FrameSystems.Register(new BeltSystem());
            FrameSystems.Register(new PowerLineSystem());
            FrameSystems.Register(new RefitScannerSystem());
            FrameSystems.Register(new HpBarSystem());
            FrameSystems.Register(new StructureUploadSystem());
            // Both helpers are called on every boot and decide inside whether to register
            // anything.
            StructuresDevShot.RegisterIfAsked();
            StructuresShowcase.RegisterIfAsked(system);
        }
    }
}
