/*
 * Declares the debug panel's command calls: one spawns a meteor, and three arm a cargo drone, a
 * harvester or an enemy type.
 */
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using Perimeter.Client;
using UnityEngine;
using UnityEngine.UIElements;


namespace Perimeter.Client.Hud
{
    /// <summary>The panel's command surface.</summary>
    public interface IDebugToolsActions
    {
        void SpawnMeteor();
        void ArmCargoDrone();
        void ArmHarvester();
        void ArmEnemy(int enemyType);
    }
}
