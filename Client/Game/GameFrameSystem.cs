using System;
using System.Globalization;
using Perimeter.Client.Game;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Game assembly frame system (order 50): drives GameCore each frame and runs the
    /// dev / harness command-line hooks.
    /// </summary>
    internal sealed class GameFrameSystem : IFrameSystem
    {
        public int Order => 50;
        public string Stage => "game";

        public void Init()
        {
            GameCore.Initialize();

            // Dev / harness only (-powerOverlayAt <seconds>): raise the power overlay that
            // many seconds in.
            var args = System.Environment.GetCommandLineArgs();
            int powerIdx = Array.IndexOf(args, "-powerOverlayAt");
            // InvariantCulture keeps "2.5" parsing the same in every locale; a malformed value
            // throws. -1 means the hook is off.
            m_powerOverlayAt = powerIdx >= 0 && powerIdx + 1 < args.Length
                ? float.Parse(args[powerIdx + 1], CultureInfo.InvariantCulture)
                : -1f;
            m_clock = 0f;

            // Dev / harness only (-zoneBuild <axis>): one build pass over the commander zone on
            // that axis once the session is up — Foundry, optional factory, turret, Barracks,
            // Robotics — then the commander walks to the vent.
            int zoneIdx = Array.IndexOf(args, "-zoneBuild");
            // -1 means no zone build; any value >= 0 is an axis to look up.
            m_zoneBuildAxis = zoneIdx >= 0 && zoneIdx + 1 < args.Length
                ? int.Parse(args[zoneIdx + 1], CultureInfo.InvariantCulture)
                : -1;

            // -zonePlant only takes effect with -zoneBuild (a no-op otherwise).
            bool plant = m_zoneBuildAxis >= 0 && Array.IndexOf(args, "-zonePlant") >= 0;
            // m_plantStage is static, so this assignment is also what resets it for a new Init.
            m_plantStage = plant ? 1 : 0;
        }

        const float ZoneBuildAt = 6.0f;

        // Rules validation result for a placement that passes.
        const int ValidPlacement = -1;

        float m_clock;
        float m_powerOverlayAt = -1f;
        int m_zoneBuildAxis = -1;
        float m_plantPoll;
        static int m_plantStage;
        static CommanderZone m_plantZone;

        public void Frame(float dt)
        {
            GameCore.Frame(dt);

            // Nothing pending: skip early. The clock does not advance while every hook is off.
            if (m_powerOverlayAt < 0f && m_zoneBuildAxis < 0 && m_plantStage == 0)
            {
                return;
            }

            // frame clock accumulates; -1 entries are already-fired sentinels (reset per Init).
            m_clock += dt;

            if (m_zoneBuildAxis >= 0 && m_clock >= ZoneBuildAt)
            {
                var controller = GameCore.Commands;
                if (controller?.Session != null)
                {
                    // Runs only once a session exists; until then this check repeats every frame.
                    // The axis is cleared afterwards so the build fires once.
                    DevZoneBuild(m_zoneBuildAxis);
                    m_zoneBuildAxis = -1;
                }
                // No session yet: keep waiting.
            }

            // The plant flow starts only after the zone build has fired, and only when that zone
            // had a vent (m_plantZone is null otherwise). It polls every 0.5 s.
            if (m_zoneBuildAxis < 0 && m_plantStage > 0 && m_plantZone != null)
            {
                m_plantPoll -= dt;
                if (m_plantPoll <= 0f)
                {
                    m_plantPoll = 0.5f;
                    DevPlantFlow();
                }
            }

            if (m_powerOverlayAt < 0f || m_clock < m_powerOverlayAt)
            {
                return;
            }

            // The sentinel is set before the call, so the overlay is raised only once.
            m_powerOverlayAt = -1f;
            GameCore.Controller?.SetPowerOverlayVisible(true);
        }

        static void DevPlantFlow()
        {
            var session = GameSession.Current;
            if (session == null)
            {
                return;
            }

            var records = World.Entities;
            for (int i = 0; i < records.Count; i++)
            {
                ref var rec = ref records[i];
                if (rec.Owner != session.SessionId)
                {
                    continue;
                }

                // Stage 1 below fires on an own Factory1 whose state is neither Complete nor Idle.
                bool alive = EntityMirror.IsOperationalState(rec.State);

                if (m_plantStage == 1 && rec.Kind == EntityKind.Structure
                    && rec.Type == (int)StructureType.FactoryT1 && !alive)
                {
                    // Queue an Engineer from the factory.
                    session.Sender.ViewTick = World.Tick;
                    // Each send here first sets ViewTick to the current world tick.
                    session.Sender.SendProduceUnit(rec.Id, (int)UnitType.EngineerT1);
                    UnityEngine.Debug.Log($"[perimeter] zone build: Engineer T1 ordered from factory {rec.Id}");
                    // Stage 2 then waits for an own Engineer1 to show up in World.Entities.
                    m_plantStage = 2;
                    return;
                }

                if (m_plantStage == 2 && rec.Kind == EntityKind.Unit
                    && rec.Type == (int)UnitType.EngineerT1)
                {
                    // Validate the cells around the vent first; the first valid one is sent
                    // with the engineer as builder.
                    var rules = GameCore.Commands.Session;
                    int type = (int)StructureType.GeothermalPlantT1;
                    // 3x3 cells around the vent, scanned by row: lowest y first, then lowest x.
                    // The first valid cell wins.
                    for (int y = m_plantZone.VentY - 1; y <= m_plantZone.VentY + 1; y++)
                    {
                        for (int x = m_plantZone.VentX - 1; x <= m_plantZone.VentX + 1; x++)
                        {
                            if (rules.Validate(type, x, y, 0) == ValidPlacement)
                            {
                                session.Sender.ViewTick = World.Tick;
                                session.Sender.SendPlaceStructure(type, x, y, 0, false, rec.Id, new[] { (double)rec.Id });
                                UnityEngine.Debug.Log(
                                    $"[perimeter] zone build: GeothermalPlantT1 at {x},{y} by engineer {rec.Id}");
                                m_plantStage = 0;
                                return;
                            }
                        }
                    }

                    UnityEngine.Debug.LogWarning("[perimeter] zone build: no valid cell for the Geothermal Plant");
                    // No valid cell also sets the stage to 0, which stops the poll.
                    m_plantStage = 0;
                    return;
                }
            }
        }

        static void DevZoneBuild(int axis)
        {
            CommanderZone zone = null;
            // No break: when several zones share the axis, the last one in CommanderZones.All is
            // used.
            foreach (CommanderZone candidate in CommanderZones.All)
            {
                if (candidate.Axis == axis)
                {
                    zone = candidate;
                }
            }

            if (zone == null)
            {
                UnityEngine.Debug.LogWarning($"[perimeter] zone build: no zone on axis {axis}");
                m_plantStage = 0;
                return;
            }

            // Null when the zone has no vent, which keeps the plant poll from running.
            m_plantZone = zone.HasVent ? zone : null;

            var commands = GameCore.Commands;
            var rules = commands.Session;

            // Attach the session sink so the placements below reach the server.
            var session = GameSession.Current;
            if (session != null)
            {
                GameCore.Attach(session);
            }
            // The first placement is sent unqueued; every later one is queued behind the one
            // before.
            bool queue = false;
            int cx = zone.SpawnX;
            int cy = zone.SpawnY;
            // Example: vent at (10,20) gives (11,21). The commander is later sent to (11,24).
            float vx = zone.VentX + 1f;
            float vy = zone.VentY + 1f;

            // Place tries each cell around the zone in row order; the first cell that fits and
            // validates is placed, queued after the previous placement.
            void Place(StructureType type, Func<int, int, int, int, int, int, bool> fits)
            {
                int typeIdx = (int)type;
                int minX = 0, maxX = 0, minY = 0, maxY = 0;
                // Scans the zone rectangle widened by 2 cells on each side: X=10, W=8 gives x from
                // 8 to 19.
                for (int y = zone.Y - 2; y < zone.Y + zone.H + 2; y++)
                {
                    for (int x = zone.X - 2; x < zone.X + zone.W + 2; x++)
                    {
                        // The bounds are inclusive; Tiles and the Barracks area check rely on
                        // that.
                        Perimeter.Sim.TypeTables.FootprintRect(typeIdx, x, y, 0,
                            out minX, out maxX, out minY, out maxY);
                        if (!fits(minX, maxX, minY, maxY, x, y))
                        {
                            continue;
                        }
                        if (rules.Validate(typeIdx, x, y, 0) == ValidPlacement)
                        {
                            commands.PlaceStructure(typeIdx, x, y, 0, queue);
                            queue = true;
                            UnityEngine.Debug.Log($"[perimeter] zone build: {type} at {x},{y}");
                            return;
                        }
                    }
                }
                UnityEngine.Debug.LogWarning($"[perimeter] zone build: no valid cell for {type}");
            }

            // Counts floor cells inside the inclusive footprint rectangle.
            int Tiles(int minX, int maxX, int minY, int maxY)
            {
                int n = 0;
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        if (zone.IsFloor(x, y))
                        {
                            n++;
                        }
                    }
                }
                return n;
            }

            // Between 4 and 8 tiles from the spawn point.
            Func<int, int, int, int, int, int, bool> nearSpawn = (x0, x1, y0, y1, x, y) =>
                Math.Abs(x - cx) + Math.Abs(y - cy) <= 8 && Math.Abs(x - cx) + Math.Abs(y - cy) >= 4;

            // Foundry first, anywhere it validates.
            Place(StructureType.AlloyFoundry, (x0, x1, y0, y1, x, y) => true);

            // Plant flow: a factory near the spawn to produce the engineer.
            if (m_plantStage > 0)
            {
                Place(StructureType.FactoryT1, nearSpawn);
            }

            // Turret on a ring 3.5..5 tiles around the vent, outside its cut-out.
            if (zone.HasVent)
            {
                Place(StructureType.GunTurret, (x0, x1, y0, y1, x, y) =>
                {
                    // Manhattan distance from the cell centre (x+0.5, y+0.5) to the shifted vent
                    // point.
                    float dist = Math.Abs(x + 0.5f - vx) + Math.Abs(y + 0.5f - vy);
                    return dist >= 3.5f && dist <= 5.0f && !zone.InVentCutOut(x, y);
                });
            }

            // Barracks: whole footprint on floor, 3..6 tiles from the spawn point.
            // Robotics: at least partly on floor, reaching outside the zone, within 10 tiles.
            Place(StructureType.FactoryT2, (x0, x1, y0, y1, x, y) =>
                Tiles(x0, x1, y0, y1) == (x1 - x0 + 1) * (y1 - y0 + 1)
                && Math.Abs(x - cx) + Math.Abs(y - cy) <= 6
                && Math.Abs(x - cx) + Math.Abs(y - cy) >= 3);
            Place(StructureType.FactoryT3, (x0, x1, y0, y1, x, y) =>
            {
                int t = Tiles(x0, x1, y0, y1);
                // True only when the whole footprint lies inside the zone rectangle; Robotics
                // needs at least one cell outside it.
                bool inZone = x0 >= zone.X && y0 >= zone.Y && x1 < zone.X + zone.W && y1 < zone.Y + zone.H;
                return t > 0 && !inZone && Math.Abs(x - cx) + Math.Abs(y - cy) <= 10;
            });

            // Walk the local commander to just past the vent.
            if (zone.HasVent && session != null)
            {
                var records = World.Entities;
                for (int i = 0; i < records.Count; i++)
                {
                    ref var rec = ref records[i];
                    if (rec.Kind != EntityKind.Unit || rec.Type != (int)UnitType.Commander)
                    {
                        continue;
                    }
                    if (rec.Owner != session.SessionId)
                    {
                        continue;
                    }
                    session.Sender.ViewTick = World.Tick;
                    session.Sender.SendCommanderOrder(rec.Id, (int)CommanderOrderKind.Move,
                        vx, vy + 3, 0, true);
                    UnityEngine.Debug.Log($"[perimeter] zone build: hero {rec.Id} walks to the vent");
                    // Only the first own commander found is ordered.
                    break;
                }
            }
        }

        public void Shutdown()
        {
            GameCore.Shutdown();
        }

        /// <summary>
        /// Registers the game frame system before the first scene loads, unless the process
        /// runs with -bench.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // With -bench the system is never registered, so GameCore is never initialized or
            // framed.
            foreach (var arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == "-bench")
                {
                    return;
                }
            }

            FrameSystems.Register(new GameFrameSystem());
        }
    }
}
