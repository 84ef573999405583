/*
 * Holds what the game views read about the controller: the current mode, flags, hover text, menu
 * toggles, selection, ghost and ping objects, and the list of placements still waiting on the
 * server. Most setters are internal, so the controller writes and views read. Views can compare
 * the version counters (FlagsVersion, BuildContextVersion, InFlightVersion) to the last value they
 * saw to learn when to redraw. The Raise* methods let the controller fire the public events. Each
 * event does nothing when no one has subscribed.
 */
using System;
using System.Collections.Generic;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// UI-read cell of the game controller: flags, hover text, mode, reject note, build
    /// context and in-flight placements. The controller writes; views read.
    ///
    /// PublishedMode/BuildType/ArmedUnitCommand are snapshot adapters derived from Mode.
    ///
    /// Events: CellPressed is this controller's one grid-cell pick event.
    /// </summary>
    public sealed class GameUiState
    {
        public GameMode Mode { get; internal set; } = GameMode.Idle;
        public int ModeVersion { get; internal set; }
        /// <summary>
        /// A public field with no version counter, so views have to read it every frame to catch
        /// changes.
        /// </summary>
        public string HoverText;
        public bool PowerOverlayVisible { get; internal set; }

        // -1 = none.
        public int ActiveUnitType { get; internal set; } = -1;
        public int InspectedId { get; internal set; } = -1;
        public int FactoryId { get; internal set; } = -1;
        /// <summary>
        /// Starts empty until the controller sets the local session id.
        /// </summary>
        public string LocalPlayerId { get; internal set; } = "";

        public bool HoldPositionEngaged { get; internal set; }
        public bool Defeated { get; internal set; }

        // Session role/sandbox and start feedback.
        public int Role { get; internal set; }
        public bool Sandbox { get; internal set; }
        public bool GameReady { get; internal set; }

        // UI chrome.
        public bool MenuOpen { get; internal set; }
        public bool ResearchOpen { get; internal set; }
        public bool SettingsOpen { get; internal set; }
        public bool TechTreeOpen { get; internal set; }
        public bool CursorLockPrompt { get; internal set; }

        // Change counters and build context for the selection-driven views.
        public int FlagsVersion { get; internal set; }
        public int BuildUnitId { get; internal set; }
        public int BuildUnitType { get; internal set; }
        public int FactoryType { get; internal set; }
        /// <summary>
        /// A read-only view of the same list the controller fills through OwnUnitsList.
        /// </summary>
        public IReadOnlyList<SelectedUnit> OwnUnits => m_ownUnits;
        public int BuildContextVersion { get; internal set; }

        // --- placement prediction: in-flight locks + last-reject note -----------
        public IReadOnlyList<InFlightPlacement> InFlight => m_inFlight;
        public int InFlightVersion { get; private set; }
        public RejectNote LastReject { get; private set; }

        public PublishedMode PublishedMode => Mode.Published;

        /// <summary>
        /// -1 whenever the mode is not Build, even if an earlier Build mode carried a structure
        /// type.
        /// </summary>
        public int BuildType => Mode.Kind == ModeKind.Build ? Mode.StructureType : -1;

        public ArmedUnitCommand ArmedUnitCommand =>
            Mode.Kind == ModeKind.UnitOrder ? Mode.UnitCommand : ArmedUnitCommand.None;

        public event Action ChatOpenRequested;
        public event Action StatusLineCycleRequested;
        public event Action<int> BuildCategoryRequested;
        public event Action BuildPanelOpenRequested;
        public event Action<int, int> CellPressed;

        internal void RaiseChatOpen() => ChatOpenRequested?.Invoke();

        internal void RaiseStatusLineCycle() => StatusLineCycleRequested?.Invoke();

        internal void RaiseBuildCategory(int slot) => BuildCategoryRequested?.Invoke(slot);

        internal void RaiseBuildPanelOpen() => BuildPanelOpenRequested?.Invoke();

        internal void RaiseCellPressed(int x, int y) => CellPressed?.Invoke(x, y);

        /// <summary>
        /// Seq goes up on every call, even when the reason repeats, so a view can tell a second
        /// identical reject from the first. For example, Seq 3 becomes 4. A server reason always
        /// clears the local reject.
        /// </summary>
        public void SetLastReject(int reason) =>
            LastReject = new RejectNote { Reason = reason, Local = LocalReject.None, Seq = LastReject.Seq + 1 };

        /// <summary>
        /// A local reject stores reason 0, so a view can tell it apart from a server-reported
        /// reason.
        /// </summary>
        public void SetLocalReject(LocalReject local) =>
            LastReject = new RejectNote { Reason = 0, Local = local, Seq = LastReject.Seq + 1 };

        // True when an in-flight placement sits at this cell.
        public bool IsInFlightCell(int x, int y)
        {
            // A linear scan that matches only the anchor cell of each placement, not its whole
            // footprint.
            for (int i = 0; i < m_inFlight.Count; i++)
            {
                if (m_inFlight[i].X == x && m_inFlight[i].Y == y)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds without checking for duplicates. The same command id or cell can appear twice.
        /// </summary>
        internal void AddInFlight(in InFlightPlacement placement)
        {
            m_inFlight.Add(placement);
            InFlightVersion++;
        }

        /// <summary>
        /// Removes only the first entry with this command id. It returns false, and the version
        /// stays the same, when the id is not present.
        /// </summary>
        internal bool RemoveInFlight(int commandId)
        {
            for (int i = 0; i < m_inFlight.Count; i++)
            {
                if (m_inFlight[i].CommandId == commandId)
                {
                    m_inFlight.RemoveAt(i);
                    InFlightVersion++;
                    return true;
                }
            }

            return false;
        }

        internal void ClearInFlight()
        {
            // Clearing an empty list leaves InFlightVersion unchanged, so views do no extra
            // redraw.
            if (m_inFlight.Count == 0)
            {
                return;
            }

            m_inFlight.Clear();
            InFlightVersion++;
        }

        readonly List<InFlightPlacement> m_inFlight = new List<InFlightPlacement>();
        readonly List<SelectedUnit> m_ownUnits = new List<SelectedUnit>();

        /// <summary>
        /// The mutable list behind OwnUnits. Writes to it do not bump BuildContextVersion, so
        /// callers must bump it themselves if views need to notice.
        /// </summary>
        internal List<SelectedUnit> OwnUnitsList => m_ownUnits;

        internal void SetHoldPosition(bool engaged)
        {
            // Setting the same value again is a no-op, so BuildContextVersion only moves on a real
            // change.
            if (HoldPositionEngaged == engaged)
            {
                return;
            }

            HoldPositionEngaged = engaged;
            BuildContextVersion++;
        }

        public readonly Selection Selection = new Selection();

        public readonly ControlGroupStore Groups = new ControlGroupStore();

        // Map ping gesture (radial wheel + anchor/current/pick).
        public readonly PingGesture Ping = new PingGesture();

        // Under-cursor placement ghost.
        public readonly GhostState Ghost = new GhostState();
    }
}
