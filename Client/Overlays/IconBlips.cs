using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Icon mode's blips: in icon mode every enemy that was detected but is
    /// not visible right now reads as a haloed ring on a camera-facing
    /// billboard, lifted over the ground it stands on. While icon mode is
    /// off this pass draws nothing.
    /// </summary>
    public sealed class IconBlips : IOverlay
    {
        // The blip glyph's on-screen size in pixels.
        const float IconPx = 18f;
        // Raise the blip off the terrain so it rides the hill the entity
        // stands on.
        const float Lift = 0.30f;
        // The ring's radius and stroke width.
        const float Radius = 0.24f;
        const float Line = 0.075f;
        // A dark halo under the stroke, reaching Halo past it on each side,
        // so the stroke stays legible over any ground. Drawn first so the
        // bright stroke wins where the two meet.
        const float Halo = 0.07f;
        const float HaloAlpha = 0.6f;

        MarkPool _halo;
        MarkPool _ring;

        public int Count { get; private set; }

        public void Init()
        {
            // hw is half the stroke width. With the defaults the ring spans 0.2025 to 0.2775 and
            // the halo spans 0.1325 to 0.3475.
            float hw = Line / 2f, hc = hw + Halo;
            _halo = new MarkPool("IconBlipHalo", OverlayMeshes.BillboardRing(
                    "OverlayBlipHalo", Radius - hc, Radius + hc, 32), OverlayDraw.Mark("IconBlipHalo", OverlayQueue.IconBlips, true, false, false));
            _ring = new MarkPool("IconBlip", OverlayMeshes.BillboardRing(
                    "OverlayBlipRing", Radius - hw, Radius + hw, 32), OverlayDraw.Mark("IconBlip", 3201, true, false, false));
        }

        public void Frame(in OverlayFrame f)
        {
            Count = 0;
            // Count is reset before the early return, so it reads 0 while icon mode is off.
            if (!f.IconMode) return;
            // Screen pixels to world units (viewHeight / screenHeight),
            // times the glyph size.
            float px = World.ViewHeight / Mathf.Max(1, Screen.height) * IconPx;
            var s = new Vector3(px, px, px);
            Color stroke = OverlayDraw.Hex(0xD7452F);
            Color halo = new Color(0f, 0f, 0f, HaloAlpha);
            EntityTable ents = World.Entities;
            for (int i = 0; i < ents.Count; i++)
            {
                ref EntityRecord rec = ref ents[i];
                if (rec.Kind != EntityKind.Enemy) continue;
                bool visible = World.VisibleAt(rec.X, rec.Y);
                bool detected = World.DetectedAt(rec.X, rec.Y);
                // Only enemies that are detected but not currently visible get a blip; a visible
                // enemy draws as itself.
                if (visible || !detected) continue;
                // Terrain height is sampled at the entity's floored cell, not at its exact
                // position.
                float h = World.HeightAt(Mathf.Floor(rec.X), Mathf.Floor(rec.Y));
                Matrix4x4 m = Matrix4x4.TRS(OverlayDraw.W(rec.X, h + Lift, rec.Y), f.CameraRotation, s);
                _halo.Add(in m, halo);
                _ring.Add(in m, stroke);
                Count++;
            }
        }

        public int Submit(Camera camera) =>
            _halo.Submit(camera) + _ring.Submit(camera);

        public void Shutdown()
        {
            _halo?.Release();
            _ring?.Release();
        }
    }
}
