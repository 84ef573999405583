using System;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Preview edit-intent state: which structure the player is placing, at which tile,
    /// with what rotation, under which verdict. This is chrome — a proposed edit, not
    /// committed state. Every applied change bumps <see cref="Version"/>.
    /// </summary>
    public sealed class GhostState
    {
        public bool Visible { get; private set; }
        public int StructureType { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Rot { get; private set; }

        /// <summary>Exit command carried with the edit; -1 = none.</summary>
        public int ExitFor { get; private set; } = -1;

        public PlacementVerdict Verdict { get; private set; }

        public GhostReason Reason { get; private set; }
        public int Reject { get; private set; }
        public int MissingItem { get; private set; }
        public int FeederId { get; private set; }

        /// <summary>Bumps on any applied change.</summary>
        public int Version { get; private set; }

        public void Show(int structureType, int x, int y, int rot, in GhostAnswer answer, int exitFor = -1)
        {
            // Identical request: no version bump, so Version moves only when something the view
            // draws has changed.
            if (Visible
                && StructureType == structureType
                && X == x && Y == y && Rot == rot
                && ExitFor == exitFor
                && Verdict == answer.Verdict
                && Reason == answer.Reason
                && Reject == answer.Reject
                && MissingItem == answer.MissingItem
                && FeederId == answer.FeederId)
            {
                return;
            }

            Visible = true;
            StructureType = structureType;
            X = x;
            Y = y;
            Rot = rot;
            ExitFor = exitFor;
            Verdict = answer.Verdict;
            Reason = answer.Reason;
            Reject = answer.Reject;
            MissingItem = answer.MissingItem;
            FeederId = answer.FeederId;
            Version++;
        }

        /// <summary>Hides the chrome.</summary>
        public void Hide()
        {
            if (!Visible)
            {
                return; // already hidden: no version bump.
            }

            // The other fields are kept; a later Show with the same values still bumps, because
            // Visible was false.
            Visible = false;
            Version++;
        }
    }
}
