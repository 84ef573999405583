/*
 * Registers a HUD panel at startup that builds the sandbox banner and the debug tools view when
 * mounted, then rebinds both each frame from the store's debug slice and the game's input mode.
 * Frame compares version counters against the last drawn ones and skips all work when neither
 * changed. The panel is also the tools view's click target, forwarding each button to the commands
 * or controller only when those are present.
 */
using System;
using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Mount for the sandbox controls: <see cref="SandboxBannerView"/> and
    /// <see cref="DebugToolsView"/>, both shown while sandbox mode is on.
    /// </summary>
    internal sealed class DebugToolsPanel : IHudPanel, IDebugToolsActions
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() =>
            HudPanels.Register("sandbox", Order, () => new DebugToolsPanel());

        public const int Order = 300;

        private HudContext ctx;
        private SandboxBannerView banner;
        private DebugToolsView tools;
        private int drawnDebug = -1;
        private int drawnMode = -1;

        public void Mount(HudContext context)
        {
            ctx = context;
            banner = new SandboxBannerView(context.Root);
            tools = new DebugToolsView(context.Root, this);
        }

        // Redraws only when the debug slice or the input mode has changed.
        public void Frame(float deltaSeconds)
        {
            GameUiState game = ctx.Game;
            // With no game the mode is -2. That never equals the starting -1 in drawnMode, so the
            // first frame still draws, and a game appearing or going away counts as a change.
            int mode = game?.ModeVersion ?? -2;
            if (ctx.Store.Debug.Version == drawnDebug && mode == drawnMode) return;
            drawnDebug = ctx.Store.Debug.Version;
            drawnMode = mode;

            bool active = ctx.Store.Debug.Value.Active;
            banner.Bind(active);

            int chip = 0;
            // chip stays 0 when there is no game or nothing is armed; the tools view ignores it
            // unless armed is true.
            bool armed = game != null && game.Mode.TryDebugSpawnChip(out chip);
            tools.Bind(active, armed, chip);
        }

        public void SpawnMeteor() => ctx.Commands?.DebugSpawnMeteor();
        public void ArmCargoDrone() => ctx.Controller?.ArmDebugSpawnCargoDrone();
        public void ArmHarvester() => ctx.Controller?.ArmDebugSpawnHarvester();
        public void ArmEnemy(int enemyType) => ctx.Controller?.ArmDebugSpawnEnemy(enemyType);
    }
}
