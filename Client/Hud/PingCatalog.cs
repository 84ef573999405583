using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>One ping kind as the HUD shows it: its colour and short name.</summary>
    public readonly struct PingType
    {
        public readonly PingKind Kind;
        public readonly string Short;
        public readonly Color32 Color;

        public PingType(PingKind kind, string shortName, int rgb)
        {
            Kind = kind;
            Short = shortName;
            Color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }
    }

    /// <summary>
    /// The ping kinds in wheel order (slot i sends kind i), with the colours of the world's ping
    /// marks (PingMarks.KindColor).
    /// </summary>
    public static class PingCatalog
    {
        public static readonly PingKind[] Kinds = { PingKind.Attention, PingKind.Danger, PingKind.Resources, PingKind.OnMyWay };

        private static readonly string[] Shorts = { "Attention", "Danger", "Resources", "On my way" };
        private static readonly int[] Colours = { 0xE6C832, 0xD7452F, 0x7CE0BD, 0xEEF6F9 };

        public static PingType Of(int kind)
        {
            int at = kind >= 0 && kind < Shorts.Length ? kind : 0;
            return new PingType((PingKind)at, Shorts[at], Colours[at]);
        }
    }
}
