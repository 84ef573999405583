using System;
using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Shield light emission. Each structure's <c>light.emitter</c> anchor is a point light
    /// while that structure projects a shield, and only then.
    ///
    /// <para><b>Persistent, and budgeted.</b> A structure's lamp never follows the camera.
    /// It stays lit whether or not that structure is on screen. It is released only when
    /// the structure stops projecting or leaves the read set.</para>
    ///
    /// <para><b>The budget.</b> Beyond <see cref="Budget"/> lights, new structures stay
    /// dark. Held slots keep theirs, and only a vacated slot lights a new structure.</para>
    /// </summary>
    public sealed class ShieldEmitterLights
    {
        /// <summary>The emitter colour: the shield hue.</summary>
        private const int ColorHex = ShieldLook.ColorHex;
        /// <summary>
        /// Applied as this divided by π, about 2.55.
        /// </summary>
        private const float WebIntensity = 8f;
        /// <summary>Light range in metres.</summary>
        private const float Radius = 4f;
        /// <summary>The concurrent-light budget.</summary>
        public const int Budget = 32;

        private readonly Dictionary<int, Light> _held = new Dictionary<int, Light>();
        private readonly Stack<Light> _spare = new Stack<Light>();
        private readonly List<int> _drop = new List<int>();
        /// <summary>
        /// Each id maps to the pass number in which it was last read.
        /// </summary>
        private readonly Dictionary<int, int> _seen = new Dictionary<int, int>();
        private readonly Dictionary<int, float> _heightByType = new Dictionary<int, float>();
        private GameObject _root;
        private int _frame;

        public int Count => _held.Count;

        public void Init()
        {
            _root = new GameObject("PerimeterShieldEmitterLights");
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }

        /// <summary>
        /// Every pass gets a fresh number, which EndPass compares against.
        /// </summary>
        public void BeginPass() => _frame++;

        /// <summary>One structure's read: project, require its anchor, claim or refresh a
        /// slot — at the budget, unclaimed structures stay dark (held ones renew).</summary>
        public void Set(int id, int type, int x, int y, int rot, bool projecting)
        {
            // A structure that stops projecting gives up its lamp at once, not at the end of the
            // pass.
            if (!projecting)
            {
                Release(id);
                return;
            }
            // A type with no anchor stays dark; the miss is cached, so the model is not searched
            // again.
            if (!EmitterHeight(type, out float height))
            {
                return;
            }
            TypeTables.FootprintRect(type, x, y, rot, out int x0, out int x1, out int y0, out int y1);
            TypeTables.FootprintCenterCell(type, x, y, rot, out float cx, out float cy);
            // The lamp sits above the highest cell of the footprint. An empty rectangle falls back
            // to the height at (x, y).
            float peak = float.MinValue;
            for (int iy = y0; iy <= y1; iy++)
            {
                for (int ix = x0; ix <= x1; ix++)
                {
                    peak = Mathf.Max(peak, World.HeightAt(ix, iy));
                }
            }
            if (peak == float.MinValue)
            {
                peak = World.HeightAt(x, y);
            }
            Vector3 position = Coords.ToUnity(cx, cy, peak + height);
            if (!_held.TryGetValue(id, out Light light))
            {
                // At the budget, an unlit structure returns before being marked seen; held lamps
                // are never displaced.
                if (_held.Count >= Budget)
                {
                    return;
                }
                light = Take();
                _held[id] = light;
            }
            _seen[id] = _frame;
            light.transform.position = position;
        }

        /// <summary>End of a read set: structures that were not read this pass release
        /// their slot.</summary>
        public void EndPass()
        {
            _drop.Clear();
            // Ids are collected first because removing from a dictionary while enumerating it
            // throws.
            foreach (KeyValuePair<int, Light> held in _held)
            {
                if (!_seen.TryGetValue(held.Key, out int frame) || frame != _frame)
                {
                    _drop.Add(held.Key);
                }
            }
            for (int i = 0; i < _drop.Count; i++)
            {
                Release(_drop[i]);
            }
        }

        /// <summary>Forgets every slot and destroys the lights with their root.</summary>
        public void Shutdown()
        {
            _held.Clear();
            _spare.Clear();
            _seen.Clear();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
        }

        private void Release(int id)
        {
            if (!_held.TryGetValue(id, out Light light))
            {
                return;
            }
            _held.Remove(id);
            _seen.Remove(id);
            // The lamp is disabled and pooled, not destroyed, so Take can reuse it.
            light.enabled = false;
            _spare.Push(light);
        }

        private Light Take()
        {
            Light light;
            if (_spare.Count > 0)
            {
                light = _spare.Pop();
            }
            else
            {
                var lamp = new GameObject("ShieldEmitterLight");
                if (_root != null)
                {
                    lamp.transform.SetParent(_root.transform, false);
                }
                light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = new Color(
                    ((ColorHex >> 16) & 0xff) / 255f,
                    ((ColorHex >> 8) & 0xff) / 255f,
                    (ColorHex & 0xff) / 255f,
                    1f);
                light.range = Radius;
                light.intensity = WebIntensity / Mathf.PI;
            }
            light.enabled = true;
            return light;
        }

        /// <summary>The height of the model's <c>light.emitter</c> anchor in model space,
        /// cached per type; false when the model has no such anchor.</summary>
        private bool EmitterHeight(int type, out float height)
        {
            if (_heightByType.TryGetValue(type, out height))
            {
                // A cached NaN stands for "no anchor".
                return !float.IsNaN(height);
            }
            height = float.NaN;
            ModelEntry entry = ModelLibrary.ForType(type);
            if (entry != null)
            {
                foreach (ModelAnchor anchor in entry.anchors)
                {
                    if (anchor.name != "light.emitter")
                    {
                        continue;
                    }
                    // An anchor whose part index is out of range is taken as already in model
                    // space.
                    Vector3 local = anchor.part >= 0 && anchor.part < entry.parts.Length
                        ? entry.parts[anchor.part].restToModel.MultiplyPoint3x4(anchor.position)
                        : anchor.position;
                    height = local.y;
                    break;
                }
            }
            _heightByType[type] = height;
            return !float.IsNaN(height);
        }
    }
}
