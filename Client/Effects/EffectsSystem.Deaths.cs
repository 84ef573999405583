using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects {
  public sealed partial class EffectsSystem {
    /// A destroyed structure (structure_destroyed), at its footprint centre: the HQ plays its nuke
    /// sequence; any other structure the blast of its size tier and box chunks in its owner's
    /// colour, and a turret mount (DeathPaths.DetonatesOnDeath) scorches the ground. A site that
    /// was never finished blows as the small tier and does not detonate. Deaths out of view are
    /// neither drawn nor counted.
    private void StructureDeath(EffectsContext fx, ref CombatEvent e) {
      var center = TypeInfo.CentreOffset(e.Type, e.Rot);
      float x = e.X + center.x, y = e.Y + center.y;
      if (!CoreBridge.Visible(x + 0.5f, y + 0.5f)) return;
      deaths++;
      var ground = CoreBridge.AboveCell(x, y, 0f);
      if (e.Type == (int)StructureType.HQ) {
        destruction.HqNuke(fx, x + 0.5f, ground.y, y + 0.5f);
        return;
      }
      // State is -1 when the record was already gone, which counts as built.
      bool built = e.State < 0 || TypeInfo.IsOperational(e.State);
      int tier = built ? DeathPaths.StructureDeathClass(e.Type) : 0;
      Blasts.Fire(fx, tier == 0 ? BlastKind.StructureDeathSmall
        : tier == 1 ? BlastKind.StructureDeathMedium : BlastKind.StructureDeathLarge,
        ground + new Vector3(0f, 0.3f, 0f), 1f);
      Color owner = CoreBridge.TryRecord(e.Id, out var rec) ? World.OwnerColor(rec.OwnerSlot)
        : Perimeter.Client.Effects.Destruction.DestructionEffects.ConsoleOwner;
      destruction.Chunks(e.Type, (int)e.X, (int)e.Y, e.Rot, owner);
      if (built && DeathPaths.DetonatesOnDeath(e.Type))
        GroundMarks.Scorch(fx, ground, tier == 2 ? DeathPaths.LargeScorchRadius : DeathPaths.MediumScorchRadius);
    }
  }
}
