/*
 * Stage strings are matched by value against All, and the order of All fixes each stage's index in
 * FrameSystems.StageMs and in the timings EndOfFrame reports. That order differs from the order in
 * which the constants are declared.
 */
namespace Perimeter.Client
{
    /// <summary>Stage names the frame timings are grouped by.</summary>
    public static class FrameStage
    {
        public const string Interp = "interp";
        public const string Aims = "aims";
        public const string Rigs = "rigs";
        public const string Effects = "effects";
        public const string Belts = "belts";
        public const string Fog = "fog";
        public const string Overlays = "overlays";
        public const string Uploads = "uploads";
        public const string Input = "input";
        public const string Game = "game";
        public const string Hud = "hud";
        public const string Audio = "audio";

        /// <summary>
        /// Adding a stage here also enlarges StageMs, which is sized from the length of All.
        /// </summary>
        public static readonly string[] All =
        {
            Interp, Fog, Aims, Rigs, Effects, Belts, Overlays, Uploads, Input, Game, Hud, Audio
        };
    }
}
