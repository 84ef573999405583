/*
 * Before the first scene loads, Unity calls Register, which hands seven environment frame systems
 * to FrameSystems in the order listed. EnvironmentState is static storage those systems share: the
 * terrain field, its surface mesh and index array, and a heights version counter, plus a helper
 * that loads shaders from the PerimeterEnv resources folder.
 */
using Perimeter.Client;
using UnityEngine;

namespace Perimeter.Client.Environment {
    /// <summary>Registers every environment frame system.</summary>
    public static class EnvironmentBoot {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() {
            FrameSystems.Register(new TerrainSystem());
            FrameSystems.Register(new EnvironmentLighting());
            FrameSystems.Register(new FogOfWarSystem());
            FrameSystems.Register(new PropSystem());
            FrameSystems.Register(new MeteorFields());
            FrameSystems.Register(new GroundPatches());
            FrameSystems.Register(new CommanderZoneFloor());
        }
    }

    /// <summary>Shared terrain state across the environment systems.</summary>
    public static class EnvironmentState {
        public static TerrainField Field;
        public static Mesh SurfaceMesh;
        public static int[] SurfaceIndices;
        public static int HeightsVersion;

        public static Shader LoadShader(string name) {
            var shader = Resources.Load<Shader>("PerimeterEnv/" + name);
            // A missing shader is only logged; null is still returned, so callers must cope with
            // it.
            if (shader == null) Debug.LogError(
                "Environment: shader PerimeterEnv/" + name + " not found");
            return shader;
        }
    }
}
