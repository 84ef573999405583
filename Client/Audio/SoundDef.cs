using Perimeter.Sim;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// One sound's policy: files are clip names, all of them variants of the same sound.
    /// Bus and layer travel with the def because they are policy shared by every variant.
    /// </summary>
    public sealed class SoundDef
    {
        public readonly string Id;
        public readonly string[] Files;
        public readonly AudioBus Bus;
        public readonly float Gain;
        public readonly double CooldownMs; // per-sound gap; 0 = uncapped
        public readonly int MaxVoices;     // 0 = uncapped
        public readonly bool Positional;
        public readonly float Pitch; // playback rate (1 = unchanged)
        public readonly string Layer; // mix layer
        /// <summary>
        /// Every argument is stored exactly as passed, with no range check, so a gain, pitch or
        /// cooldown of any value, including negative, is kept.
        /// </summary>
        public SoundDef(string id, string[] files, AudioBus bus, float gain,
            double cooldownMs, int maxVoices, bool positional = true, float pitch = 1f, string layer = null)
        {
            Id = id; Files = files; Bus = bus; Gain = gain;
            CooldownMs = cooldownMs; MaxVoices = maxVoices; Positional = positional;
            Pitch = pitch; Layer = layer;
        }
    }
}
