using System;
using System.Globalization;
using UnityEngine.UIElements;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// The always-on status line: connection, fps, latency, zoom, entity count, selection, last
    /// rejection and a server statistics line. Numbers are cached so an unchanged value costs no
    /// text update.
    public sealed class StatusLineView
    {
        public const string StyleSheet = "StatusLine";
        public readonly VisualElement Root;          // one row, packed by the panel
        public readonly HudLabel Prefix;             // "connection | "; detailed only
        public readonly HudLabel FpsValue;           // cached number: a Text flip, no relayout
        public readonly HudLabel FpsUnit;            // " fps | " or " fps · "
        public readonly HudLabel MsValue;            // cached number: a Text flip, no relayout
        public readonly HudLabel MsUnit;             // " ms"
        public readonly HudLabel Zoom;               // "zoom 100%"
        public readonly HudLabel Suffix;             // " | N entities[ | selection]"; detailed only
        public readonly HudLabel Server;             // second read line: "server: …"; detailed only
        public readonly HudLabel Problem;            // the connection text alone; failures only

        public StatusLineView(UnityEngine.UIElements.VisualElement parent)
        {
            Root = HudTree.Box(parent, "status-line");
            Root.name = "status-line";
            HudPanelStyles.Apply(Root, StyleSheet);
            Prefix = HudTree.Label(Root, HudTone.Body, "status-part");
            FpsValue = HudTree.Label(Root, HudTone.Body, "status-part");
            FpsUnit = HudTree.Label(Root, HudTone.Body, "status-part");
            MsValue = HudTree.Label(Root, HudTone.Body, "status-part");
            MsUnit = HudTree.Label(Root, HudTone.Body, "status-part");
            MsUnit.Set(" ms");
            Zoom = HudTree.Label(Root, HudTone.Body, "status-part");
            Suffix = HudTree.Label(Root, HudTone.Body, "status-part status-suffix");
            Server = HudTree.Label(Root, HudTone.Body, "status-part status-server");   // its own line under the row
            Server.Set("server: waiting for stats");
            Problem = HudTree.Label(Root, HudTone.Warn, "status-part status-problem");
        }

        /// A connection text is a problem when it mentions an error, a disconnect or a failure.
        public static bool IsConnectionProblem(string connection)
        {
            // An empty connection text is never a problem.
            if (string.IsNullOrEmpty(connection)) return false;
            // Case-insensitive substring checks, so "fail" also matches "failed" and "failure".
            return connection.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                || connection.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
                || connection.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// Drawn parts by mode. Detailed shows the full read; any other visible mode shows only the
        /// fps/ms pair; Off hides the line unless the connection has a problem, which then shows alone.
        public void Bind(StatusDetail detail, string connection, int entityCount, string selection, string lastReject)
        {
            connection = connection ?? "";
            bool off = detail == StatusDetail.Off;
            // Only Off mode uses Problem; Detailed already shows the connection in Prefix.
            bool problem = off && IsConnectionProblem(connection);
            // Shown in every mode but Off; in Off only while there is a problem.
            HudText.SetDisplay(Root, !off || problem);
            HudText.SetDisplay(Problem, problem);
            HudText.SetDisplay(Prefix, detail == StatusDetail.Detailed);
            HudText.SetDisplay(Suffix, detail == StatusDetail.Detailed);
            HudText.SetDisplay(Zoom, detail == StatusDetail.Detailed);
            HudText.SetDisplay(Server, detail == StatusDetail.Detailed);
            bool metrics = !off;               // The fps/ms pair is the compact read's subject.
            HudText.SetDisplay(FpsValue, metrics);
            HudText.SetDisplay(FpsUnit, metrics);
            HudText.SetDisplay(MsValue, metrics);
            HudText.SetDisplay(MsUnit, metrics);
            if (problem)
            {
                Problem.Set(connection);
                // The other labels keep stale text, but they are all hidden in this state.
                return;
            }
            if (detail == StatusDetail.Detailed)
            {
                // No connection text means no leading " | ".
                Prefix.Set(connection.Length > 0 ? connection + " | " : "");
                FpsUnit.Set(" fps | ");
                string sel = Copy.StatusEntities(entityCount);
                if (!string.IsNullOrEmpty(selection)) sel = sel + " | " + selection;
                if (!string.IsNullOrEmpty(lastReject)) sel = sel + " | " + Copy.StatusLastReject(lastReject);
                // Joined as " | <entities> | <selection> | <rejection>", each optional part
                // dropped when empty.
                Suffix.Set(" | " + sel);
            }
            else FpsUnit.Set(" fps · ");
        }

        /// Live zoom, quantized to whole percent so the text changes only when the shown value does.
        public void FrameZoom(double ratio)
        {
            // Banker's rounding: ratio 1.26 shows 126, and 1.005 rounds to 100, the same as 1.0,
            // so no text update.
            int shown = (int)Math.Round(ratio * 100);
            if (shown != shownZoom)
            {
                shownZoom = shown;
                Zoom.text = Copy.StatusZoom(ratio);
            }
        }

        /// <summary>
        /// int.MinValue never equals a rounded value, so the first Frame always writes all three
        /// texts.
        /// </summary>
        int shownFps = int.MinValue, shownMs = int.MinValue, shownZoom = int.MinValue;

        public void Frame(double fps, double latencyMs)
        {
            // 59.6 fps shows 60; 59.4 and 60.3 both stay 60, so no text update.
            int f = (int)Math.Round(fps);
            if (f != shownFps)
            {
                shownFps = f;
                FpsValue.text = f.ToString(CultureInfo.InvariantCulture);
            }
            // A negative latency means no sample; -1 is cached so "--" is written once, not every
            // frame.
            int ms = latencyMs < 0 ? -1 : (int)Math.Round(latencyMs);
            if (ms != shownMs)
            {
                shownMs = ms;
                MsValue.text = ms < 0 ? "--" : ms.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
