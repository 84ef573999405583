using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Resets and registers the feeds, then registers the effects systems with the frame loop.</summary>
public static class EffectsBoot
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Register()
    {
        // Reset runs first so the feeds are empty before RegisterAll adds them.
        CombatFeeds.Reset();
        CombatFeeds.RegisterAll();
        FrameSystems.Register(new EffectsSystem());
        FrameSystems.Register(new EffectsUpload());
        FrameSystems.Register(new FxDevEntry());
    }
}
