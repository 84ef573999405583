using System;
using System.Globalization;
using System.IO;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using UnityEngine;

namespace Perimeter.Client
{
    // JS host built on the Decentraland ClearScript fork (V8). It registers itself
    // with the host factory when the runtime starts.
    public sealed class ClearScriptJsHost : IJsHost, IDisposable
    {
        // Runs automatically at subsystem registration, registering the host.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() =>
            JsHostFactory.Register("ClearScript", () => new ClearScriptJsHost());

        private readonly V8ScriptEngine _engine;

        public ClearScriptJsHost()
        {
            // Tell ClearScript where to look for its native library.
            HostSettings.AuxiliarySearchPath = NativeLibraryDir();
            // The search path is set before the engine is constructed, so it is in place when
            // ClearScript looks for its native library.
            _engine = new V8ScriptEngine(V8ScriptEngineFlags.AddPerformanceObject);
            // Scripts reach the Host instance below as __host, for example __host.log("warn",
            // text).
            _engine.AddHostObject("__host", new Host());
        }

        public string Name => "ClearScript V8 (Decentraland fork 7.5.1.a)";
        public string BundleFile => "perimeter-rules.js";

        // Where the native library lives: macOS editor -> Assets/Plugins/macOS;
        // macOS Player -> <data>/PlugIns/ARM64 if the arm64 library is there, else
        // <data>/PlugIns; anything else -> <data>/Plugins/x86_64.
        private static string NativeLibraryDir()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXEditor:
                    return Path.Combine(Application.dataPath, "Plugins", "macOS");
                case RuntimePlatform.OSXPlayer:
                    var playIns = Path.Combine(Application.dataPath, "PlugIns");
                    var arm = Path.Combine(playIns, "ARM64");
                    return File.Exists(Path.Combine(arm, "ClearScriptV8.osx-arm64.dylib"))
                        ? arm : playIns;
                default:
                    return Path.Combine(Application.dataPath, "Plugins", "x86_64");
            }
        }

        public void Execute(string code, string documentName) =>
            _engine.Execute(new DocumentInfo(documentName), code);

        /// <summary>
        /// Results that are not strings come back as null rather than being converted.
        /// </summary>
        public string EvalString(string expression) => _engine.Evaluate(expression) as string;

        /// <summary>
        /// A null result converts to 0; a string result is parsed with invariant culture, so "1.5"
        /// reads the same under any system locale.
        /// </summary>
        public double EvalNumber(string expression) =>
            Convert.ToDouble(_engine.Evaluate(expression), CultureInfo.InvariantCulture);

        // Returns the bytes of a typed array result, or null for anything else.
        public byte[] EvalBytes(string expression)
            => _engine.Evaluate(expression) is IArrayBufferView view ? view.GetBytes() : null;

        public string HeapInfo()
        {
            var info = _engine.GetRuntimeHeapInfo();
            // Sizes are in bytes; 52428800 used bytes prints as 50.0 MB.
            const double mb = 1024.0 * 1024.0;
            return string.Format(CultureInfo.InvariantCulture,
                "V8 heap used {0:F1} MB of {1:F1} MB, external {2:F1} MB",
                info.UsedHeapSize / mb, info.TotalHeapSize / mb, info.TotalExternalSize / mb);
        }

        /// <summary>
        /// True asks for an exhaustive collection.
        /// </summary>
        public void CollectGarbage() => _engine.CollectGarbage(true);

        public void Dispose() => _engine.Dispose();

        public sealed class Host
        {
            public void log(string level, string text)
            {
                // Any other level, including null, is logged as plain info.
                if (level == "error") Debug.LogError("[rules] " + text);
                else if (level == "warn") Debug.LogWarning("[rules] " + text);
                else Debug.Log("[rules] " + text);
            }
        }
    }
}
