using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Uploads and draws this frame's effects, adding the time spent to the effects system's busy ticks.</summary>
public sealed class EffectsUpload : IFrameSystem
{
    public int Order { get { return 900; } }
    public string Stage { get { return "uploads"; } }

    public void Init() { }
    public void Shutdown() { }

    public void Frame(float dt)
    {
        EffectsSystem effects = EffectsSystem.Instance;
        if (effects == null)
        {
            return;
        }

        // The span covers only the upload and draw, and BusyTicks accumulates raw Stopwatch ticks,
        // not seconds or milliseconds.
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        effects.Context.UploadAndDraw(CoreBridge.Camera);
        effects.BusyTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
    }
}
