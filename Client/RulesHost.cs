using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// Loads the prebuilt rules engine into an <see cref="IJsHost"/>. <see cref="Instance"/>
    /// is a lazily created process-wide default; other instances can be constructed on
    /// their own hosts.
    /// </summary>
    public sealed class RulesHost : IDisposable
    {
        private static RulesHost _instance;

        private readonly IJsHost _js;

        /// <summary>
        /// Created on first access. Disposing this instance clears it, so the next access builds a
        /// new host.
        /// </summary>
        public static RulesHost Instance => _instance ?? (_instance = new RulesHost(JsHostFactory.Create()));

        /// <summary>Loads <c>host-shims.js</c>, then the bundle: the bundle relies on the
        /// shims, so the order matters.</summary>
        public RulesHost(IJsHost js)
        {
            _js = js;
            string rules = Path.Combine(Application.streamingAssetsPath, "Perimeter", "Rules");
            _js.Execute(File.ReadAllText(Path.Combine(rules, "host-shims.js")), "host-shims.js");
            _js.Execute(File.ReadAllText(Path.Combine(rules, js.BundleFile)), js.BundleFile);
        }

        public IJsHost Js => _js;

        public void Execute(string code) => _js.Execute(code, "rules-host");

        public string EvalString(string expression) => _js.EvalString(expression);

        public double EvalNumber(string expression) => _js.EvalNumber(expression);

        public byte[] EvalBytes(string expression) => _js.EvalBytes(expression);

        /// <summary>Generates the match's world and reads it back; the engine's temporary
        /// copy is deleted afterwards.</summary>
        public MapInfo GenerateMap(double seed, int players, string mapType = "")
        {
            string seedExpr = seed.ToString("R", CultureInfo.InvariantCulture);
            // Only passed for a tutorial map type; otherwise the call is unchanged.
            string tutorial = MapTypes.IsTutorial(mapType) ? ", \"tutorial\"" : "";
            // The generated map is kept on globalThis so the reads below can address it by name.
            // It is deleted before returning.
            Execute($"globalThis.__map = PerimeterRules.generate({seedExpr}, {players.ToString(CultureInfo.InvariantCulture)}{tutorial});");

            // Seed is truncated toward zero through long, e.g. 12345.9 becomes 12345.
            var info = new MapInfo
            {
                Size = (int)EvalNumber("__map.size"),
                Seed = (int)(long)seed,
                Players = players,
                HqX = (int)EvalNumber("__map.hq.x"),
                HqY = (int)EvalNumber("__map.hq.y"),
                Type = EvalString("String(__map.type ?? '')"),
            };

            // For example, size 128 gives 16,384 cells, so the elevation copy below moves at most
            // 65,536 bytes.
            int cells = info.Size * info.Size;
            byte[] grid = EvalBytes("__map.elevation");
            info.Elevation = new float[cells];
            // The elevation bytes are copied as raw floats in the platform's byte order. A shorter
            // grid leaves the remaining cells at 0, and a longer one is cut at cells floats.
            Buffer.BlockCopy(grid, 0, info.Elevation, 0, Math.Min(grid.Length, cells * sizeof(float)));
            // A missing classification becomes a zero grid of cells bytes. One of another length
            // is kept as it is.
            info.Classification = EvalBytes("__map.classification") ?? new byte[cells];
            // Water must hold one byte per cell; anything else is replaced by an empty grid.
            info.Water = EvalBytes("__map.water ?? new Uint8Array(0)");
            if (info.Water == null || info.Water.Length != cells) info.Water = new byte[cells];

            // The per-match geometry beyond the grids. Serialised once, read once.
            info.ExtraJson = EvalString(
                "JSON.stringify({ type: __map.type, nodes: __map.nodes, titaniumFields: __map.titaniumFields ?? [], meteorCandidates: __map.meteorCandidates ?? [], coalSpots: __map.coalSpots ?? [], substrateSites: __map.substrateSites ?? [], ponds: __map.ponds ?? [], commanderZones: (__map.commanderZones ?? []).map((z) => ({ axis: z.axis, x: z.x, y: z.y, w: z.w, h: z.h, spawn: z.spawn, floor: Array.from(z.floor).join('') })) })");
            // Deleting the global drops the engine's reference to the map once it has been read.
            Execute("delete globalThis.__map;");
            return info;
        }

        /// <summary>Item and enemy names plus their kind, so the unit encoding does not depend on
        /// generation order and the view names its kind. The kind is read from the
        /// rules module rather than restated.</summary>
        public void LoadTypeTable()
        {
            // The reply is "type:kind:name" entries joined by ';'. Kind 4 is corpse, 3 enemy, 2
            // unit, otherwise 1. The tests run in that order, so a type matching several
            // predicates takes the first.
            string raw = EvalString($@"(() => {{
  const sim = PerimeterRules.sim;
  const out = [];
  let max = 0;
  const names = new Map();
  for (const e of [sim.StructureType, sim.UnitType, sim.EnemyType, sim.CorpseType]) {{
    if (!e) continue;
    for (const k of Object.keys(e)) {{
      const v = e[k];
      if (typeof v === 'number') {{ names.set(v, k); if (v > max) max = v; }}
    }}
  }}
  for (let t = 0; t <= max; t++) {{
    const name = names.get(t);
    if (name === undefined) continue;
    const kind = sim.isCorpseType(t) ? 4 : sim.isEnemyType(t) ? 3 : sim.isUnitType(t) ? 2 : 1;
    out.push(t + ':' + kind + ':' + name);
  }}
  return out.join(';');
}})()");

            // A first pass finds the largest type to size the arrays. An empty reply throws here,
            // because its single part has no ':'.
            int max = 0;
            foreach (string part in raw.Split(';'))
            {
                int t = int.Parse(part.Substring(0, part.IndexOf(':')), CultureInfo.InvariantCulture);
                if (t > max) max = t;
            }

            // Types with no name stay null in names and keep the default value in kinds. For
            // example, "0:1:A;5:2:B" gives arrays of length 6 with indices 1 to 4 empty.
            var kinds = new EntityKind[max + 1];
            var names = new string[max + 1];
            foreach (string part in raw.Split(';'))
            {
                string[] f = part.Split(':');
                int t = int.Parse(f[0], CultureInfo.InvariantCulture);
                kinds[t] = (EntityKind)int.Parse(f[1], CultureInfo.InvariantCulture);
                names[t] = f[2];
            }

            // Both tables are replaced only after both arrays are filled.
            World.KindByType = kinds;
            World.NameByType = names;
        }

        public void Dispose()
        {
            _js.Dispose();
            // Only the shared instance clears the static. Disposing any other host leaves Instance
            // alone.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }

    /// <summary>
    /// Per-match rules state shared by the client: the rules client, the placement feed
    /// and the caches the frame loop keeps current (<see cref="RulesSessionSystem"/>).
    ///
    /// The feed is an <see cref="IPlacementFeedProbe"/> registered from outside this file.
    /// </summary>
    public static class RulesSession
    {
        // Belt, conduit and power-trunk facts as last read from the engine.
        public static readonly System.Collections.Generic.List<BeltFact> BeltFacts =
            new System.Collections.Generic.List<BeltFact>(4096);
        public static readonly System.Collections.Generic.List<ConduitFact> ConduitFacts =
            new System.Collections.Generic.List<ConduitFact>(512);
        public static readonly System.Collections.Generic.List<TrunkEdge> Trunk =
            new System.Collections.Generic.List<TrunkEdge>(512);

        // Machine states by id; a missing entry reads as no status.
        internal static readonly System.Collections.Generic.Dictionary<int, MachineState> MachineStates =
            new System.Collections.Generic.Dictionary<int, MachineState>(2048);

        /// <summary>The current match's rules client.</summary>
        public static RulesClient Client { get; internal set; }

        /// <summary>The placement feed of the current match.</summary>
        public static IPlacementFeedProbe Feed { get; set; }

        /// <summary>
        /// Active needs a client, a feed, and the feed itself reporting active.
        /// </summary>
        public static bool Active => Client != null && Feed != null && Feed.Active;

        /// <summary>Generation of the structure roster.</summary>
        public static int StructureVersion { get; internal set; }

        /// <summary>Generation of the belt/conduit facts.</summary>
        public static int FactsVersion { get; internal set; }

        /// <summary>Generation of the machine states.</summary>
        public static int MachineStatesVersion { get; internal set; }

        public static bool TryMachineState(int id, out MachineState state) =>
            MachineStates.TryGetValue(id, out state);

        /// <summary>One lookup for callers that need only the status: no state, no status.</summary>
        public static MachineStatus StatusOf(int id) =>
            MachineStates.TryGetValue(id, out MachineState state) ? state.Status : MachineStatus.None;

        /// <summary>Registers the frame system at load in every build.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() => FrameSystems.Register(new RulesSessionSystem());

        /// <summary>Enter Play Mode with Domain Reload off keeps every static above. The
        /// session is per match, so a new Play Mode begins with none.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            Client = null;
            Feed = null;
            StructureVersion = 0;
            FactsVersion = 0;
            MachineStatesVersion = 0;
            // The lists and the dictionary are readonly fields, so they are cleared in place
            // rather than replaced.
            BeltFacts.Clear();
            ConduitFacts.Clear();
            Trunk.Clear();
            MachineStates.Clear();
        }
    }
}
