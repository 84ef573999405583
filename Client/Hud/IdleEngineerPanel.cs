/*
 * Shows the idle-engineer shortcut only for a commander in a ready game, and a click asks the
 * controller to select the next idle engineer. The idle count is recomputed only when the store's
 * commit count changes, so frames between commits reuse the cached number.
 */
using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Hud {
    /// <summary>The idle-engineer count and shortcut; recounts on each store commit.</summary>
    sealed class IdleEngineerPanel : IHudPanel {
        public const int Order = 111;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() =>
            HudPanels.Register("idle-engineers", Order, () => new IdleEngineerPanel());

        HudContext ctx;
        IdleEngineerView view;
        int countedCommit = -1, idle;

        public void Mount(HudContext context) {
            ctx = context;
            view = new IdleEngineerView(context.Root, () => ctx.Controller?.SelectNextIdleEngineer());
            view.SetShown(false);
        }

        public void Frame(float deltaSeconds) {
            GameUiState g = ctx.Game;
            GameController controller = ctx.Controller;
            if (g == null || controller == null || !g.GameReady || g.Role != (int)Perimeter.Sim.Role.Commander) {
                // Resetting forces a fresh count when the panel shows again.
                countedCommit = -1;
                view.SetShown(false);
                return;
            }
            int commit = ctx.Store != null ? ctx.Store.CommitCount : 0;
            if (commit != countedCommit) { countedCommit = commit; idle = controller.IdleEngineerCount(); }
            view.Bind(idle);
        }
    }
}
