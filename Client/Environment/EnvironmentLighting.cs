/*
 * Sets up and drives the scene's lighting. Init builds one root object holding a directional sun
 * and a global post-processing volume, sets hemisphere ambient, parked fog and the camera clear
 * colour, generates a tone-mapping LUT, then runs Frame once. Each Frame turns the sun's azimuth
 * at a fixed elevation, publishes sun and fog shader globals, and refits URP's shadow distance, a
 * SunShadowProjection and the sun's biases to the camera. Fog and shadow fitting read World's
 * camera, view height and ground height plus EnvironmentState.Field. Init must run before Frame,
 * which uses _sun and _shadowBox; Shutdown disposes and destroys what Init created.
 */
using System.Globalization;
using Perimeter.Client;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Perimeter.Client.Environment {
    /// <summary>
    /// Scene lighting, ambient, fog, and post-processing. Owns its
    /// GameObjects under one root, so Shutdown tears them down together.
    /// </summary>
    public sealed class EnvironmentLighting : IFrameSystem {
        /// <summary>
        /// The *Hex colour constants are 24-bit sRGB values with red in bits 16 to 23, decoded by
        /// Lin or Gamma.
        /// </summary>
        private const int ClearColorHex = 1711393;
        private const float ToneMappingExposure = 1.15f;
        private const float GameSunIntensity = 1.75f;
        private const int HemiSkyHex = 11125980;
        private const int HemiGroundHex = 4208942;
        private const float HemiIntensity = 0.8f;
        /// <summary>
        /// One full azimuth turn takes this many seconds of summed dt; for example 900 s adds a
        /// quarter turn, π/2.
        /// </summary>
        private const float SunPeriodSeconds = 3600f;
        private const int FogColorHex = 12571872;
        /// <summary>
        /// Both fog factors are multiples of view height: fog starts at the view-centre distance
        /// plus FogNearFactor times view height, and the band is (FogFarFactor − FogNearFactor)
        /// times view height, widened by the ramp.
        /// </summary>
        private const float FogNearFactor = -0.5f;
        private const float FogFarFactor = 2.5f;
        private const float FogOnsetViewFraction = 0.55f;
        private const float FogRampExponent = 2f;
        /// <summary>
        /// Fog start and end are pushed to this distance whenever fog should not show.
        /// </summary>
        private const float FogParkedDistance = 1e+06f;
        /// <summary>
        /// These describe an assumed camera placement scaled by view height, with floors; they are
        /// used only to estimate the distance to the view centre for fog.
        /// </summary>
        private const float CameraOffsetFactor = 0.53571427f;
        private const float CameraHeightFactor = 0.71428573f;
        private const float CameraOffsetMin = 30f;
        private const float CameraHeightMin = 40f;
        private const float CloudStrength = 0.22f;
        private const int SunWarmHex = 16761994;
        private const int SunNoonHex = 16773334;
        private const float ShadowMargin = 8f;
        private const float ShadowFadeBorder = 0.02f;
        private const float ShadowDepthBiasWorld = 0.03f;
        private const float ShadowNormalBiasWorld = 0.05f;
        private const float ShadowSoftKernelRadius = 2.5f;

        public int Order => 105;
        public string Stage => "uploads";

        /// <summary>Initial direction toward the sun.</summary>
        private static readonly Vector3 GameSunStart = new Vector3(-6f, 9f, 14f).normalized;

        private GameObject _root;
        private Light _sun;
        private VolumeProfile _profile;
        private Texture2D _lut;
        private float _sunTime;
        private float _sunAzimuthStart;
        private float _sunElevation;

        /// <summary>The shadow map's coverage, refitted every
        /// frame to the camera. Disposed in Shutdown.</summary>
        private SunShadowProjection _shadowBox;

        /// <summary>
        /// Starts at −1 so the first fitted distance always differs and gets written.
        /// </summary>
        private float _lastShadowDistance = -1f;

        /// <summary>
        /// Optional "-dimLight value" command-line scale for the sun and
        /// ambient light, clamped to [0, 1]; 1 when absent or unparsable.
        /// </summary>
        private static float DimLight() {
            // For example "-dimLight 0.4" gives 0.4, "-dimLight 2" gives 1, and a trailing
            // "-dimLight" with no value gives 1. Invariant culture makes "0.5" parse the same on
            // any locale.
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-dimLight");
            if (i < 0 || i + 1 >= args.Length) return 1f;
            float v;
            if (!float.TryParse(args[i + 1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out v)) return 1f;
            return Mathf.Clamp01(v);
        }

        /// <summary>
        /// Creates the scene lighting objects.
        /// </summary>
        public void Init() {
            _root = new GameObject("EnvironmentLighting");
            float dimLight = DimLight();
            Object.DontDestroyOnLoad(_root);
            _sunAzimuthStart = Mathf.Atan2(GameSunStart.z, GameSunStart.x);
            _sunElevation = Mathf.Asin(GameSunStart.y);

            // Directional sun.
            var sunGo = new GameObject("Sun");
            sunGo.transform.SetParent(_root.transform, false);
            _sun = sunGo.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.useColorTemperature = false;
            _sun.shadows = LightShadows.Soft;
            _sun.shadowStrength = 1f;
            _sun.renderMode = LightRenderMode.ForcePixel;
            var sunData = sunGo.AddComponent<UniversalAdditionalLightData>();
            // With pipeline settings off, the light's own shadowBias and shadowNormalBias, set
            // each frame in UpdateShadowDistance, take effect.
            sunData.usePipelineSettings = false;

            // Elevation never changes, so the sun colour is set once here; with elevation ≈ 0.534
            // it is about 69% of the way from warm to noon.
            Vector3 sunLin = SunColorLinear(_sunElevation);
            _sun.color = new Color(sunLin.x, sunLin.y, sunLin.z).gamma;
            // At full light this is 1.75/π ≈ 0.557; dimLight scales it linearly.
            _sun.intensity = GameSunIntensity / Mathf.PI * dimLight;

            RenderSettings.sun = _sun;

            _shadowBox = new SunShadowProjection();

            // Sky/ground hemisphere ambient.
            Vector3 hemiSky = Lin(HemiSkyHex) * (HemiIntensity / Mathf.PI * dimLight);
            Vector3 hemiGround = Lin(HemiGroundHex) * (HemiIntensity / Mathf.PI * dimLight);
            Shader.SetGlobalVector(
                "_PerimeterHemiSky", new Vector4(hemiSky.x, hemiSky.y, hemiSky.z, 0f));
            Shader.SetGlobalVector(
                "_PerimeterHemiGround", new Vector4(hemiGround.x, hemiGround.y, hemiGround.z, 0f));
            RenderSettings.ambientMode = AmbientMode.Custom;
            RenderSettings.ambientIntensity = 1f;
            // Custom ambient mode makes Unity use this probe as the ambient term; reflections are
            // zeroed and the skybox removed below.
            RenderSettings.ambientProbe = HemisphereProbe(hemiSky, hemiGround);
            RenderSettings.skybox = null;
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.reflectionIntensity = 0f;

            // Distance fog starts parked; UpdateDistanceFog moves it in.
            Vector3 fogColorLin = Lin(FogColorHex);
            Shader.SetGlobalVector(
                "_PerimeterDistanceFogColor",
                new Vector4(fogColorLin.x, fogColorLin.y, fogColorLin.z, 1f));
            // Unity's linear fog starts parked too; UpdateDistanceFog later fits it as a fallback
            // to the shader fog.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(fogColorLin.x, fogColorLin.y, fogColorLin.z).gamma;
            RenderSettings.fogStartDistance = FogParkedDistance;
            RenderSettings.fogEndDistance = FogParkedDistance + 1f;

            Camera cam = World.Camera;
            // Clear colour and URP camera flags are set only when a camera exists at Init; Frame
            // does not set them.
            if (cam != null) {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Gamma(ClearColorHex);
                var camData = cam.GetUniversalAdditionalCameraData();
                if (camData != null) {
                    camData.renderPostProcessing = true;
                    camData.renderShadows = true;
                }
            }

            // Global post volume: no built-in tone map, an exposure offset,
            // and the Khronos PBR Neutral LUT.
            var postGo = new GameObject("PostVolume");
            postGo.transform.SetParent(_root.transform, false);
            var volume = postGo.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 100f;
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // With URP tone mapping off, tone shaping comes from the LUT alone; post exposure is
            // in stops, log2(1.15) ≈ 0.2.
            _profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.None);
            _profile.Add<ColorAdjustments>(true).postExposure.Override(Mathf.Log(ToneMappingExposure, 2f));
            // Size 32 gives a 1024×32 strip texture of 32 blue slices.
            _lut = KhronosNeutralLut(32);
            var lookup = _profile.Add<ColorLookup>(true);
            lookup.texture.Override(_lut);
            lookup.contribution.Override(1f);
            volume.sharedProfile = _profile;

            // Only logs pipeline settings; nothing else here depends on this branch.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset p) {
                Debug.Log(string.Format(
                    "Environment: URP msaa {0}, hdr {1}, shadow map {2}, ",
                    p.msaaSampleCount, p.supportsHDR, p.mainLightShadowmapResolution) +
                    string.Format(
                    "cascades {0}, soft {1}, linear light intensity {2}",
                    p.shadowCascadeCount, p.supportsSoftShadows,
                    GraphicsSettings.lightsUseLinearIntensity));
            } else {
                Debug.LogWarning("Environment: the active render pipeline is not URP");
            }

            // Frame with zero dt orients the sun and sets fog and shadow state without advancing
            // sun time.
            Frame(0f);
        }

        /// <summary>
        /// Advances the sun around its circle and refreshes the sun
        /// uniforms, distance fog and shadow fit.
        /// </summary>
        public void Frame(float dt) {
            _sunTime += dt;
            float azimuth = _sunAzimuthStart + _sunTime / SunPeriodSeconds * Mathf.PI * 2f;
            float cosElevation = Mathf.Cos(_sunElevation);
            var toSun = new Vector3(
                Mathf.Cos(azimuth) * cosElevation,
                Mathf.Sin(_sunElevation),
                Mathf.Sin(azimuth) * cosElevation);
            // The x component is flipped before orienting; the light faces along −mirrored, away
            // from the sun, while the shader global receives the unflipped azimuth.
            var mirrored = new Vector3(-toSun.x, toSun.y, toSun.z);
            _sun.transform.rotation = Quaternion.LookRotation(-mirrored, Vector3.up);
            // With no map the size defaults to 512; it is sent in w of _PerimeterSun and sets the
            // fog's view-height range.
            int mapSize = World.Map != null ? World.Map.Size : 512;
            Shader.SetGlobalVector("_PerimeterSun",
                new Vector4(azimuth, _sunElevation, CloudStrength, mapSize));
            UpdateDistanceFog(mapSize);
            UpdateShadowDistance();
        }

        public void Shutdown() {
            // Null checks and clearing _shadowBox let Shutdown run again without double disposal.
            _shadowBox?.Dispose();
            _shadowBox = null;
            if (_profile != null) Object.Destroy(_profile);
            if (_lut != null) Object.Destroy(_lut);
            if (_root != null) Object.Destroy(_root);
        }

        /// <summary>
        /// Runtime generation of Khronos PBR Neutral at LUT encoding precision.
        /// </summary>
        private static Texture2D KhronosNeutralLut(int size) {
            // Width is size² and height size: each row is one green level, and each size-wide
            // block of columns is one blue level with red increasing across it.
            var tex = new Texture2D(size * size, size, TextureFormat.RGBAHalf,
                false, true); // linear
            tex.name = "PerimeterKhronosNeutral";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[size * size * size];
            for (int b = 0; b < size; b++) {
                for (int g = 0; g < size * size; g++) {
                    // Grid positions are treated as sRGB, converted to linear for the curve,
                    // clamped, then re-encoded; with size 32, column 40 means red 8/31 and blue
                    // 1/31.
                    Vector3 c = KhronosNeutral(new Vector3(
                        Mathf.GammaToLinearSpace((g % size) / (size - 1f)),
                        Mathf.GammaToLinearSpace(b / (size - 1f)),
                        Mathf.GammaToLinearSpace((g / size) / (size - 1f))));
                    px[b * size * size + g] = new Color(
                        Mathf.LinearToGammaSpace(Mathf.Clamp01(c.x)),
                        Mathf.LinearToGammaSpace(Mathf.Clamp01(c.y)),
                        Mathf.LinearToGammaSpace(Mathf.Clamp01(c.z)), 1f);
                }
            }
            tex.SetPixels(px);
            // No mipmaps, and the CPU copy is released, so the texture can't be read back.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Khronos PBR Neutral, plain-C# port for LUT generation.</summary>
        private static Vector3 KhronosNeutral(Vector3 color) {
            const float startCompression = 0.76f;
            const float desaturation = 0.15f;
            float x = Mathf.Min(color.x, Mathf.Min(color.y, color.z));
            // Below 0.08 the offset is x − 6.25x², which equals 0.04 at x = 0.08, so both branches
            // meet.
            float offset = x < 0.08f ? x - 6.25f * x * x : 0.04f;
            color -= new Vector3(offset, offset, offset);
            float peak = Mathf.Max(color.x, Mathf.Max(color.y, color.z));
            // Peaks under 0.76 only lose the offset; above it, for example peak 2.0 gives newPeak
            // ≈ 0.961 and desaturation g ≈ 0.135.
            if (peak < startCompression) return color;
            const float d = 1f - startCompression;
            float newPeak = 1f - d * d / (peak + d - startCompression);
            color *= newPeak / peak;
            float g = 1f - 1f / (desaturation * (peak - newPeak) + 1f);
            return Vector3.Lerp(color, new Vector3(newPeak, newPeak, newPeak), g);
        }

        /// <summary>Drives the distance-fog shader term from the camera's
        /// zoom, and fits Unity's linear fog as a fallback.</summary>
        private void UpdateDistanceFog(int size) {
            float viewHeight = World.ViewHeight;
            float viewHeightMax = size * 0.6f;
            float onset = viewHeightMax * FogOnsetViewFraction;
            // Example with size 512: max 307.2 and onset ≈ 169, so view height 240 gives (71/138)²
            // ≈ 0.26; at or below onset raw is 0 and fog is parked.
            float raw = Mathf.Pow(Mathf.Clamp01((viewHeight - onset) / (viewHeightMax - onset)), FogRampExponent);
            if (raw <= 0f) {
                Shader.SetGlobalVector("_PerimeterDistanceFog", new Vector4(
                    FogParkedDistance, FogParkedDistance + 1f, 0f, 0f));
                RenderSettings.fogStartDistance = FogParkedDistance;
                RenderSettings.fogEndDistance = FogParkedDistance + 1f;
                return;
            }
            float cameraHeight = Mathf.Max(CameraHeightMin, CameraHeightFactor * viewHeight);
            // Higher ground lifts the modelled camera: both height and offset grow by 1 + max
            // ground height / camera height.
            float groundLift = 1f + Mathf.Max(0f, World.GroundMaxHeight) / cameraHeight;
            float cameraOffset = Mathf.Max(CameraOffsetMin, CameraOffsetFactor * viewHeight) * groundLift;
            float liftedHeight = cameraHeight * groundLift;
            // The offset is counted on two horizontal axes, so the centre distance is √(2·offset²
            // + height²).
            float centerDistance = Mathf.Sqrt(2f * cameraOffset * cameraOffset + liftedHeight * liftedHeight);
            float fogStart = centerDistance + FogNearFactor * viewHeight;
            // Dividing by raw widens the band as zoom nears onset, fading fog in; at raw 1 the
            // band is 3 × view height.
            float fogEnd = fogStart + (FogFarFactor - FogNearFactor) * viewHeight / raw;
            Shader.SetGlobalVector("_PerimeterDistanceFog", new Vector4(fogStart, fogEnd, 1f, 0f));

            // Linear fallback: match the smoothstep's slope across the
            // band of distances the view covers.
            float rayCosine = liftedHeight / centerDistance;
            float raySine = Mathf.Sqrt(Mathf.Max(0f, 1f - rayCosine * rayCosine));
            float spreadUncertainty = viewHeight * 0.5f * raySine
                / Mathf.Max(ShadowNormalBiasWorld, rayCosine);
            float low = centerDistance - spreadUncertainty;
            float high = centerDistance + spreadUncertainty;
            float lowLinear = Smoothstep(fogStart, fogEnd, low);
            // Slope of the smoothstep across the covered distances; the linear fog is chosen to
            // pass through smoothstep(low) at low with this slope.
            float coordinateScale = (Smoothstep(fogStart, fogEnd, high) - lowLinear) / Mathf.Max(0.001f, high - low);
            float nearClip = World.Camera != null ? World.Camera.nearClipPlane : 0.1f;
            // A near-flat slope would give a huge 1/slope, so the fallback is parked instead.
            if (coordinateScale <= 1e-06f) {
                RenderSettings.fogStartDistance = FogParkedDistance;
                RenderSettings.fogEndDistance = FogParkedDistance + 1f;
                return;
            }
            // Zero point and unit point of that line, both shifted by the camera's near clip (0.1
            // with no camera).
            float fallbackLow = low - lowLinear / coordinateScale;
            float fallbackEnd = fallbackLow + 1f / coordinateScale;
            RenderSettings.fogStartDistance = fallbackLow - nearClip;
            RenderSettings.fogEndDistance = fallbackEnd - nearClip;
        }

        /// <summary>
        /// Fits the shadow distance and the sun's projection to what the
        /// camera can show.
        /// </summary>
        private void UpdateShadowDistance() {
            Camera cam = World.Camera;
            if (cam == null || GraphicsSettings.currentRenderPipeline
                is not UniversalRenderPipelineAsset asset) return;
            Transform t = cam.transform;
            Vector3 axis = t.forward;
            // Only a camera looking down at the ground gets a fitted range.
            if (axis.y > -0.05f) return;
            float groundY = EnvironmentState.Field != null
                ? EnvironmentState.Field.MinHeight : 0f;
            // Half extents come from orthographicSize, so this fit treats the camera as
            // orthographic.
            float halfHeight = cam.orthographicSize;
            float halfWidth = halfHeight * cam.aspect;
            // Run along the view axis from the top of the view down to the
            // lowest ground.
            Vector3 top = t.position + t.up * halfHeight;
            // Length along the view axis from the view's top edge down to the lowest terrain; the
            // distance adds both half extents and ShadowMargin.
            float run = (top.y - groundY) / -axis.y;
            float distance = Mathf.Sqrt(
                run * run + halfHeight * halfHeight + halfWidth * halfWidth) + ShadowMargin;
            // Write only on real change: every assignment dirties URP's
            // shadow state.
            if (Mathf.Abs(distance - _lastShadowDistance) > 0.001f) {
                asset.shadowDistance = distance;
                asset.cascadeBorder = ShadowFadeBorder;
                _lastShadowDistance = distance;
            }

            TerrainField field = EnvironmentState.Field;
            // Without a terrain field the height range falls back to 0 and World.GroundMaxHeight.
            _shadowBox.Update(
                cam, _sun.transform.rotation, World.ViewHeight,
                groundY, field != null ? field.MaxHeight : Mathf.Max(0f, World.GroundMaxHeight));

            // Biases are given in world units; convert them to shadow texels.
            float worldTexel = 2f * _shadowBox.Radius
                / Mathf.Max(1, asset.mainLightShadowmapResolution)
                * ShadowSoftKernelRadius;
            _sun.shadowBias = ShadowDepthBiasWorld / worldTexel;
            _sun.shadowNormalBias = ShadowNormalBiasWorld / worldTexel;
        }

        private static float Smoothstep(float a, float b, float x) {
            float c = Mathf.Clamp01((x - a) / (b - a));
            return c * c * (3f - 2f * c);
        }

        /// <summary>Sky/ground hemisphere as an ambient probe: the average
        /// as the constant term, half the difference along +Y.</summary>
        public static UnityEngine.Rendering.SphericalHarmonicsL2 HemisphereProbe(
            Vector3 sky, Vector3 ground) {
            // The constant term holds the average; then the first band-1 coefficient that is
            // nonzero at +Y is set so +Y evaluates to sky and −Y, where that basis flips sign, to
            // ground.
            var probe = new UnityEngine.Rendering.SphericalHarmonicsL2();
            probe.AddAmbientLight(new Color((sky.x + ground.x) * 0.5f,
                (sky.y + ground.y) * 0.5f, (sky.z + ground.z) * 0.5f));
            var dir = new[] { Vector3.up };
            var eval = new Color[1];
            for (int ch = 1; ch <= 3; ch++) {
                var basis = new UnityEngine.Rendering.SphericalHarmonicsL2();
                // Only the red channel of this test basis is set, so eval[0].r is the basis value
                // at +Y.
                basis[0, ch] = 1f;
                basis.Evaluate(dir, eval);
                float up = eval[0].r; // sign of ch toward +Y
                if (Mathf.Abs(up) < 1e-4f) continue;
                probe[0, ch] = (sky.x - ground.x) * 0.5f / up;
                probe[1, ch] = (sky.y - ground.y) * 0.5f / up;
                probe[2, ch] = (sky.z - ground.z) * 0.5f / up;
                break;
            }
            return probe;
        }

        /// <summary>Sun colour in linear form, blending from warm at low
        /// elevation to the noon colour.</summary>
        private static Vector3 SunColorLinear(float elevation) {
            // Elevations at or below 0.12 rad are fully warm and at or above 0.72 rad fully noon.
            float t = Mathf.Clamp01((elevation - 0.12f) / 0.6f);
            return Vector3.Lerp(Lin(SunWarmHex), Lin(SunNoonHex), t);
        }

        /// <summary>sRGB 8-bit hex → linear colour.</summary>
        public static Vector3 Lin(int hex) => new Vector3(
            Mathf.GammaToLinearSpace(((hex >> 16) & 255) / 255f),
            Mathf.GammaToLinearSpace(((hex >> 8) & 255) / 255f),
            Mathf.GammaToLinearSpace((hex & 255) / 255f));

        /// <summary>sRGB 8-bit hex → a Unity Color.</summary>
        private static Color Gamma(int hex) => new Color(
            ((hex >> 16) & 255) / 255f,
            ((hex >> 8) & 255) / 255f,
            (hex & 255) / 255f);
    }
}
