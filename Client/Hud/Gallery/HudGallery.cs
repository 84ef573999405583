/*
 * Renders every gallery fixture offscreen in batchmode, checks each case for layout and contrast
 * problems, and writes one PNG per case plus a JSON report to an output folder. Awake reads the
 * command line, Start builds a cloned PanelSettings that targets a RenderTexture, and Start then
 * launches the Run coroutine, which walks fixtures, states and backdrops in order. For each case,
 * RunCase builds the fixture, waits frames for layout and styles to resolve, runs the computed
 * checks, captures a picture, then captures again with all text transparent to get a background
 * for per-pixel contrast. The render target, readback texture and stage are shared by every case,
 * so cases must run one after another.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Perimeter.Client.Hud.Panels;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// Batchmode harness that renders every gallery fixture into an offscreen RenderTexture and
    /// writes one PNG per fixture plus a JSON report. Each case renders twice: once normally
    /// for the picture, and once with every text colour made transparent, so the second capture
    /// is the background each text element's true colour is measured against.
    /// </summary>
    public sealed class HudGallery : MonoBehaviour
    {
        public PanelSettings panelSettings;
        public Texture2D terrainBackdrop;
        /// <summary>
        /// Set before Start runs (Start calls ParseArgs via Awake); a non-empty value replaces the
        /// matching command-line option.
        /// </summary>
        public static string OutOverride, FilterOverride;

        /// <summary>The opacity the default theme gives a disabled element, as the probe measured it;
        /// -1 until the run has measured it.</summary>
        public static float DefaultThemeDisabledOpacity = -1f;

        /// <summary>
        /// Colour of the NearWhite backdrop, used behind translucent fixtures.
        /// </summary>
        static readonly Color NearWhite = new Color(0.94f, 0.95f, 0.95f, 1f);

        /// <summary>
        /// Text whose element or any ancestor carries this class is still measured, but a low
        /// contrast on it does not fail the case.
        /// </summary>
        public const string DecorClass = "hud-decor";

        /// <summary>
        /// Raised once at the end of Run with the report file path and the finished report.
        /// </summary>
        public static event System.Action<string, GalleryReport> Finished;

        UIDocument document;
        PanelSettings settings;
        RenderTexture target;
        Texture2D readback;
        VisualElement backdrop;
        VisualElement stageRoot;
        GalleryStage stage;
        HudContext context;
        RealtimeClock clock;
        FrameTimer timer;
        string filter = "";
        /// <summary>
        /// Defaults, replaced by -hudGalleryWidth and -hudGalleryHeight when those parse as
        /// integers.
        /// </summary>
        int width = 1920, height = 1080;
        string outDir;
        /// <summary>
        /// When set, the player keeps running after the report is written instead of quitting.
        /// </summary>
        bool stay;

        void Awake()
        {
            ParseArgs();
            Application.targetFrameRate = 60;
        }

        void ParseArgs()
        {
            var args = System.Environment.GetCommandLineArgs();
            // In the editor the output goes to a Logs folder beside the Assets folder; in a player
            // it goes to persistent data.
            outDir = Path.Combine(Application.isEditor ? Path.Combine(Application.dataPath, "..", "Logs")
                : Application.persistentDataPath, "hud-gallery");
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // Each option takes the following argument as its value; the last argument gets an
                // empty value. -hudGalleryStay ignores v.
                var v = i + 1 < args.Length ? args[i + 1] : "";
                if (a == "-hudGalleryOut") outDir = v;
                else if (a == "-hudGalleryFilter") filter = v;
                else if (a == "-hudGalleryWidth" && int.TryParse(v, out var w)) width = w;
                else if (a == "-hudGalleryHeight" && int.TryParse(v, out var h)) height = h;
                else if (a == "-hudGalleryStay") stay = true;
            }
            // The static overrides are applied after the loop, so they win over command-line
            // options.
            if (!string.IsNullOrEmpty(OutOverride)) outDir = OutOverride;
            if (!string.IsNullOrEmpty(FilterOverride)) filter = FilterOverride;
        }

        void Start()
        {
            Directory.CreateDirectory(outDir);
            // Works on a clone, so the target texture, clear settings and per-case scale never
            // change the shared asset.
            settings = Instantiate(panelSettings);
            target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            target.Create();
            settings.targetTexture = target;
            settings.clearColor = true;
            settings.colorClearValue = Color.black;
            // Constant pixel size means the scale assigned per case in RunCase is the only thing
            // that sizes the panel in pixels.
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            // CPU-side copy that Capture reads the render target into; same size as the target so
            // pixel indices line up.
            readback = new Texture2D(width, height, TextureFormat.RGBA32, false, false);

            // A document on this game object, rendering only into the offscreen target.
            document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            var root = document.rootVisualElement;
            root.AddToClassList("hud-root");
            root.pickingMode = PickingMode.Ignore;

            backdrop = new VisualElement { name = "gallery-backdrop", pickingMode = PickingMode.Ignore };
            // The backdrop is added before the stage, so it draws behind every fixture.
            Fill(backdrop);
            root.Add(backdrop);
            stageRoot = new VisualElement { name = "gallery-stage", pickingMode = PickingMode.Ignore };
            Fill(stageRoot);
            root.Add(stageRoot);

            var tooltip = HudTooltip.Install(root);
            HudFonts.InstallOsFallbacks(settings);
            clock = new RealtimeClock();
            // The timer runs on the realtime clock and advances only through Update's Pump call
            // each frame.
            timer = new FrameTimer(clock);
            var store = new HudStore();
            context = new HudContext
            {
                Root = stageRoot,
                Store = store,
                Bridge = new HudBridge(store, clock, timer, () => "gallery"),
                Ui = new UiStore(),
                Chat = new ChatStore(),
                Tooltip = tooltip,
                Clock = clock,
            };
            // Fixtures build into stageRoot and reach the HUD stores through this context; RunCase
            // clears stageRoot before each build.
            stage = new GalleryStage { Root = stageRoot, Context = context };
            StartCoroutine(Run());
        }

        void Update()
        {
            timer?.Pump();
        }

        static void Fill(VisualElement e)
        {
            e.style.position = Position.Absolute; e.style.left = 0; e.style.top = 0; e.style.right = 0; e.style.bottom = 0;
        }

        IEnumerator Run()
        {
            var report = new GalleryReport
            {
                Platform = Application.platform + (Application.isBatchMode ? " batch" : "") + " " + SystemInfo.graphicsDeviceType,
                Width = width,
                Height = height,
            };
            // Read before any case runs, while the panel has only the backdrop and stage.
            report.Notes.Add("cursor manager: " + CursorManagerDescription());

            // Measure the default theme's disabled opacity, with the HUD root class taken off,
            // as a report observation.
            var probe = new Button { text = "probe" };
            var probeLabel = new Label("probe");
            probe.SetEnabled(false);
            var probeBox = new VisualElement();
            probeBox.Add(probe);
            probeBox.Add(probeLabel);
            probeBox.SetEnabled(false);
            var root = document.rootVisualElement;
            // The HUD root class is removed so the probe resolves against the default theme rather
            // than HUD styles; it is added back afterwards.
            root.RemoveFromClassList("hud-root");
            root.Add(probeBox);
            // Two frames let layout and style resolution finish before resolvedStyle is read.
            yield return null;
            yield return null;
            // Only the Button's opacity is stored; the Label's goes into the note alone.
            DefaultThemeDisabledOpacity = probe.resolvedStyle.opacity;
            report.Notes.Add("default theme disabled opacity: Button " + probe.resolvedStyle.opacity.ToString("0.00")
                + ", Label " + probeLabel.resolvedStyle.opacity.ToString("0.00"));
            root.Remove(probeBox);
            root.AddToClassList("hud-root");

            var fixtures = GalleryFixtures.CreateAll();
            foreach (var fixture in fixtures)
            {
                // The filter is a substring match on the fixture name; an empty filter runs all
                // fixtures.
                if (filter != "" && !fixture.Name.Contains(filter)) continue;
                foreach (var state in fixture.States)
                {
                    // Translucent fixtures run once over each of two backdrops, others once over
                    // Void, so a fixture with three states gives six or three cases.
                    foreach (var bd in fixture.Translucent
                        ? new[] { GalleryBackdrop.NearWhite, GalleryBackdrop.DarkTerrain }
                        : new[] { GalleryBackdrop.Void })
                    {
                        var c = new GalleryCaseReport { Fixture = fixture.Name, State = state, Backdrop = bd, UiScale = fixture.UiScale(state) };
                        report.Cases.Add(c);
                        yield return RunCase(fixture, state, bd, c);
                    }
                }
            }

            // Motion is measured only on unfiltered runs, after all cases.
            if (filter == "") yield return MeasureMotion(report);

            var path = Path.Combine(outDir, "report.json");
            File.WriteAllText(path, report.ToJson());
            Debug.Log($"[hud-gallery] {report.Cases.Count} cases, {report.FailureCount} failures, rendered {report.AnyRendered}: {path}");
            Finished?.Invoke(path, report);
            // Exit code 2 signals at least one failure; the editor, and runs with -hudGalleryStay,
            // never quit here.
            if (!Application.isEditor && !stay) Application.Quit(report.FailureCount == 0 ? 0 : 2);
        }

        IEnumerator MeasureMotion(GalleryReport report)
        {
            // Per-frame GC allocation of the two motion mechanisms against an idle baseline, read
            // from the GC Allocated In Frame recorder after 40 settling frames.
            stageRoot.Clear();
            // A small element with the meter track class, placed away from the top, that the
            // motion scenarios move.
            var host = new VisualElement { name = "motion-probe" };
            host.style.position = Position.Absolute; host.style.top = 500;
            host.style.width = 40; host.style.height = 8;
            host.AddToClassList("hud-meter-track");
            stageRoot.Add(host);
            yield return null;
            // Index 0 is the idle baseline with nothing moved, 1 sets style.translate, 2 calls
            // HudMotion.SetLeft.
            var results = new double[3];
            for (var scenario = 0; scenario < 3; scenario++)
            {
                // Carried by ref across all frames of scenario 2, so SetLeft sees its own state
                // from the previous frame; it starts as NaN for each scenario.
                var transitioned = float.NaN;
                long allocated = 0;
                var frames = 0;
                // Capacity 1 keeps only the latest frame's sample, read through LastValue after
                // each yield.
                var gcRecorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
                try
                {
                    for (var frame = 0; frame < 240; frame++)
                    {
                        // This local shadows the render target field. Multiplication and modulo
                        // bind left to right before the addition, so frame 100 gives 370 % 300 =
                        // 70, then 170; values stay from 100 up to below 400.
                        var target = 100f + frame * 3.7f % 300f;
                        if (scenario == 1) host.style.translate = new Translate(target, 0f);
                        else if (scenario == 2) HudMotion.SetLeft(host, target, ref transitioned);
                        yield return null;
                        // The first 40 frames are skipped, so 200 frames are averaged per
                        // scenario.
                        if (frame >= 40)
                        {
                            allocated += gcRecorder.LastValue;
                            frames++;
                        }
                    }
                }
                finally
                {
                    gcRecorder.Dispose();
                }
                // Average bytes per counted frame; zero if no frame was counted.
                results[scenario] = frames > 0 ? (double)allocated / frames : 0;
                // Both inline styles are cleared so the next scenario starts from the stylesheet
                // position.
                host.style.translate = StyleKeyword.Null;
                host.style.left = StyleKeyword.Null;
            }
            stageRoot.Clear();
            report.Notes.Add($"motion GC per frame: idle {results[0]:0} B, style.translate {results[1]:0} B, HudMotion.SetLeft {results[2]:0} B");
        }

        IEnumerator RunCase(GalleryFixture fixture, string state, GalleryBackdrop bd, GalleryCaseReport c)
        {
            SetBackdrop(bd);
            // Scale is set before the build so the first layout pass already uses this case's
            // size.
            settings.scale = HudScale.For(width, height, c.UiScale);
            stageRoot.Clear();
            fixture.Build(stage, state);
            yield return null;               // layout
            // Runs after one frame, once world bounds exist for the built elements.
            fixture.AfterLayout(stage, state);
            yield return null;               // hover and animation styles resolve
            yield return null;

            // Checks run on the resolved layout before anything is made transparent.
            ComputedChecks(c);
            fixture.Check(stage, state, c);

            // Picture first.
            Capture();
            var rendered = readback.GetPixels32();
            // Example: fixture "Chat: log", state "open" over NearWhite gives
            // "Chat--log--open--NearWhite.png".
            var name = $"{Sanitize(fixture.Name)}--{Sanitize(state)}--{bd}.png";
            File.WriteAllBytes(Path.Combine(outDir, name), readback.EncodeToPNG());
            c.Png = name;

            // Then the pass with every text made transparent.
            var texts = new List<TextElement>();
            var colours = new List<Color>();
            var paths = new List<string>();
            // Collected from the document root, so text outside the stage, such as the tooltip, is
            // measured too.
            CollectTexts(document.rootVisualElement, texts);
            foreach (var t in texts)
            {
                // The colour is read before it is overridden; after the override resolvedStyle
                // would report transparent.
                colours.Add(t.resolvedStyle.color);
                paths.Add(PathOf(t));
                t.style.color = new StyleColor(new Color(0, 0, 0, 0));
                // The shadow is cleared as well, so it does not stay in the background capture.
                t.style.textShadow = new StyleTextShadow();
            }
            yield return null;
            yield return null;
            Capture();
            var background = readback.GetPixels32();
            foreach (var t in texts)
            {
                // Null removes the inline override, so the stylesheet colour and shadow apply
                // again for the next case.
                t.style.color = StyleKeyword.Null;
                t.style.textShadow = StyleKeyword.Null;
            }

            // When the two captures do not differ at all, the panel did not render into the target.
            c.Rendered = Differs(rendered, background);
            if (!c.Rendered)
            {
                c.Notes.Add("the panel did not render into the target; rendered contrast skipped");
                // Cleanup and tooltip hiding run on this early exit as well as at the end, so no
                // fixture state leaks into the next case.
                stage.Cleanup?.Invoke();
                stage.Cleanup = null;
                TooltipTarget.Current?.HideNow();
                yield break;
            }

            var scale = settings.scale;
            for (var i = 0; i < texts.Count; i++)
            {
                var entry = Measure(texts[i], colours[i], paths[i], background, scale);
                // Entries with a zero ratio were never measured: text outside the frame, or a rect
                // that clamps to no pixels.
                if (entry.Ratio <= 0f) continue;
                c.Contrast.Add(entry);
                // Decor text is recorded with its ratio but does not fail the case.
                if (!entry.Pass && !entry.Exempt)
                    c.Fail($"contrast {entry.Ratio:0.00} below 4.5 for {entry.Path} \"{entry.Text}\"");
            }
            stage.Cleanup?.Invoke();
            stage.Cleanup = null;
            TooltipTarget.Current?.HideNow();
        }

        /// <summary>Fails the case on the hazards this harness exists to catch.</summary>
        void ComputedChecks(GalleryCaseReport c)
        {
            var all = new List<VisualElement>();
            Collect(document.rootVisualElement, all);
            foreach (var e in all)
            {
                // Any element with a non-empty UI Toolkit tooltip fails the case.
                if (!string.IsNullOrEmpty(e.tooltip))
                    c.Fail("UI Toolkit tooltip property set on " + PathOf(e));
                // A disabled element fails if its resolved opacity drops below 0.999.
                if (e.enabledInHierarchy == false && e.resolvedStyle.opacity < 0.999f)
                    c.Fail($"disabled element fades (opacity {e.resolvedStyle.opacity:0.00}): {PathOf(e)}");
                // Only visible text with content fails for a fully transparent colour.
                if (e is TextElement te && Visible(te) && !string.IsNullOrEmpty(te.text)
                    && te.resolvedStyle.color.a <= 0f)
                    c.Fail("text has no colour: " + PathOf(e));
                if (e.ClassListContains("hud-strip")) CheckStrip(e, c);
            }
        }

        /// <summary>
        /// Checks the strip's content children pairwise for overlap, each cell's text for running
        /// past its right edge, and notes cells the strip cuts off.
        /// </summary>
        static void CheckStrip(VisualElement strip, GalleryCaseReport c)
        {
            var bound = strip.worldBound;
            for (var i = 0; i < strip.childCount; i++)
            {
                var cell = strip[i];
                // A hidden cell is skipped as the first of a pair; the inner loop requires only
                // the cell class.
                if (!cell.ClassListContains("hud-strip-cell") || cell.resolvedStyle.display == DisplayStyle.None) continue;
                var r = cell.worldBound;
                for (var j = i + 1; j < strip.childCount; j++)
                {
                    var other = strip[j];
                    if (!other.ClassListContains("hud-strip-cell")) continue;
                    var o = other.worldBound;
                    // Overlap needs more than half a unit: cells spanning 0 to 100 and 99.6 to 200
                    // pass, 0 to 100 and 99 to 200 fail.
                    if (r.xMax > o.xMin + 0.5f && o.xMax > r.xMin + 0.5f)
                        c.Fail("strip cells overlap: " + PathOf(cell) + " and " + PathOf(other));
                }
                foreach (var text in cell.Query<TextElement>().ToList())
                {
                    var tr = text.worldBound;
                    if (tr.xMax > r.xMax + 0.5f)
                        c.Fail("text runs out of its strip cell: " + PathOf(text));
                }
                // A cell that starts inside the strip but ends more than half a unit past its
                // right edge is only noted, not failed.
                if (r.xMin < bound.xMax && r.xMax > bound.xMax + 0.5f)
                    c.Notes.Add("strip clips " + PathOf(cell) + " at the right edge");
            }
        }

        /// <summary>
        /// The worst contrast of a text's own colour against the captured background, over the
        /// visible part of its content rect. Text that is not visible at all is exempt and passes.
        /// </summary>
        ContrastEntry Measure(TextElement t, Color colour, string path, Color32[] background, float scale)
        {
            // The text is cut to 40 characters for the report.
            var entry = new ContrastEntry { Path = path, Text = t.text.Length > 40 ? t.text.Substring(0, 40) : t.text, TextColor = colour };
            entry.Exempt = HasDecor(t);

            // The frame is the framebuffer in panel units; text outside it or scrolled out of view is not measured.
            var r = t.LocalToWorld(t.contentRect);
            // The frame is the pixel size divided by scale; 1920 pixels at scale 1.5 give 1280
            // panel units.
            if (!VisibleRect(t, ref r, width / scale, height / scale))
            {
                // Entries returned here keep a zero ratio, so RunCase never adds them to the
                // report.
                entry.Exempt = true;
                entry.Pass = true;
                return entry;
            }

            // Panel units become pixels by multiplying by scale, widened outward: xMin 10.3 at
            // scale 2 gives pixel 20. The lower bounds clamp to the last index, the upper bounds
            // to the size.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(r.xMin * scale), 0, width - 1), x1 = Mathf.Clamp(Mathf.CeilToInt(r.xMax * scale), 0, width);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(r.yMin * scale), 0, height - 1), y1 = Mathf.Clamp(Mathf.CeilToInt(r.yMax * scale), 0, height);
            if (x1 <= x0 || y1 <= y0) return entry;

            var worst = float.MaxValue;
            var worstBackground = Color.black;
            for (var y = y0; y < y1; y++)
            {
                // The capture's rows run bottom-up.
                int flippedY = (height - 1 - y) * width;
                for (var x = x0; x < x1; x++)
                {
                    var bg32 = background[flippedY + x];
                    var bg = new Color(bg32.r / 255f, bg32.g / 255f, bg32.b / 255f, 1f);
                    // Compares the text colour blended over this background pixel with the pixel
                    // itself; the minimum over the rect is kept.
                    var ratio = HudContrast.Ratio(HudContrast.BlendedLuminance(colour, bg), HudContrast.Luminance(bg));
                    if (ratio < worst) { worst = ratio; worstBackground = bg; }
                }
            }
            entry.Ratio = worst;
            entry.WorstBackground = worstBackground;
            // A case passes at a ratio of 4.5 or more; anything lower fails unless exempt.
            entry.Pass = worst >= 4.5f;
            return entry;
        }

        /// <summary>Narrows a world rect to the frame and to the viewport of every enclosing
        /// ScrollView; false when less than one unit remains either way.</summary>
        static bool VisibleRect(VisualElement e, ref Rect r, float frameWidth, float frameHeight)
        {
            // Starts from the rect clamped to the frame, then intersects it with each ScrollView
            // viewport up the parent chain.
            var left = Mathf.Max(r.xMin, 0f);
            var bottom = Mathf.Max(r.yMin, 0f);
            var right = Mathf.Min(r.xMax, frameWidth);
            var top = Mathf.Min(r.yMax, frameHeight);
            for (var p = e.parent; p != null; p = p.parent)
            {
                if (p is not ScrollView sv) continue;
                var vp = sv.contentViewport.worldBound;
                left = Mathf.Max(left, vp.xMin);
                bottom = Mathf.Max(bottom, vp.yMin);
                right = Mathf.Min(right, vp.xMax);
                top = Mathf.Min(top, vp.yMax);
            }
            if (right - left < 1f || top - bottom < 1f) return false;
            r = Rect.MinMaxRect(left, bottom, right, top);
            return true;
        }

        static bool HasDecor(VisualElement e)
        {
            // Checks the element itself and every ancestor.
            for (var cur = e; cur != null; cur = cur.parent)
                if (cur.ClassListContains(DecorClass)) return true;
            return false;
        }

        static bool Visible(VisualElement e)
        {
            // Any ancestor with display none or hidden visibility hides the element; a visible
            // element must also have a non-zero world size.
            for (var cur = e; cur != null; cur = cur.parent)
                if (cur.resolvedStyle.display == DisplayStyle.None || cur.resolvedStyle.visibility == Visibility.Hidden) return false;
            return e.worldBound.width > 0f && e.worldBound.height > 0f;
        }

        static void CollectTexts(VisualElement root, List<TextElement> into)
        {
            var all = new List<VisualElement>();
            Collect(root, all);
            foreach (var e in all)
                if (e is TextElement t && !string.IsNullOrEmpty(t.text) && Visible(t)) into.Add(t);
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            // Walks hierarchy children rather than content children, so internal elements such as
            // a ScrollView's viewport are included.
            for (var i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], into);
        }
        static string PathOf(VisualElement e)
        {
            var parts = new List<string>();
            // The path stops below the stage element, so fixture paths are relative to it;
            // elements outside the stage get their full chain to the root.
            for (VisualElement cur = e; cur != null && cur.name != "gallery-stage"; cur = cur.parent)
                parts.Add(string.IsNullOrEmpty(cur.name) ? cur.GetType().Name : "#" + cur.name);
            parts.Reverse();
            return string.Join(" > ", parts);
        }

        /// <summary>Whether the pass with text made transparent left a different picture behind,
        /// independently of whether the first pass's content is correct.</summary>
        static bool Differs(Color32[] a, Color32[] b)
        {
            // Samples every seventh pixel and compares colour channels only; alpha is ignored.
            for (var i = 0; i < a.Length; i += 7)
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b) return true;
            return false;
        }

        void Capture()
        {
            // ReadPixels reads from the active render texture, so the previous one is restored
            // afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            // Apply uploads the read pixels without mipmaps; EncodeToPNG and GetPixels32 read from
            // this copy.
            readback.Apply(false);
            RenderTexture.active = prev;
        }

        void SetBackdrop(GalleryBackdrop bd)
        {
            switch (bd)
            {
                case GalleryBackdrop.NearWhite:
                    backdrop.style.backgroundImage = StyleKeyword.None;
                    backdrop.style.backgroundColor = NearWhite;
                    break;
                case GalleryBackdrop.DarkTerrain:
                    backdrop.style.backgroundColor = Color.black;
                    // Without a terrain texture the DarkTerrain backdrop is plain black.
                    backdrop.style.backgroundImage = terrainBackdrop != null
                        ? new StyleBackground(terrainBackdrop) : new StyleBackground(StyleKeyword.None);
                    break;
                // Covers Void, the backdrop behind opaque fixtures.
                default:
                    backdrop.style.backgroundImage = StyleKeyword.None;
                    backdrop.style.backgroundColor = (Color)new Color32(0x05, 0x07, 0x0a, 0xff);
                    break;
            }
        }

        /// <summary>
        /// The type of the panel's cursor manager, read by reflection for the report; "none" when
        /// the panel has none.
        /// </summary>
        string CursorManagerDescription()
        {
            try
            {
                var panel = document.rootVisualElement.panel;
                // Looks up the property whether public or not; if the panel type has no such
                // property, the result is also "none".
                var property = panel.GetType().GetProperty("cursorManager",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var value = property?.GetValue(panel);
                return value == null ? "none" : value.GetType().FullName;
            }
            catch (System.Exception e)
            {
                // Any reflection failure ends in the report as the exception type name instead of
                // stopping the run.
                return "unknown (" + e.GetType().Name + ")";
            }
        }

        static string Sanitize(string s)
        {
            var chars = s.ToCharArray();
            // Every character that is not a letter, digit or hyphen becomes a hyphen, so "Chat:
            // log" becomes "Chat--log".
            for (var i = 0; i < chars.Length; i++) if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-') chars[i] = '-';
            return new string(chars);
        }

        void OnGUI()
        {
            // Shows the offscreen capture on the application screen.
            if (target != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), target, ScaleMode.ScaleToFit, false);
        }

        void OnDestroy()
        {
            // The render texture is released before it is destroyed.
            if (target != null) { target.Release(); Destroy(target); }
            if (readback != null) Destroy(readback);
        }
    }

    /// <summary>
    /// One text element's contrast result; a zero Ratio means no pixel was measured.
    /// </summary>
    public struct ContrastEntry
    {
        public string Path, Text;
        public Color TextColor, WorstBackground;
        public float Ratio;
        public bool Exempt, Pass;
    }

    /// <summary>
    /// Void backs opaque fixtures; NearWhite and DarkTerrain are the pair used for translucent
    /// ones.
    /// </summary>
    public enum GalleryBackdrop { Void, NearWhite, DarkTerrain }
}
