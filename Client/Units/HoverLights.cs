using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Units {
    /// Ground feedback for hovering units: hover models and couriers cast a
    /// small cyan ground light. A fixed pool of shadowless point lights is
    /// repositioned over each frame's qualifying units, and unplaced lights
    /// switch off.
    public static class HoverLights {
        /// <summary>
        /// A hard cap shared by hover units and couriers. Once all 48 are placed, further units get
        /// no light this frame.
        /// </summary>
        private const int PoolSize = 48;
        private const float IntensityPerWidth2 = 1.4f;
        private const float RadiusPerWidth = 1.5f;
        private const float MinRadius = 0.5f;
        private const float SurfaceClear = 0.08f;
        private const float MinDrop = 0.09f;
        private const float BottomInset = 0.025f;
        private const float CourierWidth = 0.53f;
        private const float CourierLift = 0.05f;
        private static readonly Color Cyan = new Color(0.14509805f, 0.8745098f, 1f, 1f);

        private struct Emitter {
            public bool Hovers;
            /// Widest footprint axis in METRES.
            public float Width;
            /// Light height above the chassis origin: the body's underside less
            /// an inset, at least MinDrop.
            public float Drop;
        }

        private static readonly Dictionary<UnitRigModel, Emitter> Emitters
            = new Dictionary<UnitRigModel, Emitter>();
        private static GameObject root;

        private static Light[] lights;

        private static int used;

        public static void Clear() {
            // The root survives scene loads, so this is its only teardown. The pool is rebuilt on
            // the next Update.
            if (root != null) Object.Destroy(root);
            root = null;
            lights = null;
            used = 0;
            Emitters.Clear();
        }

        /// Repositions the pool over this frame's qualifying interpolated units
        /// and switches off the remainder.
        public static void Update(int frame) {
            if (lights == null) Create();
            // prev counts the lights lit last frame, so only lights beyond this frame's count need
            // switching off.
            int prev = used;
            used = 0;
            var pool = UnitJobs.Units;
            foreach (var unit in UnitsState.Units.Values) {
                if (used >= PoolSize) break;
                if (unit.Hidden || unit.Unbuilt || unit.SeenFrame != frame) continue;
                var emitter = EmitterOf(unit.Model);
                if (!emitter.Hovers) continue;
                var chassis = unit.Slot >= 0 && pool != null
                    ? pool.Parts[unit.Slot * UnitPool.Stride].ToMatrix()
                    : unit.Parts[0];
                // At the body's underside, but never closer to the ground
                // surface than SurfaceClear.
                float height = Mathf.Max(Ground.Surface(unit.X, unit.Z) + SurfaceClear, chassis.m13 + emitter.Drop);
                Place(new Vector3(chassis.m03, height, chassis.m23), emitter.Width);
            }
            // Couriers: one cyan light per visible courier over its pad.
            foreach (var pad in Couriers.Pads.Values) {
                for (int s = 0; s < pad.Couriers.Length && used < PoolSize; s++) {
                    var courier = pad.Couriers[s];
                    if (courier == null || !courier.Visible || !pad.Slots[s].Present) continue;
                    var chassis = courier.Parts[0];
                    Place(new Vector3(chassis.m03, chassis.m13 + CourierLift, chassis.m23), CourierWidth);
                }
            }
            for (int i = used; i < prev; i++) lights[i].enabled = false;
        }

        private static void Place(Vector3 position, float width) {
            var light = lights[used++];
            light.transform.position = position;
            // Intensity grows with footprint area: width 1 gives 1.4 / π ≈ 0.45. Range is 1.5 ·
            // width with a floor of 0.5, so width 0.2 still reaches 0.5.
            light.intensity = IntensityPerWidth2 * width * width / Mathf.PI;
            light.range = Mathf.Max(MinRadius, width * RadiusPerWidth);
            light.enabled = true;
        }

        private static void Create() {
            root = new GameObject("PerimeterUnitHoverLights");
            Object.DontDestroyOnLoad(root);
            lights = new Light[PoolSize];
            for (int i = 0; i < PoolSize; i++) {
                var go = new GameObject("HoverLight");
                go.transform.SetParent(root.transform, false);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = Cyan;
                light.intensity = 0f;
                light.enabled = false;
                lights[i] = light;
            }
        }

        /// A model's emitter: models with a hover bob and known body bounds
        /// get a light sized by their footprint.
        private static Emitter EmitterOf(UnitRigModel model) {
            // Non-hovering models cache a default Emitter too, so the bounds lookup runs only once
            // per model.
            if (Emitters.TryGetValue(model, out var cached)) return cached;
            var computed = default(Emitter);
            if (model.Spec.hoverBob > 0f && UnitsDraw.BodyBounds(model, out var bounds)) {
                computed.Hovers = true;
                computed.Width = Mathf.Max(bounds.size.x, bounds.size.z);
                // Drop is floored at MinDrop even when the body's underside sits lower.
                computed.Drop = Mathf.Max(MinDrop, bounds.min.y - BottomInset);
            }
            Emitters[model] = computed;
            return computed;
        }
    }
}
