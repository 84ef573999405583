/*
 * Registers a new ShieldDomeSystem with FrameSystems before the first scene loads, using Unity's
 * startup hook.
 */
using Perimeter.Client;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures {
  public static class ShieldDomesBoot {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register() => FrameSystems.Register(new ShieldDomeSystem());
  }
}
