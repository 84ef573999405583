using System;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// The supply review beside its trigger. /waiting/ has no report yet; /log/, /filtered/ and /statistics/
    /// read a prepared report, the last two opening the sector filter and the statistics tab; /final/ adds
    /// the final-assault notice.
    /// </summary>
    internal sealed class SupplyFixture : GalleryFixture
    {
        /// <summary>
        /// The report read by every state except "waiting": activity for two sectors and three
        /// consumers. The first consumer has a null reserveS and the last has no blockers.
        /// </summary>
        internal const string Report = "{\"matchId\":\"m1\",\"tick\":4520,\"collecting\":false,"
            + "\"activity\":[{\"sector\":0,\"item\":2,\"generation\":1.2,\"usage\":0.8,\"incoming\":0.5,\"outgoing\":0.1},"
            + "{\"sector\":1,\"item\":3,\"generation\":0.3,\"usage\":0.9,\"incoming\":0.2,\"outgoing\":0}],"
            + "\"consumers\":[{\"id\":40,\"serial\":2,\"type\":30,\"sector\":0,\"x\":250,\"y\":200,\"blockers\":[\"No Ammo in range\"],\"reserveS\":null},"
            + "{\"id\":41,\"serial\":1,\"type\":31,\"sector\":1,\"x\":300,\"y\":256,\"blockers\":[\"Magazine refilling\"],\"reserveS\":12},"
            + "{\"id\":42,\"serial\":5,\"type\":30,\"sector\":2,\"x\":256,\"y\":300,\"blockers\":[],\"reserveS\":120}],"
            + "\"groups\":[],\"mass\":{\"stock\":1240.5,\"income\":12.5,\"expense\":9.1},\"energy\":{\"stock\":300,\"supply\":40,\"expense\":31}}";

        private SupplyReviewView view;

        public override string Name { get { return "session-supply"; } }
        public override string[] States { get { return new[] { "waiting", "log", "filtered", "statistics", "final" }; } }

        public override void Build(GalleryStage stage, string state)
        {
            stage.Root.pickingMode = PickingMode.Position;
            // The tray and the review share one absolutely placed row over the stage.
            VisualElement layer = new VisualElement();
            // The layer is pinned at the stage's top-left corner. The row direction sets the tray
            // and the review side by side.
            layer.style.position = Position.Absolute;
            layer.style.left = 0f; layer.style.top = 0f;
            layer.style.flexDirection = FlexDirection.Row;
            stage.Root.Add(layer);

            view = new SupplyReviewView(layer, stage.Root, new NoActions());
            SupplyLog log = new SupplyLog();
            SupplyReadinessView data = new SupplyReadinessView();
            // "waiting" passes a null Data and zero alerts, but still passes an empty log.
            bool has = state != "waiting";
            if (has)
            {
                // Read must come before Update, because the log is filled from the data just read.
                data.Read(Report);
                log.Update(data);
            }

            SupplyReviewModel model = new SupplyReviewModel
            {
                Data = has ? data : null,
                Log = log,
                Alerts = has ? SupplyLog.Alerts(data) : 0,
                FinalNotice = state == "final" ? Copy.SupplyFinalAssault(37, true) : "",
                Version = 1,
            };
            // "statistics" is the only state with the review closed and the statistics tab open.
            // The open state, the sector filter and the tab are all set before Bind.
            view.SetOpen(state != "statistics");
            if (state == "filtered")
                view.SetSector(0);
            view.SetStatsOpen(state == "statistics");
            view.Bind(model);

            stage.Cleanup = delegate { stage.Root.pickingMode = PickingMode.Ignore; };
        }

        /// <summary>
        /// Places the review once the stage has been laid out, so it measures the card it actually drew.
        /// </summary>
        public override void AfterLayout(GalleryStage stage, string state)
        {
            view.Place();
        }
    }
}
