/*
 * Pause commands: resume play, or drop a player by id.
 */
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    public interface IPauseActions
    {
        void Resume();
        void DropPlayer(string playerId);
    }
}
