using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The shield surface's shared globals: the declared constants (<see cref="ShieldLook"/>),
    /// the twelve impact slots, and the collapse flash. Both the field and the dome meshes
    /// read these globals, so they are uploaded once per frame from here.
    /// </summary>
    public sealed class ShieldSurface
    {
        private static readonly int ColorId = Shader.PropertyToID("_ShieldColor");
        private static readonly int RimId = Shader.PropertyToID("_ShieldRim");
        private static readonly int HexId = Shader.PropertyToID("_ShieldHex");
        private static readonly int MotionId = Shader.PropertyToID("_ShieldMotion");
        private static readonly int ImpactLookId = Shader.PropertyToID("_ShieldImpactLook");
        private static readonly int BreathId = Shader.PropertyToID("_ShieldBreath");
        private static readonly int ImpactsId = Shader.PropertyToID("_ShieldImpacts");
        private static readonly int ImpactPowerId = Shader.PropertyToID("_ShieldImpactPower");

        private readonly Vector4[] _impacts = new Vector4[ShieldLook.ImpactSlots];
        private readonly float[] _power = new float[ShieldLook.ImpactSlots];
        private int _next;
        private float _time;
        private float _flashLeft;
        private bool _impactsDirty = true;

        public ShieldSurface()
        {
            for (int i = 0; i < _impacts.Length; i++)
            {
                // w = -1 marks an empty slot, which Impact never reports as busy.
                _impacts[i] = new Vector4(0f, 0f, 0f, -1f);
            }
        }

        public float Time => _time;

        /// <summary>
        /// 1 right after a collapse, falling to 0 over 0.12 s.
        /// </summary>
        public float Flash => _flashLeft / ShieldLook.FlashS;

        public int NextSlot => _next;

        public Vector4 Impact(int slot) => _impacts[slot];

        public float Power(int slot) => _power[slot];

        /// <summary>A wave from a render-space point, written to the next slot in turn.
        /// Returns whether that slot still held a live wave, which is overwritten.</summary>
        public bool Impact(Vector3 point, float strength)
        {
            float at = _impacts[_next].w;
            // A slot counts as busy while its wave is younger than 0.65 s.
            bool busy = at >= 0f && _time - at < ShieldLook.ImpactLifeS;
            _impacts[_next] = new Vector4(point.x, point.y, point.z, _time);
            // Power is clamped to [0.05, 1], so even a weak hit shows a faint wave.
            _power[_next] = Mathf.Max(0.05f, Mathf.Min(1f, strength));
            // The 12 slots form a ring, so a 13th wave overwrites the oldest.
            _next = (_next + 1) % ShieldLook.ImpactSlots;
            _impactsDirty = true;
            return busy;
        }

        public void TriggerFlash() => _flashLeft = ShieldLook.FlashS;

        /// <summary>Takes the current clock and decays the flash by the frame's delta.</summary>
        public void Update(float timeS, float dt)
        {
            _time = timeS;
            if (_flashLeft > 0f)
            {
                _flashLeft = Mathf.Max(0f, _flashLeft - dt);
            }
        }

        /// <summary>Shared globals for the next pass — both materials read them.</summary>
        public void Upload()
        {
            Color c = ShieldLook.LinearColor;
            Shader.SetGlobalVector(ColorId, new Vector4(c.r, c.g, c.b, 1f));
            Shader.SetGlobalVector(RimId, new Vector4(
                ShieldLook.RimPower, ShieldLook.RimGain, ShieldLook.BaseAlpha, Flash));
            Shader.SetGlobalVector(HexId, new Vector4(
                ShieldLook.HexScale, ShieldLook.HexScale * ShieldLook.HexScaleB, ShieldLook.HexSharpness, ShieldLook.HexGain));
            Shader.SetGlobalVector(MotionId, new Vector4(
                _time, ShieldLook.ScrollA, ShieldLook.ScrollB, 1.9634955f));
            Shader.SetGlobalVector(ImpactLookId, new Vector4(
                ShieldLook.ImpactSpeed, ShieldLook.ImpactLifeS, ShieldLook.ImpactWidth, ShieldLook.ImpactGain));
            // X = breathing amplitude.
            Shader.SetGlobalVector(BreathId, new Vector4(ShieldLook.BreathAmount, 0f, 0f, 0f));
            // The impact arrays are sent only after a change; the other globals go every call.
            if (_impactsDirty)
            {
                Shader.SetGlobalVectorArray(ImpactsId, _impacts);
                Shader.SetGlobalFloatArray(ImpactPowerId, _power);
                _impactsDirty = false;
            }
        }
    }
}
