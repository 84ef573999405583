using Perimeter.Client.Game;
namespace Perimeter.Client.Overlays
{
    /// <summary>The rules client the overlays read: the active rules session's, else the active placement feed's.</summary>
    public static class OverlayRules
    {
        public static RulesClient Client
        {
            get
            {
                // An active rules session wins over the placement feed; null when neither is
                // active.
                if (RulesSession.Active) return RulesSession.Client;
                var feed = GameBuild.Feed;
                if (feed == null || !feed.Active) return null;
                return feed.Client;
            }
        }

        /// <summary>Changes whenever the structure set, the facts or the placement feed change.</summary>
        public static int StructureSignature
        {
            get
            {
                var feed = GameBuild.Feed;
                // Each version gets its own prime weight, so a change in one is unlikely to be
                // cancelled by another. Overflow wraps in the default unchecked context, which is
                // harmless because only equality is compared.
                return RulesSession.StructureVersion * 31 + RulesSession.FactsVersion * 7919 + (feed != null ? feed.Version : 0) * 104729;
            }
        }
    }
}
