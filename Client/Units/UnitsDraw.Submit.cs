using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Units
{
    public static partial class UnitsDraw
    {
        /// <summary>Lit parts glow at full; dark parts keep the body colour only.</summary>
        static readonly float4 LitState = new float4(1f, 0f, 1f, 1f);
        static readonly float4 DarkState = new float4(0f, 0f, 1f, 1f);

        /// <summary>
        /// Once a frame, after the steps and the emitters: every drawn walker, foundry and unit
        /// goes through the rig fill (one job writes their lanes into the batcher), couriers,
        /// repair drones and corpses go in directly, the bulwark domes draw, then both batchers.
        /// </summary>
        public static void Submit(float dt)
        {
            if (batcher == null || !UnitJobs.Ready) return;
            var fill = UnitJobs.Fill;
            // Completes last frame's fill job before its batches are cleared.
            fill.Begin();
            batcher.Clear();
            corpseBatcher.Clear();
            Sink.Batcher = batcher;
            walkerBatch ??= new FillBatch();
            foundryBatch ??= new FillBatch();
            unitBatch ??= new FillBatch();
            pooledUnitBatch ??= new FillBatch();
            walkerBatch.Clear(); foundryBatch.Clear(); unitBatch.Clear(); pooledUnitBatch.Clear();
            int frame = UnitsState.FrameIndex;

            var wp = UnitJobs.Walkers;
            foreach (var w in UnitsState.Walkers.Values)
            {
                if (w.Hidden || w.Culled || w.Slot < 0) continue;
                // Enemies carry no team colour; the fade rides in the owner's alpha.
                fill.Add(walkerBatch, WalkerFillType(w), w.Slot * wp.Table.MaxSlots, wp.Visible,
                    new float4(1f, 1f, 1f, w.Fade), LitState, DarkState);
            }

            var fp = UnitJobs.Foundry;
            int domes = 0;
            // The drawn charge eases toward the sim's, so a charge reads as a swell, not a step.
            float ease = 1f - Mathf.Exp(-ChargeDamp * dt);
            foreach (var f in UnitsState.Foundry.Values)
            {
                f.DrawnCharge += (f.Charge - f.DrawnCharge) * ease;
                float opacity = FoundryRig.DomeOpacity(f);
                if (opacity > 0f && domes < MaxDomesPerCall)
                {
                    DomeMatrices[domes] = Matrix4x4.TRS(new Vector3(-f.X, f.Y, f.Z), Quaternion.identity, Vector3.one);
                    var tint = DomeColor.linear;
                    DomeTints[domes++] = new Vector4(tint.r, tint.g, tint.b, opacity);
                }
                // Culled foundries keep an old PosedFrame and are not drawn.
                if (f.Hidden || f.Slot < 0 || f.PosedFrame != frame || !fp.HasSample(f.Slot)) continue;
                var charged = new float4(1f, f.DrawnCharge * CharFactor, 1f, 1f);
                fill.Add(foundryBatch, FoundryFillType(f.Model), f.Slot * fp.Table.MaxParts, fp.Visible,
                    new float4(1f, 1f, 1f, f.Fade), charged, DarkState);
            }

            var up = UnitJobs.Units;
            foreach (var u in UnitsState.Units.Values)
            {
                if (u.Hidden || u.Model == null || u.SeenFrame != frame) continue;
                // An unbuilt unit draws as its hologram, its build progress in the owner's alpha.
                var type = u.Unbuilt ? UnitGhostFillType(u.Model) : UnitFillType(u.Model);
                Vector4 o = OwnerOf(u.OwnerSlot);
                var owner = new float4(o.x, o.y, o.z, u.Unbuilt ? u.BuildProgress : 1f);
                // The warden's cannon reads its charge from the lit state.
                var lit = u.Type == (int)Perimeter.Sim.UnitType.Warden ? new float4(1f, u.Charge, 1f, 1f) : LitState;
                if (u.Slot >= 0)
                    fill.Add(pooledUnitBatch, type, u.Slot * UnitPool.Stride, up.Visible, owner, lit, DarkState);
                else if (u.Parts != null && u.PartVisible != null)
                {
                    // Managed poses go into the batch's own parts, so the same job fills them.
                    int partsBase = unitBatch.Parts.Length;
                    for (int i = 0; i < u.Parts.Length; i++)
                    {
                        unitBatch.Parts.Add(Affine.From(in u.Parts[i]));
                        unitBatch.Lit.Add(u.PartLit == null || i >= u.PartLit.Length || u.PartLit[i]);
                    }
                    fill.Add(unitBatch, type, partsBase, u.PartVisible, owner, lit, DarkState);
                }
            }

            // Direct adds come before the reservation: a bucket that grows afterwards would move
            // the run the fill job writes into.
            var courier = Couriers.Model;
            if (courier != null)
            {
                var pieces = CourierPiecesFor(courier);
                foreach (var pad in Couriers.Pads.Values)
                {
                    var owner = OwnerOf(pad.OwnerSlot);
                    foreach (var c in pad.Couriers)
                    {
                        if (c == null || !c.Visible) continue;
                        for (int p = 0; p < pieces.Length && p < c.Parts.Length; p++)
                            if (pieces[p] != null && c.PartVisible[p])
                                Add(pieces[p], in c.Parts[p], in owner, InstanceBatcher.DefaultState);
                    }
                }
            }
            RepairDrones.Draw(batcher, InstanceBatcher.DefaultState);

            fill.Reserve(Sink);
            Sink.AddWriter(fill.Schedule(walkerBatch, wp.Parts, wp.Visible, false, default));
            Sink.AddWriter(fill.Schedule(foundryBatch, fp.Parts, fp.Visible, false, default));
            Sink.AddWriter(fill.Schedule(pooledUnitBatch, up.Parts, up.Lit, true, default));
            Sink.AddWriter(fill.Schedule(unitBatch, unitBatch.Parts.AsArray(), unitBatch.Lit.AsArray(), true, default));

            if (DrawCorpses)
            {
                var white = new Vector4(1f, 1f, 1f, 1f);
                var dark = new Vector4(DarkState.x, DarkState.y, DarkState.z, DarkState.w);
                foreach (var c in UnitsState.Corpses.Values)
                {
                    DrawPiece piece;
                    if (c.Foundry != null) piece = c.Wreck ? WreckPiece(c.Foundry) : PiecesForFoundry(c.Foundry)[0];
                    else
                    {
                        var spec = WalkerSpecs.Get(c.EnemyType);
                        piece = spec != null ? PiecesForWalker(spec)[0] : null;
                    }
                    if (piece != null) Add(corpseBatcher, piece, in c.World, in white, in dark);
                }
            }

            if (domes > 0) DrawDomes(domes);
            batcher.Draw();
            corpseBatcher.Draw();
        }

        /// <summary>
        /// The warden cannon's material: a copy of the one it replaces, carrying the charge window
        /// and the uncharged colour. One per source material.
        /// </summary>
        static Material WardenMaterial(Material source, WardenChargeRange range)
        {
            if (source == null) return null;
            if (WardenMaterials.TryGetValue(source, out var cached)) return cached;
            var m = new Material(source) { name = source.name + " warden", enableInstancing = true };
            m.SetVector("_ChargeRange", new Vector4(range.lo, range.hi, 0f, 0f));
            m.SetColor("_ChargeDark", ChargeDark.linear);
            WardenMaterials[source] = m;
            return m;
        }
    }
}
