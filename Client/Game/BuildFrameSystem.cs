using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The building seam's frame slot, in the <c>game</c> stage at order 51.
    /// </summary>
    internal sealed class BuildFrameSystem : IFrameSystem
    {
        /// <summary>
        /// Runs within the game stage at this order number.
        /// </summary>
        public int Order => 51;

        public string Stage => "game";

        public void Init()
        {
            GameBuild.Initialize();
        }

        public void Frame(float dt)
        {
            GameBuild.Frame(dt);
        }

        public void Shutdown()
        {
            GameBuild.Shutdown();
        }

        /// <summary>
        /// Registers the slot once at load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            FrameSystems.Register(new BuildFrameSystem());
        }
    }
}
