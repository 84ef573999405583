/*
 * Builds and shows the main-menu landscape in stages. Start sets up the camera and reads the
 * capture options, then the Build coroutine generates a map, runs Prepare on a worker thread to
 * produce the terrain field and mesh arrays, and passes them to Upload on the main thread, which
 * creates the ground, water, horizon texture, skirmish and camera framing. Each LateUpdate folds
 * in scattered props and ground once they arrive, shows or hides the backdrop to follow the
 * shell's screen state, and orbits the camera around the base. While shown it takes over shared
 * World and EnvironmentState values and saves the earlier ones so GiveWorldBack can restore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Environ = Perimeter.Client.Environment;

namespace Perimeter.Client.Shell.Backdrop
{
    /// <summary>
    /// The main-menu landscape. A generated map with a skirmish running on it,
    /// seen through an orthographic camera that slowly orbits the base.
    /// Captures are the visual check - shoot the same seed after each change
    /// and compare.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class MenuBackdrop : MonoBehaviour
    {
        /// <summary>False when the program is started with -noBackdrop.</summary>
        static public bool Enabled = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-noBackdrop") < 0;

        /// <summary>
        /// Fixed so every launch produces the same map; GenerateMap, PropScatter.Request and
        /// PropScatter.TryGet all receive it, so the scatter lookup finds the result that Build
        /// requested.
        /// </summary>
        const int MenuSeed = 20260718;
        /// <summary>
        /// Passed with the seed to map generation and to the scatter request and lookup, which must
        /// use the same pair.
        /// </summary>
        const int MenuMapPlayers = 4;
        /// <summary>World metres the orthographic view spans vertically. The
        /// menu widget overlaps the upper part of the screen, so the map is
        /// framed low of centre rather than enlarged.</summary>
        const float ViewHeight = 36f;
        /// <summary>Where the focus point settles within the screen.</summary>
        const float FocusRightOfCentre = 0.20f;
        /// <summary>
        /// A fraction of the view height; the negative value places the focus below screen centre.
        /// </summary>
        const float FocusAboveCentre = -0.08f;
        /// <summary>
        /// Radians per second of unscaled time, so a full orbit takes 2π / 0.015, about 419
        /// seconds.
        /// </summary>
        const float OrbitSpeed = 0.015f;
        const float CameraHeightPerView = 0.5f;
        /// <summary>
        /// Ratio of orbit radius to camera height; LateUpdate's pitch is atan2(height, radius) =
        /// atan(1 / 1.3043479), about 37.5 degrees, whatever the height scale.
        /// </summary>
        const float CameraRadiusPerHeight = 1.3043479f;

        /// <summary>
        /// Packed 0xRRGGBB, turned into the camera's clear colour by Gamma.
        /// </summary>
        const int ClearColorHex = 0x1A1D21;

        Camera cam;
        /// <summary>
        /// Every mesh, material and texture created for the backdrop; OnDestroy destroys each one.
        /// The list is also handed to TerrainSystem.SurfaceMaterial.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        GameObject ground;
        MeshRenderer groundRenderer;
        Mesh mesh;
        /// <summary>
        /// CPU copy of the ground vertices, kept so TakeScatter can resurface the mesh later.
        /// </summary>
        Vector3[] positions;
        Environ.TerrainField field;
        Texture2D horizon;
        /// <summary>
        /// Unity-space point on the terrain surface that the camera orbits.
        /// </summary>
        Vector3 focus;
        /// <summary>
        /// The same point in map coordinates, in cell units; it is also published as World.Focus.
        /// </summary>
        Vector2 focusPoint;
        float cameraHeight;
        float cameraRadius;
        float viewHeight;
        float elapsed;
        /// <summary>
        /// Tracks whether ground is active; LateUpdate acts only when ShouldShow differs from it,
        /// so TakeWorld and GiveWorldBack always alternate.
        /// </summary>
        bool shown;
        MenuSkirmish skirmish;
        Environ.EnvironmentLighting lighting;
        Environ.PropSystem props;
        Environ.PropScatter.Result scatter;
        /// <summary>
        /// Set once scattered ground has replaced the worker-built surface; it only appears in the
        /// log.
        /// </summary>
        bool webGround;

        /// <summary>
        /// Values saved from World and EnvironmentState by TakeWorld and put back by GiveWorldBack.
        /// </summary>
        Camera previousCamera;
        float previousViewHeight;
        Vector2 previousFocus;
        float previousGroundMax;
        Environ.TerrainField previousField;

        /// <summary>
        /// Empty means captures are off; otherwise it holds the argument that follows
        /// -backdropShots.
        /// </summary>
        string shotDir = "";
        /// <summary>
        /// Index into ShotTimes; equal to its length means a quit is pending, and one past that
        /// means Shots does nothing more.
        /// </summary>
        int nextShot;
        float builtAt;
        /// <summary>
        /// Seconds after builtAt at which each capture is taken.
        /// </summary>
        static readonly float[] ShotTimes = { 4f, 12f, 20f, 30f, 45f };

        void Start()
        {
            cam = GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Gamma(ClearColorHex);
            string[] args = System.Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-backdropShots");
            if (at >= 0 && at + 1 < args.Length) shotDir = args[at + 1];
            // Batch mode or -noBackdrop skips the build, leaving only the solid clear colour.
            if (Enabled && !Application.isBatchMode) StartCoroutine(Build());
        }

        IEnumerator Build()
        {
            yield return null;
            yield return null;
            Stopwatch clock = Stopwatch.StartNew();
            MapInfo map;
            // On a generation failure the build is abandoned, ground stays null and LateUpdate
            // returns early on every frame.
            try { map = RulesHost.Instance.GenerateMap(MenuSeed, MenuMapPlayers, ""); }
            catch (Exception exc)
            {
                UnityEngine.Debug.LogWarning("[backdrop] mapgen failed: " + exc.Message);
                yield break;
            }
            long mapMs = clock.ElapsedMilliseconds;
            // Prop scattering is requested up front so it overlaps the terrain build.
            Environ.PropScatter.Request(MenuSeed, MenuMapPlayers, "");
            // Prepare runs on the thread pool; the coroutine polls once a frame so the main thread
            // keeps rendering.
            Task<Built> job = Task.Run(() => Prepare(map));
            while (!job.IsCompleted) yield return null;
            // IsFaulted is checked first because reading Result on a faulted task throws.
            if (job.IsFaulted || job.Result == null)
            {
                UnityEngine.Debug.LogWarning("[backdrop] terrain failed: "
                    + job.Exception?.GetBaseException().Message);
                yield break;
            }
            // The component may have been destroyed while the worker ran.
            if (this == null) yield break;
            // Times are cumulative from the one stopwatch, so the logged field time subtracts
            // mapMs.
            long fieldMs = clock.ElapsedMilliseconds;
            Upload(map, job.Result);
            long uploadMs = clock.ElapsedMilliseconds - fieldMs;
            UnityEngine.Debug.Log("[backdrop] seed " + MenuSeed
                + ": mapgen " + mapMs + " ms, field " + (fieldMs - mapMs) + " ms (worker), upload "
                + uploadMs + " ms");
        }

        /// <summary>Worker half: builds the field and mesh data without touching any
        /// Unity object.</summary>
        static Built Prepare(MapInfo map)
        {
            Environ.TerrainField field = new Environ.TerrainField(
                map.Size, map.Elevation, map.Classification, map.Water, map.Seed,
                Environ.TerrainSystem.MapPonds(map));
            // Vertex grid of verts × verts, stored row-major as vy * verts + vx, the same layout
            // that indexes field.Heights.
            int verts = field.Verts;
            Vector3[] positions = new Vector3[verts * verts];
            for (int vy = 0; vy < verts; vy++)
            for (int vx = 0; vx < verts; vx++)
            {
                int index = vy * verts + vx;
                positions[index] = Coords.WorldToUnity(vx, field.Heights[index], vy);
            }
            Color32[] colors = Environ.TerrainColors.Resolve(field, map);
            Environ.GroundFeatures.Apply(colors, field, map.ExtraJson);
            int[] indices = Environ.TerrainSystem.BuildIndices(field.Size, verts, positions);
            return new Built
            {
                Field = field,
                Positions = positions,
                Colors = colors,
                Indices = indices,
                Horizon = Environ.HorizonBake.BakeAtlas(field),
            };
        }

        void Upload(MapInfo map, Built b)
        {
            field = b.Field;
            positions = b.Positions;
            // 32-bit indices allow more than 65,535 vertices, which a grid of 257 × 257 (66,049)
            // already exceeds.
            mesh = new Mesh { name = "MenuBackdropGround", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(b.Positions);
            mesh.SetColors(b.Colors);
            // The final true recalculates bounds so culling covers the terrain heights.
            mesh.SetIndices(b.Indices, MeshTopology.Triangles, 0, true);
            // The vertices are resurfaced later when the scattered ground arrives.
            mesh.MarkDynamic();
            owned.Add(mesh);

            Material groundMaterial = new Material(Environ.EnvironmentState.LoadShader("Terrain"))
            { name = "MenuBackdropGround" };
            owned.Add(groundMaterial);
            ground = new GameObject("MenuBackdropGround");
            // Parented to the camera's parent rather than to the camera, so the ground stays put
            // while the camera orbits.
            ground.transform.SetParent(transform.parent, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            groundRenderer = ground.AddComponent<MeshRenderer>();
            groundRenderer.sharedMaterial = groundMaterial;
            groundRenderer.shadowCastingMode = ShadowCastingMode.Off;
            groundRenderer.receiveShadows = true;
            // No probe volumes exist here.
            groundRenderer.lightProbeUsage = LightProbeUsage.Off;
            groundRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // A null water mesh means no water object is created.
            Mesh waterMesh = Environ.WaterBuilder.Build(field);
            if (waterMesh != null)
            {
                owned.Add(waterMesh);
                Material waterMaterial = new Material(Environ.EnvironmentState.LoadShader("Water"))
                { name = "MenuBackdropWater" };
                owned.Add(waterMaterial);
                GameObject water = new GameObject("MenuBackdropWater");
                water.transform.SetParent(ground.transform, false);
                water.AddComponent<MeshFilter>().sharedMesh = waterMesh;
                MeshRenderer waterRenderer = water.AddComponent<MeshRenderer>();
                waterRenderer.sharedMaterial = waterMaterial;
                waterRenderer.shadowCastingMode = ShadowCastingMode.Off;
                waterRenderer.receiveShadows = true;
            }

            horizon = Environ.HorizonBake.ToTexture(b.Horizon, field.Size);
            owned.Add(horizon);
            // The ground starts hidden; with shown false, the first frame that ShouldShow allows
            // calls TakeWorld.
            ground.SetActive(false);
            shown = false;

            props = new Environ.PropSystem();

            viewHeight = ViewHeight;
            float halfHeight = viewHeight * 0.5f;
            // Camera height and radius grow with the tallest terrain, with negative heights
            // clamped so the scale never drops below 1. With halfHeight 18 and MaxHeight 9, the
            // scale is 1.5, the height 27 and the radius about 35.2.
            float heightScale = 1f + Mathf.Max(0f, b.Field.MaxHeight) / halfHeight;
            cameraHeight = halfHeight * heightScale;
            cameraRadius = halfHeight * CameraRadiusPerHeight * heightScale;
            // A skirmish failure is logged and the backdrop continues with terrain alone, focusing
            // on the centre of the map's HQ cell.
            try { skirmish = new MenuSkirmish(map, b.Field); }
            catch (Exception exc) { UnityEngine.Debug.LogException(exc); skirmish = null; }
            // The base's own cell, so the fleet the camera circles is the one sitting there.
            focusPoint = skirmish != null ? skirmish.HqPoint
                : new Vector2(map.HqX + 0.5f, map.HqY + 0.5f);
            focus = Coords.WorldToUnity(focusPoint.x,
                b.Field.SurfaceHeight(focusPoint.x, focusPoint.y), focusPoint.y);
            cam.orthographic = true;
            cam.orthographicSize = viewHeight * 0.5f;
            // The backdrop only needs to frame the scene.
            cam.nearClipPlane = 0.1f;
            // 36 × 8 + 400 = 688 metres of depth.
            cam.farClipPlane = viewHeight * 8f + 400f;
            // Starts the clock that Shots measures capture times against.
            builtAt = Time.unscaledTime;
        }

        void LateUpdate()
        {
            // Null until Upload has run, and it stays null if the build failed.
            if (ground == null) return;
            // Runs while hidden too, so scattered props and ground can be applied before the
            // backdrop appears.
            TakeScatter();
            bool want = ShouldShow();
            if (want != shown)
            {
                shown = want;
                ground.SetActive(want);
                if (want) TakeWorld(); else GiveWorldBack();
            }
            if (!shown) return;
            // Unscaled time keeps the orbit moving when Time.timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            float angle = elapsed * OrbitSpeed;
            Vector3 offset = Coords.WorldToUnity(
                Mathf.Cos(angle) * cameraRadius, cameraHeight,
                Mathf.Sin(angle) * cameraRadius);
            // The offset lies on a circle of cameraRadius at cameraHeight, and the camera looks
            // back along it towards the orbit centre.
            Quaternion rotation = Quaternion.LookRotation(-offset, Vector3.up);
            // The camera's right and forward axes are flattened onto the ground plane, giving the
            // ground directions that appear as screen right and screen up.
            Vector3 screenRight = rotation * Vector3.right;
            screenRight.y = 0f;
            screenRight.Normalize();
            Vector3 screenUp = rotation * Vector3.forward;
            screenUp.y = 0f;
            screenUp.Normalize();
            // Ground distance along screen up is foreshortened by sin(pitch), so the vertical
            // offset is divided by it. At about 37.5 degrees, 36 × -0.08 = -2.88 becomes about
            // -4.73 m; the horizontal shift at aspect 16:9 is 36 × 1.78 × 0.2, about 12.8 m.
            float pitch = Mathf.Atan2(cameraHeight, cameraRadius);
            Vector3 centre = focus
                - screenRight * (viewHeight * cam.aspect * FocusRightOfCentre)
                - screenUp * (viewHeight * FocusAboveCentre / Mathf.Sin(pitch));
            transform.position = centre + offset;
            transform.rotation = rotation;
            World.Camera = cam;
            lighting?.Frame(dt);
            if (skirmish != null)
            {
                skirmish.Show(cam);
                // The flattened screen axes are passed as map-plane vectors by negating x and
                // taking z as the second component.
                skirmish.Frame(dt, cam, new Vector2(-screenRight.x, screenRight.z),
                    new Vector2(-screenUp.x, screenUp.z));
            }
            props?.Draw(cam, viewHeight, focusPoint, field, RenderSettings.sun);
            // Called last, so a capture follows this frame's camera and scene updates.
            Shots();
        }

        void Shots()
        {
            // Stops once captures are off or the quit has been requested.
            if (shotDir == "" || nextShot > ShotTimes.Length) return;
            float age = Time.unscaledTime - builtAt;
            // After the last capture it waits two more seconds (until 47 s), quits with code 0 and
            // bumps nextShot so later calls return at once.
            if (nextShot == ShotTimes.Length)
            {
                if (age < ShotTimes[ShotTimes.Length - 1] + 2f) return;
                nextShot++;
                Application.Quit(0);
                return;
            }
            // At most one capture per frame. At age 13 s with nextShot 1, the frame writes
            // backdrop-12s.png, and index 2 then waits until 20 s.
            if (age < ShotTimes[nextShot]) return;
            Directory.CreateDirectory(shotDir);
            string path = Path.Combine(shotDir,
                "backdrop-" + ShotTimes[nextShot].ToString("00") + "s.png");
            ScreenCapture.CaptureScreenshot(path);
            UnityEngine.Debug.Log("[backdrop] shot " + path
                + ", wave " + (skirmish?.Waves ?? 0)
                + ", " + (Time.unscaledDeltaTime * 1000f).ToString("0.0") + " ms frame"
                + ", target " + Application.targetFrameRate + " fps"
                + ", vsync " + QualitySettings.vSyncCount
                + "; " + skirmish?.Describe(cam));
            nextShot++;
        }

        static bool ShouldShow()
        {
            ShellFlow flow = ShellFlow.Current;
            // Without a shell flow the backdrop always shows; otherwise it shows only on the
            // menu's home view.
            if (flow == null) return true;
            AppState state = flow.State;
            return state.Screen == AppScreen.Menu && state.View == MenuView.Home;
        }

        /// <summary>
        /// Planting once the worker is done; when its ground matches the field,
        /// the heights, vertices and ground material are taken from it.
        /// </summary>
        void TakeScatter()
        {
            // Once a result is taken, polling stops for good.
            if (scatter != null) return;
            scatter = Environ.PropScatter.TryGet(MenuSeed, MenuMapPlayers);
            if (scatter == null) return;
            Stopwatch plant = Stopwatch.StartNew();
            props.Take(scatter, false);
            // The ground is replaced only when the scattered grid has the same vertex count;
            // otherwise only the props are used and the worker-built mesh stays.
            if (scatter.Ground is Environ.GroundData g && g.Verts == field.Verts)
            {
                bool rebuilt = Environ.TerrainSystem.TakeGroundHeights(field, g);
                // A fresh scratch array of matching length is passed on each call.
                Environ.TerrainSystem.SurfaceVertices(mesh, field, g, positions, new Vector3[positions.Length]);
                groundRenderer.sharedMaterial = Environ.TerrainSystem.SurfaceMaterial(g, owned);
                webGround = true;
                // The skirmish is lifted again only when the field's heights were actually
                // rebuilt.
                if (rebuilt) skirmish?.Reground();
            }
            UnityEngine.Debug.Log("[backdrop] scatter in ("
                + (scatter.FromCache ? "disk cache" : "worker") + ", "
                + scatter.TotalMs.ToString("0") + " ms), web ground " + webGround
                + ", upload " + plant.ElapsedMilliseconds + " ms");
        }

        void TakeWorld()
        {
            // Each value is saved before it is overwritten, and GiveWorldBack restores the same
            // set.
            previousCamera = World.Camera;
            previousViewHeight = World.ViewHeight;
            previousFocus = World.Focus;
            previousGroundMax = World.GroundMaxHeight;
            previousField = Environ.EnvironmentState.Field;
            World.Camera = cam;
            World.ViewHeight = viewHeight;
            World.Focus = focusPoint;
            World.GroundMaxHeight = field.MaxHeight;
            Environ.EnvironmentState.Field = field;
            Shader.SetGlobalTexture("_PerimeterHorizon", horizon);
            // A backdrop belongs to the whole landscape: there is no player fog map.
            Environ.FogOfWarSystem.SetAllVisible();
            // New lighting is created on each show; GiveWorldBack shuts it down and clears it.
            lighting = new Environ.EnvironmentLighting();
            lighting.Init();
            skirmish?.Show(cam);
        }

        void GiveWorldBack()
        {
            skirmish?.Hide();
            lighting?.Shutdown();
            lighting = null;
            // The camera is restored only if one was recorded; otherwise World.Camera keeps this
            // camera.
            if (previousCamera != null) World.Camera = previousCamera;
            World.ViewHeight = previousViewHeight;
            World.Focus = previousFocus;
            World.GroundMaxHeight = previousGroundMax;
            // A local session's own renderer may already hold the field; ours only yields if
            // it is still the field we set.
            if (ReferenceEquals(Environ.EnvironmentState.Field, field))
                Environ.EnvironmentState.Field = previousField;
        }

        void OnDestroy()
        {
            // Shared state is handed back first, while the skirmish and lighting still exist.
            if (shown) GiveWorldBack();
            shown = false;
            skirmish?.Dispose();
            skirmish = null;
            props?.Shutdown();
            props = null;
            if (ground != null) Destroy(ground);
            // The null check skips objects that Unity has already destroyed.
            foreach (UnityEngine.Object o in owned)
                if (o != null) Destroy(o);
            owned.Clear();
        }

        /// <summary>A colour from a 0xRRGGBB hex.</summary>
        static Color Gamma(int hex)
        {
            // Channels are used as written, with no colour-space conversion: 0x336699 gives (0.2,
            // 0.4, 0.6).
            return new Color(((hex >> 16) & 0xFF) / 255f,
                             ((hex >> 8) & 0xFF) / 255f,
                             (hex & 0xFF) / 255f, 1f);
        }

        /// <summary>The worker's outputs, owned by nothing until the scene takes them.</summary>
        sealed class Built
        {
            public Environ.TerrainField Field;
            public Vector3[] Positions;
            public Color32[] Colors;
            public int[] Indices;
            /// <summary>
            /// Raw horizon atlas bytes, which Upload turns into a texture with
            /// HorizonBake.ToTexture.
            /// </summary>
            public byte[] Horizon;
        }
    }
}
