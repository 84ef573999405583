/*
 * Poses unit, enemy and corpse rigs each frame, then draws their icons and submits the instanced
 * draws. Run first purges state for removed entities and reconciles the ground. It then walks the
 * entity table, dispatching each record to a placement method that creates or updates per-id state
 * in UnitsState and stamps it with the current frame index. Next it schedules walker, foundry and
 * unit pool jobs for visible, stamped entries, steps slotless units and couriers on the main
 * thread, and waits for the jobs. A final sweep drops every entry not stamped this frame. The rig
 * and upload systems add timing ticks to shared counters that the icon system averages, logs and
 * resets every ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Units
{
    // The create/update/cull pass for unit, enemy and corpse rigs.
    internal sealed class UnitRigsSystem : IFrameSystem
    {
        /// <summary>
        /// Fade changes by dt divided by these times, so a fully hidden enemy reaches full opacity
        /// in 0.15 s and a fully visible one fades out over 0.30 s.
        /// </summary>
        const float FadeInSeconds = 0.15f;
        const float FadeOutSeconds = 0.30f;
        /// <summary>
        /// Added to every radius in InView, so an entity slightly outside the frustum still counts
        /// as in view.
        /// </summary>
        const float CullShadowMargin = 8f;
        /// <summary>
        /// Deck offset given to harvesters while their phase rides the pad; every other phase gets
        /// 0.
        /// </summary>
        const float HarvesterDeckLift = 0.12f;
        /// <summary>
        /// Sorts before the icon system's 710 and the upload system's 810.
        /// </summary>
        public int Order { get { return 310; } }
        public string Stage { get { return "rigs"; } }

        /// <summary>
        /// Refilled only when a camera exists; InView reads these planes, so it is only reached
        /// behind the cull flag.
        /// </summary>
        readonly Plane[] planes = new Plane[6];

        public void Init()
        {
            WalkerGait.SurfaceHeight = Ground.Surface;
            UnitJobs.Init();
            UnitsDraw.Init();
            UnitEmitters.Register();
            UnitMuzzles.Register();
            // Kinds drawn as models, claimed from the placeholder system.
            Placeholders.ClaimKind(EntityKind.Unit);
            Placeholders.ClaimKind(EntityKind.Enemy);
            Placeholders.ClaimKind(EntityKind.Corpse);
        }

        public void Shutdown()
        {
            UnitEmitters.Unregister();
            UnitMuzzles.Unregister();
            UnitsState.Clear();
            UnitJobs.Shutdown();
            FoundryRig.Clear();
            HarvesterRig.Clear();
            HoverLights.Clear();
            Couriers.Clear();
            UnitHulls.Reset();
            UnitRig.ClearCache();
            UnitsState.UnitModels.Clear();
        }

        public void Frame(float dt)
        {
            // Raw Stopwatch ticks build up in RigTicks and TimedFrames counts frames, so
            // UnitIconsSystem can report an average per frame.
            long start = Stopwatch.GetTimestamp();
            Run(dt);
            UnitsState.RigTicks += Stopwatch.GetTimestamp() - start;
            UnitsState.TimedFrames++;
        }

        void Run(float dt)
        {
            // Incremented first, so every SeenFrame stamped during this pass matches frame and
            // Sweep can tell stale entries apart.
            UnitsState.FrameIndex++;
            UnitsState.Elapsed += dt;
            // Advanced by the same dt and passed to foundry Prepare and Schedule.
            FoundryRig.Clock += dt;

            UnitHulls.Tick(dt);

            int frame = UnitsState.FrameIndex;
            bool icons = World.StrategicIcons;
            // Reset before placement pushes this frame's icons.
            UnitsState.IconCount = 0;

            Camera cam = World.Camera;
            // Without a camera no planes are computed and every walker and foundry is treated as
            // in view.
            bool cull = cam != null;
            if (cull)
            {
                GeometryUtility.CalculateFrustumPlanes(cam, planes);
            }

            EventQueue removed = WorldEvents.EntityRemoved;
            // Removed ids are purged from every per-id store at once, instead of lingering until
            // the sweep.
            for (int r = 0; r < removed.Count; r++)
            {
                int id = removed[r].Id;
                UnitsState.RemoveWalker(id);
                UnitsState.RemoveUnit(id);
                UnitsState.RemoveFoundry(id);
                UnitsState.Corpses.Remove(id);
                UnitsState.Fade.Remove(id);
                UnitsState.AimCache.Remove(id);
                Couriers.Pads.Remove(id);
            }

            // Reconcile the SoA with the current ground mesh before any slot work.
            UnitJobs.SyncGround();

            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                // By ref, so placement reads the record in place.
                ref EntityRecord rec = ref entities[i];
                if (rec.Kind == EntityKind.Enemy)
                {
                    PlaceEnemy(ref rec, dt, icons, frame);
                }
                else if (rec.Kind == EntityKind.Unit)
                {
                    PlaceUnit(ref rec, icons, frame);
                }
                else if (rec.Kind == EntityKind.Corpse || UnitTypes.IsCorpse(rec.Type))
                {
                    // Enemy and Unit kinds are tested first, so this branch catches corpse-kind
                    // records plus any other record whose type is a corpse type.
                    PlaceCorpse(ref rec, frame);
                }
                else if (rec.Type == (int)Perimeter.Sim.StructureType.SupplyDronePad)
                {
                    // Only records matching none of the branches above reach the supply-pad check.
                    Couriers.SetPad(ref rec, frame);
                }
            }

            // Schedule the walker jobs.
            WalkerPool wp = UnitJobs.Walkers;
            // Rebuilt each frame with the slots of walkers that will step.
            wp.StepList.Clear();
            foreach (WalkerState w in UnitsState.Walkers.Values)
            {
                // Hidden walkers and those whose entity was not placed this frame are not stepped;
                // the unplaced ones are dropped by Sweep.
                if (w.Hidden || w.SeenFrame != frame)
                {
                    continue;
                }
                // X is negated for the frustum test, as in the foundry test below. The radius is
                // the spec height plus 1, around the walker's body height.
                if (cull && !InView(-w.X, UnitJobs.WalkerBodyY(w), w.Z, w.Spec.height + 1f))
                {
                    // A culled walker is neither prepared nor stepped; the flag stays set until it
                    // is back in view, when UncullWalker runs before stepping resumes.
                    w.Culled = true;
                    continue;
                }
                if (w.Culled)
                {
                    UnitJobs.UncullWalker(w);
                }
                wp.PrepareRack(w, dt);
                wp.StepList.Add(ref w.Slot);
            }
            // The default handle schedules with no dependency.
            wp.Schedule(dt, UnitJobs.Ground, default);

            FoundryPool fp = UnitJobs.Foundry;
            fp.StepList.Clear();
            foreach (FoundryState f in UnitsState.Foundry.Values)
            {
                // Unlike units, foundries without a pool slot are skipped entirely.
                if (f.Hidden || f.SeenFrame != frame || f.Slot < 0)
                {
                    continue;
                }
                // For example, height 3 and default altitude 5 give 3 + 5 + 2 = 10, and InView
                // widens this to 18.
                float fRadius = f.Model.Spec.height + f.Model.DefaultAltitude + 2f;
                // A foundry is only culled once its slot has a sample; before that it is stepped
                // whatever the view. A culled foundry keeps its old PosedFrame and is not flagged
                // Culled.
                if (cull && fp.HasSample(f.Slot)
                    && !InView(-f.X, f.Y, f.Z, fRadius))
                {
                    continue;
                }
                fp.Prepare(f, FoundryRig.Clock);
                fp.StepList.Add(ref f.Slot);
                f.PosedFrame = frame;   // stepped this frame
            }
            fp.Schedule(dt, FoundryRig.Clock, default);
            JobHandle.ScheduleBatchedJobs();   // kick the workers while the CPU walks on

            float elapsed = UnitsState.Elapsed;
            UnitPool up = UnitJobs.Units;
            up.StepList.Clear();
            // Units have no view test: every visible, stamped unit with a slot is stepped.
            foreach (UnitState u in UnitsState.Units.Values)
            {
                if (u.Hidden || u.SeenFrame != frame || u.Slot < 0)
                {
                    continue;
                }
                up.Prepare(u);
                up.StepList.Add(ref u.Slot);
            }
            up.Schedule(dt, elapsed, default);
            JobHandle.ScheduleBatchedJobs();
            // Units without a pool slot step on the main thread.
            foreach (UnitState u in UnitsState.Units.Values)
            {
                if (!u.Hidden && u.SeenFrame == frame && u.Slot < 0)
                {
                    UnitRig.Step(u, dt, elapsed);
                }
            }
            // Slotless units and couriers run on the main thread while the scheduled jobs execute.
            Couriers.Step(dt);
            // Everything after this line runs only once the scheduled steps have completed.
            UnitJobs.CompleteSteps();
            HarvesterRig.Apply(frame, dt);
            HoverLights.Update(frame);
            RepairDrones.Step(frame, dt);

            // Last, after every placement has stamped its entry for this frame.
            Sweep(frame);
        }

        // ---------------- per-entity placement ----------------

        readonly CommanderLoadout loadout = new CommanderLoadout();
        /// <summary>
        /// Reused scratch parsers; each Parse or Read overwrites the previous result.
        /// </summary>
        readonly HarvestersView harvesters = new HarvestersView();

        // Missile loaded flags, by attach key.
        static readonly string[] MissileKeys =
        {
            "missile.0", "missile.1", "missile.2", "missile.3",
        };

        // Fog fade for an enemy entity.
        float EnemyFade(ref EntityRecord rec, float dt)
        {
            // Visibility is sampled at the floored cell of the entity's X and Y.
            bool seen = World.VisibleAt(Mathf.Floor(rec.X), Mathf.Floor(rec.Y));
            // An unknown id starts at 0. With dt 0.05 a visible enemy reaches 0.33 after one frame
            // and 1 after three; a hidden one at 1 loses about 0.167 per frame and reaches 0 after
            // six.
            UnitsState.Fade.TryGetValue(rec.Id, out float fade);
            fade += seen ? dt / FadeInSeconds : -dt / FadeOutSeconds;
            fade = Mathf.Clamp01(fade);
            UnitsState.Fade[rec.Id] = fade;
            return fade;
        }

        void PlaceEnemy(ref EntityRecord rec, float dt, bool icons, int frame)
        {
            float fade = EnemyFade(ref rec, dt);
            // A walker spec takes precedence. A type with neither a walker spec nor a foundry
            // model gets no model and no icon.
            if (WalkerSpecs.Get(rec.Type) != null)
            {
                PlaceWalker(ref rec, fade, icons, frame);
                return;
            }
            FoundryModel fm = FoundryRig.ModelFor(rec.Type);
            if (fm != null)
            {
                PlaceFoundry(ref rec, fm, fade, icons, frame);
            }
        }

        void PlaceWalker(ref EntityRecord rec, float fade, bool icons, int frame)
        {
            // Stale instances are swept at the end of the pass.
            UnitsState.Walkers.TryGetValue(rec.Id, out WalkerState state);
            if (state != null)
            {
                // Stamped even when hidden, so the walker keeps its state through the sweep.
                state.SeenFrame = frame;
            }
            // Zero fade or icon mode hides the model. An icon is pushed only while fade is above
            // zero, so a fully faded enemy shows nothing.
            if (fade <= 0f || icons)
            {
                if (state != null)
                {
                    state.Hidden = true;
                }
                if (fade > 0f)
                {
                    PushEnemyIcon(ref rec, fade);
                }
                return;
            }

            // The record's Y is the ground-plane coordinate; it becomes Z, and the height comes
            // from the terrain cell.
            float terrain = Ground.Cell(rec.X, rec.Y);
            float yaw = -rec.Rot;
            // A new walker gets its pose from CreateWalker and returns without PlaceWalker. If the
            // layout or creation is missing, nothing is stored and creation is retried next frame.
            if (state == null)
            {
                WalkerLayout layout = UnitsState.LayoutFor(rec.Type);
                if (layout == null)
                {
                    return;
                }
                state = UnitJobs.CreateWalker(rec.Id, layout, rec.X, terrain, rec.Y, yaw, fade);
                if (state == null)
                {
                    return;
                }
                state.SeenFrame = frame;
                UnitsState.Walkers[rec.Id] = state;
                return;
            }
            UnitJobs.PlaceWalker(state, rec.X, terrain, rec.Y, yaw, fade);
        }

        void PlaceFoundry(ref EntityRecord rec, FoundryModel model, float fade, bool icons, int frame)
        {
            // Unlike walkers, foundry state is created and attached even while hidden or in icon
            // mode.
            UnitsState.Foundry.TryGetValue(rec.Id, out FoundryState state);
            if (state == null)
            {
                state = FoundryRig.Create(rec.Id, model);
                UnitJobs.AttachFoundry(state);
                UnitsState.Foundry[rec.Id] = state;
            }
            state.SeenFrame = frame;
            // Flight data is set every frame, visible or not; a null Raw gives null flight, zero
            // shield and zero charge.
            FoundryRig.SetFlight(state, rec.Raw?.flight,
                rec.Raw != null ? (float)rec.Raw.shieldPool : 0f,
                rec.Raw != null ? (float)rec.Raw.charge / 100f : 0f); // 0..100 -> 0..1
            if (fade <= 0f || icons)
            {
                state.Hidden = true;
                if (fade > 0f)
                {
                    PushEnemyIcon(ref rec, fade);
                }
                return;
            }
            state.Hidden = false;
            state.X = rec.X;
            state.Y = Ground.Cell(rec.X, rec.Y);
            state.Z = rec.Y;
            state.Yaw = -rec.Rot;
            state.Fade = fade;
        }

        /// <summary>
        /// Enemy icons carry owner slot -1.
        /// </summary>
        static void PushEnemyIcon(ref EntityRecord rec, float fade)
        {
            UnitsState.PushIcon(new IconEntry
            {
                X = rec.X, Y = rec.Y, Type = rec.Type,
                OwnerSlot = -1, Fade = fade, Enemy = true,
            });
        }

        void PlaceUnit(ref EntityRecord rec, bool icons, int frame)
        {
            // A changed model key replaces only this unit's own rig.
            UnitsState.Units.TryGetValue(rec.Id, out UnitState state);
            int weapon = 0;
            string contents = null;
            // Contents are compared by reference, so the same string instance reuses the cached
            // weapon, while an equal but distinct string is parsed again.
            if (rec.Type == UnitTypes.Commander)
            {
                contents = rec.Raw?.contents;
                if (state != null && (object)contents == (object)state.WeaponContents)
                {
                    weapon = state.Weapon;
                }
                else
                {
                    loadout.Parse(contents);
                    weapon = loadout.AcuWeaponIndex();
                }
            }
            // The model key combines the type, the owner's hull and the weapon index.
            int hull = UnitHulls.For(rec.Owner, rec.Type);
            string key = UnitTypes.UnitModelKey(rec.Type, hull, weapon);
            // The rig is replaced only if a model exists for the new key; otherwise the old rig
            // stays and the check repeats next frame.
            if (state != null && state.Model.Spec.key != key)
            {
                if (UnitsState.UnitModelFor(key, rec.Type) != null)
                {
                    UnitsState.RemoveUnit(rec.Id);
                    state = null;
                }
            }
            if (state == null)
            {
                // Falls back to the hull 0, weapon 0 key; if that model is also missing, the unit
                // is not created this frame.
                UnitRigModel back = UnitsState.UnitModelFor(key, rec.Type)
                    ?? UnitsState.UnitModelFor(UnitTypes.UnitModelKey(rec.Type, 0, 0), rec.Type);
                if (back == null)
                {
                    return;
                }
                state = UnitRig.Create(rec.Id, rec.Type, back);
                UnitJobs.AttachUnit(state);
                UnitsState.Units[rec.Id] = state;
            }
            // Stamped before the icon check, so units in icon mode keep their rigs.
            state.SeenFrame = frame;
            state.Weapon = weapon;
            state.WeaponContents = contents;
            if (icons)
            {
                state.Hidden = true;
                UnitsState.PushIcon(new IconEntry
                {
                    X = rec.X, Y = rec.Y, Type = rec.Type,
                    OwnerSlot = rec.OwnerSlot, Fade = 1f, Enemy = false,
                });
                return;
            }
            state.Hidden = false;
            state.X = rec.X;
            state.Z = rec.Y;
            state.GroundY = Ground.Cell(rec.X, rec.Y);
            state.Yaw = -rec.Rot;
            state.OwnerSlot = rec.OwnerSlot;
            // Under construction or ghost counts as unbuilt; for example, Amount 45 gives progress
            // 0.45, and a built unit always gets 1.
            state.Unbuilt = rec.State == (int)StructureState.UnderConstruction || rec.State == (int)StructureState.Ghost;
            state.BuildProgress = state.Unbuilt ? Mathf.Clamp01(rec.Amount / 100f) : 1f;
            // Only a Warden with a nonzero weapon target shows charge; for example, charge 80
            // becomes 0.8.
            state.Charge = rec.Type == (int)Perimeter.Sim.UnitType.Warden && rec.Raw != null && rec.Raw.weaponTarget != 0
                ? Mathf.Clamp01((float)rec.Raw.charge / 100f) : 0f;
            if (rec.Type == UnitTypes.Ranger)
            {
                RangerRack(state, rec.Raw?.contents);
            }
            else if (rec.Type == UnitTypes.Commander)
            {
                // A non-null RepairDrones.DevContents overrides the entity's own contents.
                CommanderModules(state, RepairDrones.DevContents ?? rec.Raw?.contents);
            }
            else if (rec.Type == UnitTypes.Harvester)
            {
                HarvesterDeck(state, rec.Raw?.harvesters);
            }
        }

        // The ranger rack is just its contents, so a change is the whole story.
        static void RangerRack(UnitState unit, string contents)
        {
            // Compared by reference; a null contents with a null LastContents also returns early.
            if ((object)contents == (object)unit.LastContents)
            {
                return;
            }
            unit.LastContents = contents;
            // Bit m marks missile m as loaded; for example, mask 5 (binary 0101) loads missile.0
            // and missile.2 and unloads 1 and 3.
            int loaded = CommanderContents.RangerLoadedMask(contents);
            for (int m = 0; m < 4; m++)
            {
                UnitRig.SetPartState(unit, MissileKeys[m], (loaded & (1 << m)) != 0);
            }
        }

        void CommanderModules(UnitState unit, string contents)
        {
            // StatesDirty forces a reapply even when the contents instance is unchanged; nothing
            // here clears it.
            if ((object)contents == (object)unit.LastContents && !unit.StatesDirty)
            {
                return;
            }
            unit.LastContents = contents;
            loadout.Parse(contents);
            UnitRig.ApplyCommanderLoadout(unit, loadout);
        }

        void HarvesterDeck(UnitState unit, string packed)
        {
            // LastHarvesters is updated before reading, so a string that fails to read is not
            // retried until a different instance arrives.
            if (string.IsNullOrEmpty(packed) || (object)packed == (object)unit.LastHarvesters)
            {
                return;
            }
            unit.LastHarvesters = packed;
            if (!harvesters.Read(packed) || !harvesters.HasUnit)
            {
                return;
            }
            HarvesterRig.SetState(unit.Id, harvesters.Unit);
            // parking / parked / leavingGarage / docking / unloading / leavingRefinery
            // ride the pad; every other phase sits on the ground.
            string ph = harvesters.Unit.Phase;
            bool onPad = ph == "parking" || ph == "parked" || ph == "leavingGarage"
                || ph == "docking" || ph == "unloading" || ph == "leavingRefinery";
            unit.Deck = onPad ? HarvesterDeckLift : 0f;
        }

        // ---------------- corpses ----------------

        const float CorpseSinkDepth = 0.06f;
        const float CorpseTiltMax = 0.14f;

        void PlaceCorpse(ref EntityRecord rec, int frame)
        {
            // An existing corpse is only restamped; its pose is never recomputed.
            if (UnitsState.Corpses.TryGetValue(rec.Id, out CorpseState cs))
            {
                cs.SeenFrame = frame;
                return;
            }
            // One-shot pose, so both the roll and the world matrix are computed once.
            int enemy = UnitTypes.EnemyOfCorpse(rec.Type);
            // Yaw covers a full turn, while pitch and roll lie within ±0.14 rad; for example, a
            // roll value of 0.75 gives (1.5 − 1) × 0.14 = 0.07.
            float yaw = CorpseRoll(rec.Id, 1) * Mathf.PI * 2f;
            float pitch = (CorpseRoll(rec.Id, 2) * 2f - 1f) * CorpseTiltMax;
            float roll = (CorpseRoll(rec.Id, 3) * 2f - 1f) * CorpseTiltMax;
            WalkerSpec ws = WalkerSpecs.Get(enemy);
            float bottom;
            bool isWreck = false;
            FoundryModel foundry = null;
            if (ws != null)
            {
                if (ws.legCount == 0)
                {
                    return;   // legless walkers leave no corpse
                }
                bottom = ws.bodyMin.y;
            }
            else
            {
                foundry = FoundryRig.ModelFor(enemy);
                if (foundry == null)
                {
                    return;   // unknown corpse kind: nothing to draw
                }
                if (foundry.Spec.airborne)
                {
                    return;   // airborne models leave no corpse
                }
                // The wreck mesh is used when one exists, otherwise the hull, and the bottom is
                // taken from whichever is drawn.
                isWreck = UnitsDraw.HasFoundryWreck(foundry);
                bottom = isWreck ? UnitsDraw.FoundryWreckMinY(foundry)
                                 : UnitsDraw.FoundryHullMinY(foundry);
            }
            float footing = Ground.Surface(rec.X, rec.Y);
            // Bottom sits on the surface at this point, a touch buried.
            float py = footing - bottom - CorpseSinkDepth;
            // Multiplied as pitch, then yaw, then roll.
            Quaternion lean = RigMath.QMul(RigMath.QMul(RigMath.AxisX(pitch), RigMath.AxisY(yaw)), RigMath.AxisZ(roll));
            // Foundry hulls are long along object-local Z — swing that onto X.
            if (foundry != null && !isWreck)
            {
                lean = RigMath.QMul(lean, RigMath.AxisY(Mathf.PI * 0.5f));
            }
            Matrix4x4 world = RigMath.Compose(new Vector3(rec.X, py, rec.Y), lean);
            RigMath.Mirror(ref world);
            // Kinds that returned early are never stored, so their checks run again every frame.
            UnitsState.Corpses[rec.Id] = new CorpseState
            {
                Id = rec.Id, EnemyType = enemy, Foundry = foundry, Wreck = isWreck,
                World = world, SeenFrame = frame,
            };
        }

        // Stable 0..1 per-id roll; different salts give independent streams.
        static float CorpseRoll(int id, int salt)
        {
            // Unchecked lets the multiplications wrap modulo 2^32.
            unchecked
            {
                // The id and salt are mixed by the multipliers, then three xor-shift rounds spread
                // the bits, and dividing by 2^32 maps the hash onto 0..1.
                uint h = (uint)(id * (int)0x9E3779B1u + salt * (int)0x85EBCA6Bu);
                h = (h ^ (h >> 16)) * 0x7FEB352Du;
                h = (h ^ (h >> 15)) * 0x846CA68Bu;
                return (h ^ (h >> 16)) / 4294967296f;
            }
        }

        // ---------------- cull + sweep ----------------

        bool InView(float x, float y, float z, float radius)
        {
            // A sphere test: the center is rejected only when it lies more than radius + 8 behind
            // any plane, since Unity's frustum planes face inward. With radius 4, distance −11
            // passes and −13 fails.
            Vector3 center = new Vector3(x, y, z);
            float margin = radius + CullShadowMargin;
            for (int i = 0; i < 6; i++)
            {
                if (planes[i].GetDistanceToPoint(center) < -margin)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keys are collected first because a Dictionary cannot be modified while it is enumerated.
        /// </summary>
        static void Sweep(int frame)
        {
            List<int> scratch = UnitsState.Scratch;
            scratch.Clear();
            foreach (KeyValuePair<int, WalkerState> pair in UnitsState.Walkers)
            {
                if (pair.Value.SeenFrame != frame)
                {
                    scratch.Add(pair.Key);
                }
            }
            foreach (KeyValuePair<int, FoundryState> pair in UnitsState.Foundry)
            {
                if (pair.Value.SeenFrame != frame)
                {
                    scratch.Add(pair.Key);
                }
            }
            // Each stale walker or foundry id goes through both removals and loses its fade entry.
            foreach (int id in scratch)
            {
                UnitsState.RemoveWalker(id);
                UnitsState.RemoveFoundry(id);
                UnitsState.Fade.Remove(id);
            }
            scratch.Clear();
            // Units are swept separately; they have no fade entry.
            foreach (KeyValuePair<int, UnitState> pair in UnitsState.Units)
            {
                if (pair.Value.SeenFrame != frame)
                {
                    scratch.Add(pair.Key);
                }
            }
            foreach (int id in scratch)
            {
                UnitsState.RemoveUnit(id);
            }
            scratch.Clear();
            foreach (KeyValuePair<int, CorpseState> pair in UnitsState.Corpses)
            {
                if (pair.Value.SeenFrame != frame)
                {
                    scratch.Add(pair.Key);
                }
            }
            foreach (int id in scratch)
            {
                UnitsState.Corpses.Remove(id);
            }
            // Couriers sweep their own pads against the same frame.
            Couriers.Sweep(frame);
        }
    }

    // Icon template draws, in the overlay stage, plus a periodic stats log.
    internal sealed class UnitIconsSystem : IFrameSystem
    {
        public int Order { get { return 710; } }
        public string Stage { get { return "overlays"; } }

        public void Init()
        {
            UnitIcons.Init();
        }

        public void Shutdown()
        {
            UnitIcons.Shutdown();
        }

        float sinceLog;

        public void Frame(float dt)
        {
            UnitIcons.Draw();

            sinceLog += dt;
            // Logs after at least ten seconds of accumulated dt, then resets the window.
            if (sinceLog >= 10f)
            {
                sinceLog = 0f;
                // A walker that is both hidden and culled counts only as hidden.
                int hidden = 0, culled = 0;
                foreach (WalkerState w in UnitsState.Walkers.Values)
                {
                    if (w.Hidden) hidden++;
                    else if (w.Culled) culled++;
                }
                UnityEngine.Debug.Log("[Units] walkers " + UnitsState.Walkers.Count
                    + " (hidden " + hidden + ", culled " + culled + "), foundry "
                    + UnitsState.Foundry.Count + ", units " + UnitsState.Units.Count
                    + ", couriers pads " + Couriers.Pads.Count + ", wrecks "
                    + UnitsState.Corpses.Count + ", icons " + UnitsState.IconCount
                    + " (mode " + World.StrategicIcons + ", view " + World.ViewHeight.ToString("F0") + ")"
                    + ", draws " + UnitsDraw.LastCalls + ", instances " + UnitsDraw.LastInstances
                    + ", rigs " + Ms(UnitsState.RigTicks) + " ms, uploads " + Ms(UnitsState.UploadTicks)
                    + " ms per frame");
                // Resetting the ticks and the frame count together keeps the next averages over
                // the same window.
                UnitsState.RigTicks = 0;
                UnitsState.UploadTicks = 0;
                UnitsState.TimedFrames = 0;
            }
        }

        /// <summary>
        /// Converts ticks to milliseconds per timed frame; for example, 50,000,000 ticks at
        /// 10,000,000 Hz over 500 frames gives 10.000. The Max guards against zero frames.
        /// </summary>
        static string Ms(long ticks)
        {
            return (ticks * 1000.0 / Stopwatch.Frequency
                / Math.Max(1, UnitsState.TimedFrames)).ToString("F3");
        }
    }

    // Instanced flush, once the emitters have run. Late in the stage.
    internal sealed class UnitUploadSystem : IFrameSystem
    {
        public int Order { get { return 810; } }
        public string Stage { get { return "uploads"; } }

        public void Init() { }

        public void Shutdown()
        {
            UnitsDraw.Shutdown();
        }

        public void Frame(float dt)
        {
            long start = Stopwatch.GetTimestamp();
            UnitsDraw.Submit(dt);
            // Averaged in the log using the frame count kept by the rig system.
            UnitsState.UploadTicks += Stopwatch.GetTimestamp() - start;
        }
    }
}
