/*
 * Before the first scene loads, registers the home, join, lobby and settings screens and creates
 * one hidden, persistent object that carries this component. After each scene load or unload it
 * searches again for every ShellScreenHost and the HudHost. On each Update while ShellFlow.Current
 * exists, it applies the preferred UI scale to every host's panel settings and to the HUD, then
 * handles menu keys. LateUpdate hands the lobby screen its chat frame. An execution order of −100
 * runs its Update before scripts at the default order.
 */
using Perimeter.Client.Hud;
using Perimeter.Client.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>Shell entry: registers screens, applies UiScale and handles menu keys.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ShellChrome : MonoBehaviour
    {
        /// <summary>
        /// Same priority value as the overlay screens use.
        /// </summary>
        public const int ScreensPriority = 10;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            ShellScreens.Register(ShellSlot.Home, () => new HomeScreen(), ScreensPriority);
            ShellScreens.Register(ShellSlot.Join, () => new JoinScreen(), ScreensPriority);
            ShellScreens.Register(ShellSlot.Lobby, () => new LobbyScreen(), ScreensPriority);
            ShellScreens.Register(ShellSlot.Settings, () => new SettingsScreen(), ScreensPriority);

            // RuntimeInitializeOnLoadMethod runs once per session, and DontDestroyOnLoad keeps
            // this single hidden object alive across scene changes.
            var go = new GameObject("ShellChrome") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            go.AddComponent<ShellChrome>();
        }

        /// <summary>
        /// Starts empty, so Update's loop does nothing until the first scene event fills it.
        /// </summary>
        private ShellScreenHost[] hosts = System.Array.Empty<ShellScreenHost>();
        private HudHost hud;

        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps the handlers from stacking
        /// up if the component is toggled.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneChanged;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneChanged;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        private void OnSceneChanged(Scene scene, LoadSceneMode mode) => FindHosts();

        private void OnSceneUnloaded(Scene scene) => FindHosts();

        /// <summary>
        /// Hosts destroyed between searches compare equal to null under Unity's rules, and Update
        /// skips them.
        /// </summary>
        private void FindHosts()
        {
            hosts = FindObjectsByType<ShellScreenHost>(FindObjectsSortMode.None);
            hud = FindFirstObjectByType<HudHost>();
        }

        private void Update()
        {
            if (ShellFlow.Current == null)
            {
                return;
            }

            // UiScale is stored as a percentage, e.g. 125 → 1.25.
            var scale = Preferences.Active.UiScale / 100f;
            foreach (var host in hosts)
            {
                if (host == null)
                {
                    continue;
                }

                var doc = host.GetComponent<UIDocument>();
                var settings = doc != null ? doc.panelSettings : null;
                if (settings == null)
                {
                    continue;
                }

                // Reapplied every frame from the current preference, so a scale change reaches all
                // hosts without any extra signal.
                HudFonts.InstallOsFallbacks(settings);
                HudScale.Apply(settings, scale);
            }

            // Writes the HUD scale only when it differs, so an unchanged value is not reassigned
            // every frame.
            if (hud != null && !Mathf.Approximately(hud.uiScale, scale))
            {
                hud.uiScale = scale;
            }

            Keys(ShellFlow.Current);
        }

        /// <summary>
        /// Runs after every Update of the frame, and only while a flow exists.
        /// </summary>
        private void LateUpdate()
        {
            if (ShellFlow.Current == null)
            {
                return;
            }

            LobbyScreen.Current?.ChatFrame();
        }

        /// <summary>
        /// All shortcuts are skipped when there is no keyboard or KeyBindings reports the keyboard
        /// as taken.
        /// </summary>
        private static void Keys(ShellFlow flow)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || KeyBindings.KeyboardTaken)
            {
                return;
            }

            var s = flow.State;
            // The settings shortcut works only on the home menu view, with settings, the resume
            // prompt and any card overlay all closed.
            if (KeyBindings.WasPressed("Ui/Settings")
                && s.Screen == AppScreen.Menu && s.View == MenuView.Home && !s.SettingsOpen
                && !s.ResumePrompt && CardOverlay.Active == null)
            {
                flow.OpenSettings();
            }

            // Enter or keypad Enter calls Host(null) under the same conditions as settings, plus
            // not Busy and no focused element on the home screen.
            if ((keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                && s.Screen == AppScreen.Menu && s.View == MenuView.Home && !s.SettingsOpen
                && !s.ResumePrompt && !s.Busy && HomeScreen.Current != null
                && HomeScreen.Current.NothingFocused && CardOverlay.Active == null)
            {
                flow.Host(null);
            }

            // Escape closes one layer per press, topmost first: settings, then the card overlay,
            // then the lobby modal, then the tech tree.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                // The settings branch needs both the flag and a live instance. If the flag is set
                // but no instance exists, the press falls through to the next layer.
                if (s.SettingsOpen && SettingsScreen.Open != null)
                {
                    SettingsScreen.Open.Cancel();
                }
                else if (CardOverlay.Active != null)
                {
                    CardOverlay.Active.Back();
                }
                else if (LobbyModals.Active != null)
                {
                    LobbyModals.Active.Back();
                }
                else if (s.Screen == AppScreen.TechTree && TechTreeScreen.Current != null)
                {
                    TechTreeScreen.Current.Escape();
                }
            }
        }
    }
}
