/*
 * At startup, before the first scene loads, this wires the HUD's menu and tutorial hook delegates
 * to the current ShellFlow. Every hook except quit uses a null-conditional call, so it does
 * nothing when no ShellFlow is active.
 */
using UnityEngine;
using Perimeter.Client.Hud;

namespace Perimeter.Client.Shell
{
    static class SessionMenuWiring
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Wire()
        {
            SessionMenuHooks.LeaveSession = () => ShellFlow.Current?.LeaveRoom();
            SessionMenuHooks.QuitToDesktop = Application.Quit;
            SessionMenuHooks.OpenSettings = () => ShellFlow.Current?.OpenSettings();
            SessionMenuHooks.OpenTechTree = () => ShellFlow.Current?.OpenTechTree();
            TutorialHooks.Start = (c, s) => ShellFlow.Current?.SwitchTutorial(c, s);
            TutorialHooks.Exit = () => ShellFlow.Current?.LeaveRoom();
            TutorialHooks.Complete = (c) => ShellFlow.Current?.CompleteTutorial(c);
            SessionMenuHooks.OpenControls = () =>
            {
                // The flag is set before OpenSettings runs, so it is already in place when the
                // settings open.
                SettingsOpening.Controls = true;
                ShellFlow.Current?.OpenSettings();
            };
        }
    }
}
