/*
 * Pushes saved preferences into the running engine: frame rate and vsync, URP render scale, window
 * mode and size, cursor lock, key bindings and in-game options. Apply sets all of them and makes
 * the preferences active. SetMenuCap later reapplies only the frame rate, from Preferences.Active,
 * when switching between menu and game. FrameRateFor makes the frame-rate decision as a pure
 * function, and ApplyGame remembers the last status line it gave the HUD so it can skip repeated
 * work.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Perimeter.Client.Shell
{
    public static class VideoSettings
    {
        public static void Apply(Preferences prefs, bool atBoot)
        {
            // The frame rate uses the prefs passed in, because they become active only at
            // SetActive below.
            ApplyFrameRate(prefs);
            // Render scale lives on the active URP asset.
            if (!Application.isEditor && GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                // The percentage becomes a factor, so 75 gives 0.75.
                urp.renderScale = prefs.RenderScale / 100f;
            }
            // At boot the command line's window mode wins over any saved one.
            if (!Application.isEditor && !(atBoot && WindowModeOnCommandLine()))
            {
                ApplyWindow(prefs);
            }
            CursorLock.Enabled = prefs.CursorLock;
            KeyBindings.Apply(prefs.KeyBindings);
            Preferences.SetActive(prefs);
            ApplyGame(prefs, false);
        }

        public static void SetMenuCap(bool on)
        {
            // Repeated calls with the same flag do nothing.
            if (menuCap == on) return;
            menuCap = on;
            ApplyFrameRate(Preferences.Active);
        }

        /// <summary>
        /// Starts true, so the menu cap applies until SetMenuCap(false) is called.
        /// </summary>
        private static bool menuCap = true;
        public const int MenuFrameCap = 60;

        // A frame cap of 0 means no frame target. In a menu, vsync stays on only for a display
        // of at most 60 Hz; otherwise the frame rate is capped at MenuFrameCap.
        public static void FrameRateFor(Preferences prefs, bool menu, double refreshHz,
            out int vSyncCount, out int targetFrameRate)
        {
            // Examples: VSync on at 144 Hz in a menu drops vsync and targets 60, while VSync on at
            // 60 Hz keeps vsync with no target. VSync off with a cap of 240 targets 240 in game
            // and 60 in a menu.
            vSyncCount = prefs.VSync ? 1 : 0;
            targetFrameRate = !prefs.VSync && prefs.FrameCap > 0 ? prefs.FrameCap : -1;
            if (!menu) return;
            // An unknown rate of 0 or less also drops vsync in a menu, and the half-hertz margin
            // lets a rate such as 60.2 still count as 60 Hz.
            if (vSyncCount > 0 && (refreshHz <= 0 || refreshHz > 60.5)) vSyncCount = 0;
            if (vSyncCount == 0)
            {
                targetFrameRate = targetFrameRate > 0 ? Math.Min(targetFrameRate, MenuFrameCap) : MenuFrameCap;
            }
        }

        static void ApplyFrameRate(Preferences prefs)
        {
            FrameRateFor(prefs, menuCap, Screen.currentResolution.refreshRateRatio.value,
                out var vSyncCount, out var targetFrameRate);
            QualitySettings.vSyncCount = vSyncCount;
            Application.targetFrameRate = targetFrameRate;
        }

        // Edge pan is set on every pass; the HUD's status detail only when a game starts or
        // the status line changed since the last pass.
        public static void ApplyGame(Preferences prefs, bool gameStart)
        {
            var camera = PerimeterInput.Camera;
            if (camera != null) camera.EdgePan = EdgePanOf(prefs.EdgePan);
            // The remembered status line is updated only after the HUD is found, so a pass without
            // a HUD is retried on the next call.
            if (!gameStart && prefs.StatusLine == appliedStatusLine) return;
            var host = UnityEngine.Object.FindFirstObjectByType<HudHost>();
            if (host == null || host.Ui == null) return;
            host.Ui.StatusDetail = StatusDetailOf(prefs.StatusLine);
            appliedStatusLine = prefs.StatusLine;
        }

        /// <summary>
        /// Starts null, so the first pass with a status line set counts as a change.
        /// </summary>
        private static string appliedStatusLine;

        public static EdgePanMode EdgePanOf(string value)
        {
            switch (value)
            {
                case "always": return EdgePanMode.Always;
                case "off": return EdgePanMode.Off;
                case "confined": return EdgePanMode.WhenConfined;
                // Unknown values fall back to Always, the same as "always".
                default: return EdgePanMode.Always;
            }
        }

        public static StatusDetail StatusDetailOf(string value)
        {
            switch (value)
            {
                case "detailed": return StatusDetail.Detailed;
                case "off": return StatusDetail.Off;
                // Any value other than detailed or off gives Compact.
                default: return StatusDetail.Compact;
            }
        }

        public static List<Vector2Int> ResolutionChoices(Preferences prefs)
        {
            var choices = new List<Vector2Int>();
            foreach (var resolution in Screen.resolutions)
            {
                var item = new Vector2Int(resolution.width, resolution.height);
                // Sizes below 640×360 are dropped, and entries of the same size, such as ones
                // differing only in refresh rate, collapse to one.
                if (resolution.width < 640 || resolution.height < 360 || choices.Contains(item)) continue;
                choices.Add(item);
            }
            // A saved or windowed size may be outside the enumeration; keep it selectable
            // so the control never blanks out.
            var saved = new Vector2Int(prefs.ResolutionWidth, prefs.ResolutionHeight);
            if (saved.x > 0 && saved.y > 0 && !choices.Contains(saved)) choices.Add(saved);
            // Sorted by width, then height: 1280×720 comes before 1280×1024, and both come before
            // 1920×1080.
            choices.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            return choices;
        }

        static void ApplyWindow(Preferences prefs)
        {
            // A saved width or height of zero or less counts as no saved size.
            var mode = prefs.Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            var width = prefs.ResolutionWidth;
            var height = prefs.ResolutionHeight;
            if (width <= 0 || height <= 0)
            {
                // No saved size: fullscreen takes the desktop size; windowed leaves the
                // window as it is.
                if (prefs.Fullscreen)
                {
                    width = Display.main.systemWidth;
                    height = Display.main.systemHeight;
                }
            }
            if (width > 0 && height > 0)
            {
                // SetResolution is called only when the mode or size differs from the current
                // screen.
                if (Screen.fullScreenMode != mode || Screen.width != width || Screen.height != height)
                {
                    Screen.SetResolution(width, height, mode);
                }
            }
            else if (Screen.fullScreenMode != mode)
            {
                // Windowed mode with no saved size changes only the mode and keeps the current
                // window size.
                Screen.fullScreenMode = mode;
            }
        }

        /// <summary>
        /// Looks for the player's window-mode and size arguments; any one of them makes Apply skip
        /// the saved window settings at boot.
        /// </summary>
        static bool WindowModeOnCommandLine()
        {
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == "-screen-fullscreen" || arg == "-window-mode" || arg == "-popupwindow" ||
                    arg == "-screen-width" || arg == "-screen-height") return true;
            }
            return false;
        }
    }
}
