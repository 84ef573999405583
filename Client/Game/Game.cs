using UnityEngine;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>What the preview currently shows. The tool decides what it IS; the
    /// projector only knows how to draw it.</summary>
    /// <remarks>
    /// Every setter that changes anything bumps <see cref="Version"/>.
    /// </remarks>
    public sealed class BuildPreview
    {
        public PreviewKind Kind { get; private set; }
        public int StructureType { get; private set; }
        public int Rot { get; private set; }
        public int Version { get; private set; }

        readonly System.Collections.Generic.List<PreviewTile> _tiles =
            new System.Collections.Generic.List<PreviewTile>(64);
        public System.Collections.Generic.IReadOnlyList<PreviewTile> Tiles { get { return _tiles; } }

        /// <summary>Nothing to show at all.</summary>
        internal void Clear()
        {
            // Returning before the bump keeps Version unchanged when the preview is already empty,
            // so nothing redraws.
            if (Kind == PreviewKind.None && _tiles.Count == 0) return;
            Kind = PreviewKind.None;
            _tiles.Clear();
            Version++;
        }

        /// <summary>One whole preview. <paramref name="tiles"/> is copied, so the caller may
        /// reuse its buffer.</summary>
        internal void Set(PreviewKind kind, int structureType, int rot, System.Collections.Generic.List<PreviewTile> tiles)
        {
            // An identical preview returns before the copy, so Version moves only when something
            // visible changed.
            if (Kind == kind && StructureType == structureType && Rot == rot && Same(tiles)) return;
            Kind = kind; StructureType = structureType; Rot = rot;
            _tiles.Clear();
            _tiles.AddRange(tiles);
            Version++;
        }

        /// <summary>
        /// Compares tile by tile in order, on position, rotation and verdict; a reordered list of
        /// the same tiles counts as a change.
        /// </summary>
        bool Same(System.Collections.Generic.List<PreviewTile> tiles)
        {
            if (tiles.Count != _tiles.Count) return false;
            for (int i = 0; i < tiles.Count; i++)
            {
                PreviewTile a = tiles[i], b = _tiles[i];
                if (a.X != b.X || a.Y != b.Y || a.Rot != b.Rot || a.Verdict != b.Verdict) return false;
            }
            return true;
        }
    }

    /// <summary>The structure under the demolish cursor, and whether demolishing it is
    /// refused.</summary>
    public sealed class DemolishHover
    {
        public bool Visible { get; private set; }
        public int TargetId { get; private set; } = -1;
        public int StructureType { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }

        public double Rot { get; private set; }
        public double BaseRot { get; private set; }

        /// <summary>The rules refuse a demolish of this structure.</summary>
        public bool Refused { get; private set; }
        public int Version { get; private set; }

        internal void Show(in StructureRow target, bool refused)
        {
            // Every shown field must match before returning, so a target that moved, rotated or
            // changed refusal bumps Version.
            if (Visible && TargetId == target.Id && StructureType == target.Type
                && X == target.X && Y == target.Y && Rot == target.Rot
                && BaseRot == target.BaseRot && Refused == refused) return;
            Visible = true;
            TargetId = target.Id; StructureType = target.Type;
            X = target.X; Y = target.Y; Rot = target.Rot; BaseRot = target.BaseRot;
            Refused = refused;
            Version++;
        }

        internal void Hide()
        {
            if (!Visible) return;
            Visible = false;
            // Back to the initial -1. Show also checks Visible, so re-showing the same target
            // after a hide always bumps Version.
            TargetId = -1;
            Refused = false;
            Version++;
        }
    }
}
