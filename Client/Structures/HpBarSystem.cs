using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// A health bar over every standing structure that has taken damage: a dark back and a fill
    /// whose length is the hit points left, turning from green to red as they fall.
    /// </summary>
    internal sealed class HpBarSystem : IFrameSystem
    {
        const float Width = 1.2f, Thickness = 0.14f, Lift = 0.45f;
        DrawPool _back, _fill;

        public int Order => 796;
        public string Stage => "overlays";

        public void Init()
        {
            _back = PoolRegistry.Add(new DrawPool("HpBarBack", StructureAssets.Quad, 0,
                StructureAssets.OverlayMaterial("HpBarBack", 3006, false, CullMode.Off), false, false, true));
            _fill = PoolRegistry.Add(new DrawPool("HpBarFill", StructureAssets.Quad, 0,
                StructureAssets.OverlayMaterial("HpBarFill", 3007, false, CullMode.Off), false, false, true));
        }

        public void Shutdown() { }

        public void Frame(float dt)
        {
            long started = StructureTimings.Start();
            try
            {
                EntityRecord[] items = World.Entities.Items;
                int count = World.Entities.Count;
                // The colour rides in the owner slot, as in the other overlays.
                var state = new Vector4(1f, 0f, 1f, 0f);
                for (int i = 0; i < count; i++)
                {
                    ref EntityRecord e = ref items[i];
                    if (e.Kind != EntityKind.Structure || StructureTypes.IsSite(e.State)) continue;
                    var info = StructureTypes.Get(e.Type);
                    float max = info != null ? info.MaxHp : 100f;
                    if (max <= 0f || e.Hp >= max) continue;
                    float left = Mathf.Clamp01(e.Hp / max);
                    float height = info != null ? info.Height : 1f;
                    var model = ModelLibrary.ForType(e.Type);
                    if (model != null && model.height > 0f) height = model.height;
                    float ground = World.HeightAt(Mathf.FloorToInt(e.X), Mathf.FloorToInt(e.Y));
                    Vector3 centre = Coords.WorldToUnity(e.X, ground + height + Lift, e.Y);
                    // The bars lie flat, read from above like the rest of the overlays.
                    var flat = Quaternion.Euler(90f, 0f, 0f);
                    _back.Add(Matrix4x4.TRS(centre, flat, new Vector3(Width, Thickness, 1f)),
                        new Vector4(0.05f, 0.05f, 0.05f, 0.8f), state);
                    // The fill keeps its left end on the back's left end as it shrinks.
                    Vector3 shift = new Vector3(-(1f - left) * Width * 0.5f, 0.01f, 0f);
                    var colour = Color.Lerp(Color.red, Color.green, left).linear;
                    _fill.Add(Matrix4x4.TRS(centre + shift, flat, new Vector3(Width * left, Thickness, 1f)),
                        new Vector4(colour.r, colour.g, colour.b, 0.95f), state);
                }
            }
            finally { StructureTimings.Stop(StructureTimings.Overlays, started); }
        }
    }
}
