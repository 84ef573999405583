/*
 * Renders unit-model preview stills and caches each one by unit type, model and colour, so repeat
 * requests reuse the same texture. On a cache miss, Get looks up the model entry and calls Render.
 * Render creates a hidden orthographic camera and render target the first time it runs, then
 * reuses them for every later still. It frames the model's bounds, draws the model's meshes tinted
 * with the owner colour, and copies the target into a new texture. Dispose destroys the cached
 * stills and the camera rig.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Units;
using UnityEngine;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// Stills of the unit models for the customization wells: each unit, model and colour is drawn
    /// once by a camera of its own into a texture, and kept until disposed.
    /// </summary>
    public sealed class ModelPreview : IDisposable
    {
        public const int Size = 256;

        private static readonly int OwnerColorId = Shader.PropertyToID("_OwnerColor");

        /// <summary>
        /// A colour that differs at all makes a separate entry, and every entry stays until
        /// Dispose.
        /// </summary>
        private readonly Dictionary<(int, int, Color), Texture2D> stills = new Dictionary<(int, int, Color), Texture2D>();
        private GameObject rig;
        private Camera camera;
        private RenderTexture target;

        /// <summary>How many stills the camera has rendered.</summary>
        public int Rendered { get; private set; }

        /// <summary>The still of a unit's model in the given colour.</summary>
        public Texture2D Get(int unitType, int model, Color colour)
        {
            var key = (unitType, model, colour);
            if (!stills.TryGetValue(key, out var still))
            {
                // If the specific model key is missing, this falls back to the type's default
                // model; if that is null too, Render draws nothing and the still is only the clear
                // background.
                still = Render(ModelLibrary.TryGet(UnitTypes.UnitModelKey(unitType, model, 0), out ModelEntry entry) ? entry : ModelLibrary.ForType(unitType), colour);
                still.name = "unit-" + unitType + "-" + model;
                stills[key] = still;
            }
            return still;
        }

        private Texture2D Render(ModelEntry entry, Color colour)
        {
            if (rig == null)
            {
                rig = new GameObject("ModelPreview");
                camera = rig.AddComponent<Camera>();
                // The camera stays disabled so it draws only on the explicit Render call below.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                camera.orthographic = true;
                target = new RenderTexture(Size, Size, 24);
                camera.targetTexture = target;
            }
            // A three-quarter view from the front, framing the model's bounds.
            Bounds bounds = entry != null ? entry.bounds : new Bounds(Vector3.zero, Vector3.one);
            // For the null-entry unit cube, the extents magnitude is about 0.87, which gives an
            // orthographic size of about 0.95 and a camera distance of about 3.46.
            float reach = Mathf.Max(0.5f, bounds.extents.magnitude);
            camera.orthographicSize = reach * 1.1f;
            camera.transform.position = bounds.center + Quaternion.Euler(30f, -135f, 0f) * Vector3.back * reach * 4f;
            camera.transform.LookAt(bounds.center);
            // The far plane at twice the camera distance keeps the whole bounds sphere inside the
            // view.
            camera.farClipPlane = reach * 8f;
            if (entry != null)
            {
                var block = new MaterialPropertyBlock();
                block.SetColor(OwnerColorId, colour.linear);
                foreach (ModelPool pool in entry.pools)
                {
                    if (pool.mesh == null || pool.material == null) continue;
                    // Meshes are queued for this camera only, so they must be submitted before
                    // camera.Render.
                    Graphics.RenderMesh(new RenderParams(pool.material) { camera = camera, matProps = block }, pool.mesh, pool.submesh, pool.restToModel);
                }
            }
            camera.Render();
            var still = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            RenderTexture previous = RenderTexture.active;
            // ReadPixels reads from the active render texture, so the previous one is restored
            // afterwards.
            RenderTexture.active = target;
            still.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            still.Apply();
            RenderTexture.active = previous;
            Rendered++;
            return still;
        }

        public void Dispose()
        {
            foreach (var still in stills.Values) UnityEngine.Object.Destroy(still);
            stills.Clear();
            // The rig, camera and target exist only after the first Render.
            if (rig == null) return;
            camera.targetTexture = null;
            target.Release();
            UnityEngine.Object.Destroy(rig);
            rig = null;
        }
    }
}
