/*
 * Chat data: one received message with its sender, colour index, text or event and receive time in
 * milliseconds, plus the tone and variant enums chat rendering uses.
 */
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    public struct ChatEntry
    {
        public int Id;
        public string PlayerId;
        public string Name;
        public int ColorIndex;
        public string Text;
        public string Event;
        public double ReceivedAtMs;
    }

    /// <summary>Colour vocabulary chat borrows from the strip.</summary>
    public enum HudTone { Body, Hi, Text, Muted, Dim, Accent, Warn, Caution, Good }

    /// <summary>Where a message renders.</summary>
    public enum ChatVariant { Game, Lobby }
}
