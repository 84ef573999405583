/*
 * Plays one expanding ring centred just above a ground point. Fire starts or restarts it, Update
 * ages it and stops it after Seconds, and Draw sends the centre, current radius, colour and fading
 * opacity to the shockwave material for a single procedural draw. A negative age marks it as idle,
 * and Draw does nothing then. Init loads the material and must run before Draw.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace Perimeter.Client.Effects
{
    public sealed class Shockwave
    {
        public const float RadiusTiles = 15f;
        public const float Seconds = 1.6f;
        const float Lift = 0.22f;
        const float Opacity = 0.55f;
        const float FadePow = 1.6f;
        const uint Color = 0xffd9a8;
        static readonly int CentreId = Shader.PropertyToID("_ShockCentre");
        static readonly int ColorId = Shader.PropertyToID("_ShockColor");
        Material material;
        MaterialPropertyBlock props = new MaterialPropertyBlock();
        Vector3 centre;
        /// <summary>
        /// −1 means idle; Running tests this same value.
        /// </summary>
        float age = -1f;
        public bool Running => age >= 0f;
        public void Init()
        {
            material = Fx.LoadMaterial("ShockwaveMaterial", "shockwave");
            age = -1f;
        }
        public void Shutdown()
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        /// <summary>
        /// Restarts the wave even if one is already running, since only one wave exists at a time.
        /// </summary>
        public void Fire(Vector3 ground)
        {
            centre = ground + new Vector3(0f, Lift, 0f);
            age = 0f;
        }
        public void Update(float dt)
        {
            if (age < 0f)
            {
                return;
            }
            age += dt;
            if (age >= Seconds)
            {
                age = -1f;
            }
        }
        public void Draw(Camera camera)
        {
            if (age < 0f || camera == null || material == null)
            {
                return;
            }
            float fraction = age / Seconds;
            var linear = Fx.ToColor(Color).linear;
            // The radius grows in a straight line from 0 to 15 tiles, with a floor of 0.001.
            // Opacity is 0.55·(1−f)^1.6, so at f = 0.5 the radius is 7.5 and the opacity is about
            // 0.18.
            props.SetVector(CentreId, new Vector4(centre.x, centre.y, centre.z, Mathf.Max(0.001f, fraction * RadiusTiles)));
            props.SetVector(ColorId, new Vector4(linear.r, linear.g, linear.b, Opacity * Mathf.Pow(1f - fraction, FadePow)));
            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = new Bounds(centre, Vector3.one * 32f),
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            // 576 vertices, which is 192 triangles, drawn as one instance.
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 18 * 32, 1);
            DrawAudit.Note(rp, null, 0, 1, "procedural", "shockwave");
        }
    }
}
