/*
 * Keeps a fixed set of point lights under one root and hands them out either as timed flashes,
 * which Update fades and returns to the pool, or as held lights the caller drives through a handle
 * until Release. Take looks for a free slot round-robin from a cursor; when every slot is busy, it
 * takes over the timed flash closest to its end and skips held ones. Live, HeldCount and PeakLive
 * follow slots as they change state. Each slot's Generation goes up on Hold and on Park, so
 * handles to a reused slot stop matching. Init must run before any Flash or Hold.
 */
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>A fixed pool of point lights for the bursts. Each eases its intensity out over the flash's life;
/// <see cref="Hold"/> takes one the caller keeps, for a beam or a fire, and <see cref="Move"/>, <see cref="SetLevel"/>
/// and <see cref="Release"/> drive it.</summary>
public sealed class FlashLights
{
    /// <summary>
    /// 96 fits in the low eight bits of a handle, which Valid and the setters mask with 0xFF.
    /// </summary>
    public const int PoolSize = 96;
    /// <summary>
    /// Held lights are capped at half the pool, so at least 48 slots are never held and Take's
    /// takeover pass has a candidate.
    /// </summary>
    private const int HeldBudget = 48;

    private readonly Slot[] slots = new Slot[PoolSize];
    private GameObject root;
    /// <summary>
    /// Where the next free-slot search starts. It moves past each slot handed out, so reuse rotates
    /// through the pool.
    /// </summary>
    private int cursor;
    public int Live; // lights running right now, flashes and held alike
    public int HeldCount; // the held ones, fires and beams
    public int PeakLive;

    public void Init()
    {
        // The root is kept across scene loads. Shutdown destroys it along with every light beneath
        // it.
        root = new GameObject("PerimeterEffectLights");
        Object.DontDestroyOnLoad(root);
        for (int i = 0; i < PoolSize; i++)
        {
            GameObject go = new GameObject("FlashLight");
            go.transform.SetParent(root.transform, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            // Shadows are off, and the light stays disabled at zero intensity until Flash or Hold
            // claims the slot.
            light.shadows = LightShadows.None;
            light.intensity = 0f;
            light.enabled = false;
            slots[i].Light = light;
            slots[i].Transform = go.transform;
        }
    }

    public void Shutdown()
    {
        if (root != null)
        {
            Object.Destroy(root);
        }

        root = null;
    }

    private int Take()
    {
        for (int i = 0; i < PoolSize; i++)
        {
            int index = (cursor + i) % PoolSize;
            if (!slots[index].Busy)
            {
                cursor = (index + 1) % PoolSize;
                return index;
            }
        }

        // No free slot: take the unheld slot with the least Remaining, the flash nearest to going
        // dark. If no unheld slot existed, this would return -1.
        int soonest = -1;
        for (int i = 0; i < PoolSize; i++)
        {
            if (slots[i].Held)
            {
                continue;
            }

            if (soonest < 0 || slots[i].Remaining < slots[soonest].Remaining)
            {
                soonest = i;
            }
        }

        // The taken slot was already counted in Live and the caller's Live++ counts it again, so
        // it is dropped here to keep the total right.
        if (soonest >= 0)
        {
            Live--;
        }

        return soonest;
    }

    public void Flash(in FlashSpec spec, Vector3 pos) { Flash(in spec, pos, spec.Color); }

    public void Flash(in FlashSpec spec, Vector3 pos, Color tint)
    {
        int slot = Take();
        if (slot < 0)
        {
            return;
        }

        ref Slot s = ref slots[slot];
        s.Busy = true;
        s.Held = false;
        // Update counts Remaining down from Life. A Life of 0 parks the slot on the next Update.
        s.Remaining = spec.Life;
        s.Life = spec.Life;
        s.Intensity = spec.Intensity;
        s.Falloff = spec.Falloff;
        s.Transform.position = pos;
        s.Light.color = tint;
        s.Light.range = spec.Radius;
        s.Light.intensity = spec.Intensity;
        s.Light.enabled = true;
        Live++;
        if (Live > PeakLive)
        {
            PeakLive = Live;
        }
    }

    /// <summary>Holds a light until <see cref="Release"/>, the peak intensity from the spec; the returned handle is the
    /// slot and a generation, so a stale handle does nothing.</summary>
    public int Hold(in FlashSpec spec, Vector3 pos)
    {
        // Remaining stays 0 and Update skips held slots, so the light keeps full intensity until
        // SetLevel or Release.
        if (HeldCount >= HeldBudget)
        {
            return -1;
        }

        int slot = Take();
        if (slot < 0)
        {
            return -1;
        }

        ref Slot s = ref slots[slot];
        s.Busy = true;
        s.Held = true;
        s.Remaining = 0f;
        s.Intensity = spec.Intensity;
        // Bumped so that handles from earlier uses of this slot no longer validate.
        s.Generation++;
        s.Transform.position = pos;
        s.Light.color = spec.Color;
        s.Light.range = spec.Radius;
        s.Light.intensity = spec.Intensity;
        s.Light.enabled = true;
        Live++;
        HeldCount++;
        if (Live > PeakLive)
        {
            PeakLive = Live;
        }

        // Example: slot 5 at generation 3 gives 5 | 768 = 773. Valid splits it back into 773 &
        // 0xFF = 5 and 773 >> 8 = 3.
        return slot | (s.Generation << 8);
    }

    private bool Valid(int handle)
    {
        if (handle < 0)
        {
            return false;
        }

        int slot = handle & 0xFF;
        // Only held slots match, so a handle whose slot has since been parked or reused as a timed
        // flash is ignored.
        return slots[slot].Held && slots[slot].Generation == (handle >> 8);
    }

    public void Move(int handle, Vector3 pos)
    {
        if (!Valid(handle))
        {
            return;
        }

        slots[handle & 0xFF].Transform.position = pos;
    }

    public void SetLevel(int handle, float level)
    {
        if (!Valid(handle))
        {
            return;
        }

        ref Slot s = ref slots[handle & 0xFF];
        // level scales the stored peak: for example, 0.5 on a 6-candela hold gives 3.
        s.Light.intensity = s.Intensity * level;
    }

    public void SetColor(int handle, Color color)
    {
        if (!Valid(handle))
        {
            return;
        }

        slots[handle & 0xFF].Light.color = color;
    }

    public void Release(int handle)
    {
        if (!Valid(handle))
        {
            return;
        }

        Park(ref slots[handle & 0xFF]);
        Live--;
        HeldCount--;
    }

    private static void Park(ref Slot s)
    {
        // Returns a slot to the free set. The generation bump also voids any handle still out.
        s.Busy = false;
        s.Held = false;
        s.Remaining = 0f;
        s.Generation++;
        s.Light.intensity = 0f;
        s.Light.enabled = false;
    }

    public void Update(float dt)
    {
        for (int i = 0; i < PoolSize; i++)
        {
            ref Slot s = ref slots[i];
            if (!s.Busy || s.Held)
            {
                continue;
            }

            s.Remaining -= dt;
            if (s.Remaining <= 0f)
            {
                Park(ref s);
                Live--;
            }
            else
            {
                // Fades as (Remaining/Life)^Falloff. For Blast (Life 0.14 s, Falloff 2.2) with
                // 0.07 s left, that is 0.5^2.2 ≈ 0.22 of its peak.
                float t = Mathf.Min(1f, s.Remaining / s.Life);
                s.Light.intensity = s.Intensity * Mathf.Pow(t, s.Falloff);
            }
        }
    }

    private struct Slot
    {
        public Light Light;
        public Transform Transform;
        public bool Busy;
        public bool Held;
        public float Remaining;
        public float Life;
        public float Intensity;
        public float Falloff;
        public int Generation;
    }
}
