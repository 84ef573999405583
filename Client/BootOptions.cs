using System;
using System.Globalization;

namespace Perimeter.Client
{
    /// <summary>
    /// The options the boot reads from the command line: the server and seat (-server, -join,
    /// -name), the bench run (-bench, -scale, -run, -label, -runId), -sandbox, -reconnectTest and
    /// -noPlaceholders. A flag given without its value keeps the default.
    /// </summary>
    public sealed class BootOptions
    {
        public string Server = Preferences.DefaultServer;
        public string Join = "";
        public string Name = "";
        public bool Bench;
        public double Scale = 1;
        public string Run = "bench";
        public string Label = "";
        public string RunId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        public bool Sandbox;
        /// <summary>Where the reconnect test writes its report; empty when no test runs.</summary>
        public string ReconnectTest = "";
        public bool NoPlaceholders;

        /// <summary>The server's HTTP origin, for the bench's routes.</summary>
        public string HttpOrigin => ServerApi.HttpOriginOf(Server);

        public static BootOptions FromCommandLine() => Parse(System.Environment.GetCommandLineArgs());

        /// <summary>The command line wins over PERIMETER_SERVER, which wins over the default server.</summary>
        public static BootOptions Parse(string[] args)
        {
            var o = new BootOptions();
            var fromEnvironment = System.Environment.GetEnvironmentVariable("PERIMETER_SERVER");
            if (!string.IsNullOrEmpty(fromEnvironment)) o.Server = fromEnvironment.TrimEnd('/');
            for (int i = 0; i < args.Length; i++)
            {
                bool more = i + 1 < args.Length;
                switch (args[i])
                {
                    case "-server": if (more) o.Server = args[++i].TrimEnd('/'); break;
                    case "-join": if (more) o.Join = args[++i]; break;
                    case "-name": if (more) o.Name = args[++i]; break;
                    case "-bench": o.Bench = true; break;
                    case "-scale":
                        if (more && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) o.Scale = scale;
                        break;
                    case "-run": if (more) o.Run = args[++i]; break;
                    case "-label": if (more) o.Label = args[++i]; break;
                    case "-runId": if (more) o.RunId = args[++i]; break;
                    case "-sandbox": o.Sandbox = true; break;
                    case "-reconnectTest": if (more) o.ReconnectTest = args[++i]; break;
                    case "-noPlaceholders": o.NoPlaceholders = true; break;
                }
            }
            return o;
        }
    }
}
