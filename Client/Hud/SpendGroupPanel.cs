/*
 * Registers the spend group with the HUD panel list. On mount it creates game-wired hooks and a
 * top-bar cluster for the view. Each frame it re-places the cluster under the root and then binds
 * the view to whether the research screen is open.
 */
namespace Perimeter.Client.Hud
{
    internal sealed class SpendGroupPanel : IHudPanel
    {
        public const int Order = 130;

        private const float FloatLeft = 1440f;

        private HudContext ctx;
        private TopbarCluster cluster;
        private ProgressionHooks hooks;

        /// The research meter and the upgrades button in their card; hidden for spectators.
        public SpendGroupView View { get; private set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("spend-group", Order, () => new SpendGroupPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            hooks = ProgressionHooks.ForGame(context);
            cluster = new TopbarCluster(TopbarSlot.Spend, FloatLeft);
            View = new SpendGroupView(cluster.Row, hooks, context.Store);
            cluster.Place(context.Root);
        }

        public void Frame(float deltaSeconds)
        {
            // Placement is repeated every frame, not only at mount.
            cluster.Place(ctx.Root);
            View.Bind(hooks.ResearchOpen.Invoke());
        }
    }
}
