/*
 * Registers a HUD panel that owns the refit modal and, every frame, reconciles the UI store's
 * refit-open flag with whether the local player is a commander with a commander unit. The close
 * callback only clears the flag, and the following Tick then passes false to the modal's Bind,
 * which hides it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Hud
{
    // Refit upgrades the ACU itself, so the trigger is simply that an own commander is selected.
    internal sealed class RefitPanel : IHudPanel
    {
        public const int Order = 410;
        HudContext ctx;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() { HudPanels.Register("refit", Order, () => new RefitPanel()); }

        public RefitModal Modal { get; private set; }

        public void Mount(HudContext context)
        {
            ctx = context;
            Modal = new RefitModal(context.Root, ProgressionHooks.ForGame(context),
                                   context.Ui, Close);
            HudEscape.Add(Modal.Escape);
        }

        public void Frame(float deltaSeconds) { Tick(ctx, Modal); }

        public static void Tick(HudContext context, RefitModal modal)
        {
            UiStore ui = context.Ui;
            bool own = OwnCommanderSelected(context);
            if (ui.RefitOpen && !own) ui.RefitOpen = false;   // closes on selecting anything else
            modal.Bind(context.Store, ui.RefitOpen && own);
        }

        public static bool OwnCommanderSelected(HudContext context)
        {
            // Any role other than Commander fails at once, whatever is selected.
            if (context.Store.Local.Value.Role != (int)Perimeter.Sim.Role.Commander) return false;

            GameUiState game = context.Game;
            // With game state present, the result is true if any own unit has the Commander type,
            // whatever is selected. Without it, the store's selection slice must be an own
            // Commander entity.
            if (game != null)
            {
                var units = game.OwnUnits;
                for (int i = 0; i < units.Count; i++)
                    if (units[i].Type == (int)Perimeter.Sim.UnitType.Commander) return true;
                return false;
            }
            SelectionSlice selection = context.Store.Selection.Value;
            return selection.Kind == SelectionKind.Entity && selection.Own && selection.Type == (int)Perimeter.Sim.UnitType.Commander;
        }

        void Close() { ctx.Ui.RefitOpen = false; }
    }
}
