using System;

namespace Perimeter.Client.Hud
{
    // A tiny observable store: Version ticks on every actual change, so panels rebuild only when
    // something moved. Keep this free of UnityEngine.UIElements types so it stays headless-testable.
    public sealed class UiStore
    {
        /// <summary>
        /// Bumped only on a real change; writing an equal value leaves it alone.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// The build panel starts open, and every other overlay starts closed.
        /// </summary>
        private bool buildPanelOpen = true;
        private bool trayOpen;
        private bool waveOpen;
        private bool refitOpen;
        private bool refitAllOptions;
        private int buildCategory;
        // Status rendering detail. Session-local, default Compact.
        private StatusDetail statusDetail;
        // Lobby loading surface.
        private string loadStage = "";
        private string loadError = "";
        private float loadProgress;

        /// <summary>
        /// Setting this does not bump Version.
        /// </summary>
        public Func<int, int> ResolveBuildSlot;

        public bool TrayOpen { get => trayOpen; set => Set(ref trayOpen, value); }
        // Wave preview overlay — same visibility slice pattern as TrayOpen.
        public bool WaveOpen { get => waveOpen; set => Set(ref waveOpen, value); }
        // Pure view state: only Refit's own presenter consumes it.
        public bool RefitAllOptions { get => refitAllOptions; set => Set(ref refitAllOptions, value); }
        // Local modal visibility only.
        public bool RefitOpen { get => refitOpen; set => Set(ref refitOpen, value); }
        public bool BuildPanelOpen { get => buildPanelOpen; set => Set(ref buildPanelOpen, value); }

        public int BuildCategory { get => buildCategory; set => Set(ref buildCategory, value); }

        public StatusDetail StatusDetail
        {
            get => statusDetail;
            // Same change-only rule as Set, written inline because Set takes only bool and int.
            set { if (statusDetail != value) { statusDetail = value; Version++; } }
        }

        // Compact -> Detailed -> Off -> Compact. The one cycle rule, named so every caller shares it.
        public static StatusDetail NextStatusDetail(StatusDetail current) => current switch
        {
            StatusDetail.Compact => StatusDetail.Detailed,
            StatusDetail.Detailed => StatusDetail.Off,
            _ => StatusDetail.Compact,
        };
        public void CycleStatusDetail() => StatusDetail = NextStatusDetail(statusDetail);

        // Lobby loading surface. The label is null-coalesced and the progress fraction is
        // clamped to 0..1.
        public string LoadStage => loadStage;
        public float LoadProgress => loadProgress;
        public string LoadError => loadError;
        public void SetLoadStage(string label, float progress)
        {
            label ??= "";
            // -0.2 becomes 0 and 1.5 becomes 1. NaN passes through unchanged, because both
            // comparisons are false.
            float f = progress < 0f ? 0f : progress > 1f ? 1f : progress;
            // Compared after clamping, so 1.5 arriving after 1.0 does not bump Version.
            if (loadStage == label && loadProgress == f) return;
            loadStage = label; loadProgress = f; Version++;
        }
        public void SetLoadError(string message)
        {
            // Null clears the error, the same as passing an empty string.
            message ??= "";
            if (loadError != message) { loadError = message; Version++; }
        }

        private void Set(ref bool field, bool value) { if (field != value) { field = value; Version++; } }
        private void Set(ref int field, int value) { if (field != value) { field = value; Version++; } }
    }
}
