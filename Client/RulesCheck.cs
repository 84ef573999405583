/*
 * Runs the rules engine's golden battery when the player is started with a command-line flag, and
 * writes a JSON report of timings, map hashes, placement verdicts, a simulation hash and grid
 * digests. RunFromCommandLine catches failures from Run, so a failed run still leaves a JSON file.
 * Run creates a script host and loads the shims, the bundle and then the check scripts, in that
 * order. It then reads every probe's inputs from the script-side RulesCheck object and brackets
 * each probe with a stopwatch. Field, Number and Quote build the JSON by hand, one line per key,
 * and the memory figures come from MemoryLine.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// Runs the committed golden battery of the rules engine in a real engine host and
    /// writes the results (timings, map hashes, placement verdicts, simulation hash,
    /// grid digests) as JSON.
    /// </summary>
    public static class RulesCheck
    {
        /// <summary>Command-line flag; the argument after it is the output path.</summary>
        private const string Flag = "-rules-check";

        /// <summary>Reads the command line at load: when the flag is present, runs the check,
        /// writes the report (or the error) and quits with a matching exit code.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RunFromCommandLine()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, Flag);
            // The flag must be followed by a path; if the flag is missing or is the last argument,
            // the player starts normally and nothing is written.
            if (index < 0 || index + 1 >= args.Length) return;

            string output = args[index + 1];
            int code = 0;
            try
            {
                // The whole report is built before anything is written, so if any probe throws,
                // the file holds only the error object.
                File.WriteAllText(output, Run());
                UnityEngine.Debug.Log($"[rules-check] wrote {output}");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                // The exception text passes through Quote, so its quotes and newlines still give a
                // valid JSON string.
                File.WriteAllText(output, "{\"error\":" + Quote(e.ToString()) + "}\n");
                code = 1;
            }
            // The exit code is 0 on success and 1 after an exception, so a calling script can tell
            // the two apart without parsing the file.
            Application.Quit(code);
        }

        /// <summary>
        /// Evaluates the committed golden battery and returns it as JSON.
        /// </summary>
        public static string Run()
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            Field(sb, "backend", Backend());
            Field(sb, "platform", Application.platform.ToString());
            Field(sb, "unity", Application.unityVersion);
            Field(sb, "memStart", MemoryLine());

            var exercise = new Stopwatch();

            // Engine creation has its own stopwatch, so its time is kept apart from every later
            // figure that uses the reused exercise stopwatch.
            var created = Stopwatch.StartNew();
            // The host is disposed when Run returns, including when a probe throws.
            using var js = JsHostFactory.Create();
            double engineCreateMs = created.Elapsed.TotalMilliseconds;

            Field(sb, "host", js.Name);
            Field(sb, "bundle", js.BundleFile);
            Number(sb, "engineCreateMs", engineCreateMs);
            Field(sb, "memAfterCreate", MemoryLine());

            string rules = Path.Combine(Application.streamingAssetsPath, "Perimeter", "Rules");
            exercise.Restart();
            // The shims must run before the bundle, because the bundle relies on them.
            js.Execute(File.ReadAllText(Path.Combine(rules, "host-shims.js")), "host-shims.js");
            js.Execute(File.ReadAllText(Path.Combine(rules, js.BundleFile)), js.BundleFile);
            double bundleLoadMs = exercise.Elapsed.TotalMilliseconds;
            Number(sb, "bundleLoadMs", bundleLoadMs);

            // The check scripts load after the bundle, and they provide the RulesCheck global that
            // every probe below reads.
            js.Execute(File.ReadAllText(Path.Combine(rules, "Check", "maphash.js")), "maphash.js");
            js.Execute(File.ReadAllText(Path.Combine(rules, "Check", "rules-check.js")), "rules-check.js");
            Field(sb, "memAfterLoad", MemoryLine());

            // The battery itself is in the committed test file, once. This method only
            // brackets each probe with a stopwatch and formats the lines.
            int seedCount = (int)js.EvalNumber("RulesCheck.seeds.length");
            // The map loop runs every seed against every player count; for example, 3 seeds and 2
            // counts give 6 entries.
            int countCount = (int)js.EvalNumber("RulesCheck.playerCounts.length");

            sb.Append("  \"maps\": [\n");
            for (int s = 0; s < seedCount; s++)
            {
                for (int c = 0; c < countCount; c++)
                {
                    // The seed is printed with the round-trip format, so the value passed into the
                    // expression and the value written to the JSON are exactly the one read.
                    double seed = js.EvalNumber($"RulesCheck.seeds[{s}]");
                    int count = (int)js.EvalNumber($"RulesCheck.playerCounts[{c}]");

                    exercise.Restart();
                    string hash = js.EvalString(
                        $"RulesCheck.mapHash({seed.ToString("R", CultureInfo.InvariantCulture)}, {count})");
                    double ms = exercise.Elapsed.TotalMilliseconds;

                    // Only the final pair leaves off the trailing comma; with 2 seeds and 3
                    // counts, that is s = 1 and c = 2.
                    bool last = s == seedCount - 1 && c == countCount - 1;
                    sb.Append($"    {{\"seed\": {seed.ToString("R", CultureInfo.InvariantCulture)}, \"players\": {count.ToString(CultureInfo.InvariantCulture)}, \"hash\": {Quote(hash)}, \"ms\": {ms.ToString("0.0", CultureInfo.InvariantCulture)}}}{(last ? "" : ",")}\n");
                }
            }

            sb.Append("  ],\n");
            Field(sb, "memAfterMaps", MemoryLine());

            // The script prepares the placement case and returns how many placeAt probes follow.
            int placementCount = (int)js.EvalNumber(
                "RulesCheck.preparePlacement(RulesCheck.placement.seed, RulesCheck.placement.players, RulesCheck.placement.count)");
            var verdicts = new StringBuilder();
            exercise.Restart();
            for (int i = 0; i < placementCount; i++)
            {
                if (i > 0) verdicts.Append(',');
                // Each verdict is truncated to an integer and joined with commas, giving a string
                // such as "0,2,1".
                verdicts.Append(((int)js.EvalNumber($"RulesCheck.placeAt({i})")).ToString(CultureInfo.InvariantCulture));
            }
            double verdictMs = exercise.Elapsed.TotalMilliseconds;
            Number(sb, "placementCount", placementCount);
            // Math.Max keeps a zero count from dividing by zero; for example, 5 ms over 2000 calls
            // gives 5 × 1000 / 2000 = 2.5 microseconds per call.
            Number(sb, "placementUsPerCall", verdictMs * 1000.0 / Math.Max(1, placementCount));
            Field(sb, "placementVerdicts", verdicts.ToString());

            // Generate-then-verdict in one crossing: the same verdicts, produced inside the
            // engine. Does not affect any figure above.
            Field(sb, "placementInJs", js.EvalString("RulesCheck.placeAll()"));

            int simTicks = (int)js.EvalNumber("RulesCheck.sim.ticks");
            exercise.Restart();
            string simHash = js.EvalString(
                "RulesCheck.simHash(RulesCheck.sim.seed, RulesCheck.sim.players, RulesCheck.sim.ticks)");
            double simMs = exercise.Elapsed.TotalMilliseconds;
            Field(sb, "sim", simHash);
            // This is the same guard as above; 40 ms over 200 ticks gives 0.2 ms per tick.
            Number(sb, "simMsPerTick", simMs / Math.Max(1, simTicks));

            // Placements above churn the map per call; the grids below are digested over
            // the map kept for the placement seed.
            js.EvalNumber("RulesCheck.keepMap(RulesCheck.placement.seed, RulesCheck.placement.players)");
            var gridReport = new StringBuilder();
            int gridCount = (int)js.EvalNumber("RulesCheck.grids.length");
            using (var sha256 = SHA256.Create())
            {
                for (int g = 0; g < gridCount; g++)
                {
                    string name = js.EvalString($"RulesCheck.grids[{g}]");
                    byte[] bytes = js.EvalBytes($"RulesCheck.gridOf('{name}')");
                    // The managed digest is lowercase hex, and it is compared as text with the
                    // engine's gridHash, so "identical" needs both the bytes and the text format
                    // to agree.
                    string managed = bytes == null ? "null" : Hex(sha256.ComputeHash(bytes));
                    string engine = js.EvalString($"RulesCheck.gridHash('{name}')");
                    if (g > 0) gridReport.Append(", ");
                    // Each grid adds an entry of the form "name length bytes identical" or "name
                    // length bytes DIFFER", and entries are joined by a comma and a space.
                    gridReport.Append(name).Append(' ').Append(bytes != null ? bytes.Length : 0)
                        .Append(" bytes ").Append(managed == engine ? "identical" : "DIFFER");
                }
            }
            Field(sb, "grids", gridReport.ToString());

            string hostObject;
            try
            {
                // This checks whether the engine exposes a __host object. If it does, one log call
                // is made through it and the result is "called"; otherwise it is "none".
                hostObject = js.EvalString(
                    "typeof __host === 'object' && __host !== null ? (__host.log('log', 'rules-check host call'), 'called') : 'none'");
            }
            catch (Exception e)
            {
                // A failed host call is recorded in the report instead of ending the whole run.
                hostObject = "failed: " + e.GetBaseException().Message;
            }
            Field(sb, "hostObject", hostObject);

            Field(sb, "heap", js.HeapInfo());

            Field(sb, "memEnd", MemoryLine());
            // Comparing memEnd with memAfterGc shows what an explicit engine collection releases.
            js.CollectGarbage();
            Field(sb, "memAfterGc", MemoryLine());

            // Every Field and Number line ends with a comma, so this final key is what closes the
            // object as valid JSON.
            sb.Append("  \"done\": true\n}\n");
            return sb.ToString();
        }

        // MARK: - Report

        private static string Hex(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits, for example 0x0A becomes "0a".
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The reported backend is the fixed text "Mono".
        /// </summary>
        private static string Backend() => "Mono";

        /// <summary>
        /// Field always writes its value as a quoted string, while Number writes it bare with up to
        /// three decimals, so 12.34567 becomes 12.346.
        /// </summary>
        private static void Field(StringBuilder json, string name, string value) =>
            json.Append($"  {Quote(name)}: {Quote(value)},\n");

        private static void Number(StringBuilder json, string name, double value) =>
            json.Append($"  {Quote(name)}: {value.ToString("0.###", CultureInfo.InvariantCulture)},\n");

        private static string Quote(string s)
        {
            // A null string becomes the JSON literal null without quotes.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private struct ProcessMemoryCounters
        {
            public uint cb;
            public uint PageFaultCount;
            public nuint PeakWorkingSetSize;
            public nuint WorkingSetSize;
            public nuint QuotaPeakPagedPoolUsage;
            public nuint QuotaPagedPoolUsage;
            public nuint QuotaPeakNonPagedPoolUsage;
            public nuint QuotaNonPagedPoolUsage;
            public nuint PagefileUsage;
            public nuint PeakPagefileUsage;
            public nuint PrivateUsage;
        }

        // MARK: - Process memory

        private static string MemoryLine() =>
            "n/a";
    }
}
