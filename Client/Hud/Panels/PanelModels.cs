/*
 * Value types and enums that HUD panels fill and draw: command grid cells and commands, inspector
 * facts and shapes, order cards, a power readout, refinery status, setting choices and unit
 * groups.
 */
using UnityEngine;

namespace Perimeter.Client.Hud.Panels
{
    public struct GridCell
    {
        public bool Shown;
        public bool On;
        public bool Disabled;
        public string Reason;
        public int Badge;
        public float Cooldown01;
        public string Name;
        public string Hint;
    }

    /// <summary>
    /// Thirteen commands that a grid cell can stand for.
    /// </summary>
    public enum GridCommand
    {
        Move, Stop, HoldPosition, AttackMove, Repair, Reclaim, RepairLathe,
        Shield, Launch, Build, Rally, Refit, Overcharge
    }

    public struct InspectorFact
    {
        public string Glyph;
        public string HudIcon;
        public int Item;
        public string Text;
        public string Tip;
    }

    public enum InspectorShape { Basic, Construction, Crafter, Extractor, Depot, Tower, DronePad }

    public struct OrderCard
    {
        public string HudIcon;
        public string Glyph;
        public string Name;
        public string Hint;
        public bool On;
        public bool Disabled;
    }

    public struct PowerReadout
    {
        public bool HasConnection;
        public bool Fault;
        public double Supply;
        public double Draw;
        public double Coverage;
        public bool HasMassIncome;
        public double MassIncome;
        public double MassIncomeFull;
        public bool Global;
    }

    public enum RefineryStatus { Ready, Paused, NoPower, Blocked }

    public struct SettingChoice
    {
        public string Label;
        public string Glyph;
        /// <summary>
        /// Nullable, so a choice can have no colour swatch.
        /// </summary>
        public Color? Swatch;
        public string Hint;
        public bool HintBolt;
        public string Reason;
    }

    /// <summary>
    /// A unit type with its count.
    /// </summary>
    public struct UnitGroup
    {
        public int Type;
        public int Count;
    }
}
