/*
 * Turns the process arguments into a ShellArgs. The PERIMETER_SERVER environment variable sets the
 * server first, then a single pass over the arguments overwrites fields flag by flag, and Players
 * is clamped to at least 1 at the end.
 */
using System;
using System.Globalization;

namespace Perimeter.Client.Shell
{
    // The shell's command line.
    public sealed class ShellArgs
    {
        public bool Host;
        public string Join = "";
        /// <summary>
        /// Defaults to private, unlike the public default in AppState.
        /// </summary>
        public string Visibility = "private";
        public string CodeFile = "";
        public int Players = 1;
        public bool Stay;
        // -smoke <file>: write a result file of the scripted run.
        // -smokeType: the structure type to place or watch for.
        public string Smoke = "";
        public string Shot = "";
        public int SmokeType = (int)Perimeter.Sim.StructureType.Pylon;
        public string ServerOverride;
        public string PrefsPath = "";
        public string RelaunchArgs = "";
        // -tutorial slug[:section].
        public string Tutorial = "";
        public string TutorialSection = "";

        /// <summary>
        /// A run is scripted when it hosts or has a join code.
        /// </summary>
        public bool Scripted => Host || Join != "";

        /// <summary>
        /// These flags are checked on the raw arguments, apart from Parse, which does not recognise
        /// them.
        /// </summary>
        public static bool WantsBench(string[] args) =>
            Array.IndexOf(args, "-bench") >= 0 || Array.IndexOf(args, "-reconnectTest") >= 0 ||
            Array.IndexOf(args, "-benchScene") >= 0;

        public string ServerOverrideSource = "";

        public static ShellArgs Parse(string[] a)
        {
            var args = new ShellArgs();
            // The command line wins over the environment.
            var fromEnvironment = System.Environment.GetEnvironmentVariable("PERIMETER_SERVER");
            if (!string.IsNullOrEmpty(fromEnvironment))
            {
                args.ServerOverride = fromEnvironment.TrimEnd('/');
                args.ServerOverrideSource = "PERIMETER_SERVER";
            }
            var i = 0;
            // Consumes the next argument as the current flag's value; at the end of the list it
            // returns an empty string and leaves i unchanged.
            string Next()
            {
                return i + 1 < a.Length ? a[++i] : "";
            }
            for (; i < a.Length; i++)
            {
                // Unknown arguments are skipped, and a repeated flag keeps its last value.
                switch (a[i])
                {
                    case "-host": args.Host = true; break;
                    case "-join": args.Join = Next(); break;
                    case "-server":
                        // A trailing slash is trimmed here as well as from the environment value.
                        args.ServerOverride = Next().TrimEnd('/');
                        args.ServerOverrideSource = "-server";
                        break;
                    case "-visibility": args.Visibility = Preferences.Visibility(Next()); break;
                    case "-codeFile": args.CodeFile = Next(); break;
                    // A failed parse leaves Players at 0, which the clamp below raises to 1; a
                    // failed -smokeType parse leaves 0 with no clamp.
                    case "-players": int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out args.Players); break;
                    case "-smoke": args.Smoke = Next(); break;
                    case "-shot": args.Shot = Next(); break;
                    case "-smokeType": int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out args.SmokeType); break;
                    case "-stay": args.Stay = true; break;
                    case "-prefs": args.PrefsPath = Next(); break;
                    case "-relaunchArgs": args.RelaunchArgs = Next(); break;
                    case "-tutorial":
                        // Example: "intro:2" gives Tutorial intro and section 2; without a colon
                        // the section is empty.
                        var parts = Next().Split(':');
                        args.Tutorial = parts[0];
                        args.TutorialSection = parts.Length > 1 ? parts[1] : "";
                        break;
                }
            }
            if (args.Players < 1) args.Players = 1;
            return args;
        }
    }
}
