using System;
using Perimeter.Client.Effects.Destruction;
using Perimeter.Client.Structures;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects;

public sealed partial class FxDevEntry
{
    /// <summary>
    /// Fires one named effect at the entry's cell: a burst-library event or effect, one of the
    /// <see cref="SpecialNames"/>, or <c>breakup:&lt;StructureType&gt;</c>. An unknown name is logged.
    /// </summary>
    private void FireNamed(EffectsContext fx, string name)
    {
        // The cell's centre on the ground, in world (sim) and in Unity space.
        float x = cellX + 0.5f, z = cellZ + 0.5f;
        float groundY = World.HeightAt(x, z);
        Vector3 ground = CoreBridge.AboveGround(x, z, 0f);
        Vector3 lifted = CoreBridge.AboveGround(x, z, 0.3f);
        DestructionEffects destruction = DestructionEffects.Instance;
        switch (name)
        {
            case "commander":
                Blasts.Fire(fx, BlastKind.CommanderDeath, lifted, 1f);
                GroundMarks.Scorch(fx, ground, DeathPaths.CommanderScorchRadius);
                return;
            case "scorch": GroundMarks.Scorch(fx, ground, DeathPaths.LargeScorchRadius); return;
            case "meteor-scorch":
                Blasts.Fire(fx, BlastKind.MeteorImpact, CoreBridge.AboveGround(x, z, 0.05f), 1f);
                fx.MarkPools.Scorch(x, z, DeathPaths.MeteorScorchRadius);
                return;
            case "fireball": destruction?.Fireball(fx, x, groundY, z); return;
            case "nuke-hq": destruction?.HqNuke(fx, x, groundY, z); return;
            case "nuke-commander": destruction?.CommanderNuke(fx, x, groundY, z); return;
            // One structure of each death tier: a 1x1 turret, a 2x2 depot, a 3x3 factory.
            case "debris-s": destruction?.Chunks((int)StructureType.GunTurret, (int)cellX, (int)cellZ, 0, DestructionEffects.ConsoleOwner); return;
            case "debris-m": destruction?.Chunks((int)StructureType.Depot, (int)cellX, (int)cellZ, 0, DestructionEffects.ConsoleOwner); return;
            case "debris-l": destruction?.Chunks((int)StructureType.FactoryT1, (int)cellX, (int)cellZ, 0, DestructionEffects.ConsoleOwner); return;
            case "shockwave": fx.Shockwave.Fire(ground); return;
            case "strategic-launch": Launch(false, cellX, cellZ); return;
            case "nuclear-launch": Launch(true, cellX, cellZ); return;
            case "marks": Marks(fx, x, z); return;
            case "work-beams": EffectsSystem.Instance?.PlayDemoMessagesOnce(); return;
            case "repair-stream": EffectsSystem.Instance?.PlayWorkFeedOnce(true); return;
            case "reclaim-stream": EffectsSystem.Instance?.PlayWorkFeedOnce(false); return;
        }

        if (name.StartsWith("breakup:", StringComparison.Ordinal))
        {
            if (destruction != null && Enum.TryParse(name.Substring("breakup:".Length), out StructureType type)
                && Breakup((int)type, out BrokenStructure broken))
            {
                destruction.Buildings.Burst(in broken);
                return;
            }
        }
        else if (fx.Bursts.Event(name, lifted))
        {
            return;
        }
        else if (fx.Bursts.Has(name))
        {
            fx.Bursts.Fire(name, lifted, BurstFire.Blast());
            return;
        }

        Debug.LogWarning("[fx] unknown effect " + name);
    }

    /// <summary>A structure of the type standing whole at the cell, as the breakup takes it: every
    /// pool of its rig at rest, in the console colour. False without a model rig.</summary>
    private bool Breakup(int type, out BrokenStructure broken)
    {
        broken = default;
        StructureTypeInfo info = StructureTypes.Get(type);
        ModelRig rig = info != null ? ModelRigs.Get(info.ModelKey) : null;
        if (rig == null)
        {
            return false;
        }

        TypeTables.FootprintCenterCell(type, (int)cellX, (int)cellZ, 0, out float cx, out float cy);
        Matrix4x4 root = Matrix4x4.TRS(Coords.ToUnity(cx, cy, World.HeightAt(cx + 0.5f, cy + 0.5f)),
            Coords.RotToUnity(0), Vector3.one);
        var matrices = new Matrix4x4[rig.Pools.Length];
        for (int i = 0; i < matrices.Length; i++)
        {
            matrices[i] = root * (rig.Pools[i].Part < 0 ? rig.Pools[i].LocalToModel : rig.Pools[i].RestToModel);
        }

        broken = new BrokenStructure { Type = type, Rig = rig, Matrices = matrices, Owner = DestructionEffects.ConsoleOwner };
        return true;
    }
}
