/*
 * Synthesizes an endless mono beam hum for Unity's audio generator API.
 * BeamLoopGenerator.CreateInstance seeds a BeamLoopRealtime with the component's BaseHz and Hiss
 * and allocates it together with a BeamLoopControl, whose Configure then stores the output sample
 * rate in the realtime half. At play time SetLevel sends a BeamLoopLevel message from the control
 * thread. BeamLoopControl.OnMessage forwards it through the pipe, BeamLoopRealtime.Update copies
 * it into TargetGain and TargetIntensity, and Process glides the current values toward those
 * targets one sample at a time while rendering.
 */
using Unity.Burst;
using UnityEngine;
using UnityEngine.Audio;
using Unity.IntegerTime;
using GeneratorInst = UnityEngine.Audio.GeneratorInstance;

namespace Perimeter.Client.Audio
{
    /// <summary>Control-thread message: beam output gain (0..1) and charge intensity (0..1).</summary>
    public readonly struct BeamLoopLevel
    {
        public readonly float Gain;
        public readonly float Intensity;
        public BeamLoopLevel(float gain, float intensity) { Gain = gain; Intensity = intensity; }
    }

    /// <summary>
    /// Realtime half: two slightly detuned saws low-passed into a body, plus high-passed hiss
    /// that grows with intensity, under a light tremolo. Gain and intensity are smoothed over
    /// 30 ms so level changes do not step audibly.
    /// </summary>
    [BurstCompile]
    public struct BeamLoopRealtime : GeneratorInst.IRealtime, GeneratorInst.ICapabilities
    {
        const float TwoPi = 6.2831855f;

        // Fallbacks when no base pitch or hiss amount is set.
        const float DefaultBaseHz = 110f;
        /// <summary>
        /// BaseHz and Hiss values of zero or less count as unset, so a Hiss of 0 renders with 0.16
        /// rather than without hiss; the component's own default of 0.08 is positive and passes
        /// through unchanged.
        /// </summary>
        const float DefaultHiss = 0.16f;

        /// <summary>
        /// The second saw runs this factor faster: at 110 Hz it sits at 110.77 Hz, so the pair
        /// beats about 0.77 times a second.
        /// </summary>
        const float Detune = 1.007f;
        const float WobbleHz = 7f;
        const float SmoothSeconds = 0.03f;

        /// <summary>
        /// Phases and filter memories persist across Process calls so the waveform stays continuous
        /// between buffers. Each phase wraps back into [0, 1) with a single subtraction, which
        /// holds while the frequency stays below the sample rate.
        /// </summary>
        float _phaseA, _phaseB, _phaseWobble;
        float _noiseLow, _hissLow, _toneLow;
        float _gain, _intensity;
        uint _rng;

        internal float BaseHz;
        internal float Hiss;
        internal float TargetGain;
        internal float TargetIntensity;
        internal float SampleRate;

        public bool isFinite => false;
        public bool isRealtime => false;
        public DiscreteTime? length => null;

        /// <summary>
        /// Drains every message queued since the last call. Each one overwrites both targets, so
        /// only the last of several in a batch takes effect.
        /// </summary>
        public void Update(ProcessorInstance.UpdatedDataContext context, ProcessorInstance.Pipe pipe)
        {
            BeamLoopLevel level = default;
            foreach (var element in pipe.GetAvailableData(context))
            {
                if (element.TryGetData<BeamLoopLevel>(ref level))
                {
                    TargetGain = level.Gain;
                    TargetIntensity = level.Intensity;
                }
            }
        }

        public GeneratorInst.Result Process(in RealtimeContext context, ProcessorInstance.Pipe pipe,
            ChannelBuffer buffer, GeneratorInst.Arguments args)
        {
            // An xorshift state of zero would stay zero forever and give constant noise, so a zero
            // state is replaced by a fixed nonzero seed on the first Process call.
            if (_rng == 0) _rng = 0x9E3779B9u;
            float sr = SampleRate > 0f ? SampleRate : 48000f;
            // One-pole slew coefficient: at 48000 Hz it is 1/1440, so gain and intensity close
            // about 63 percent of the gap to their targets every 1440 samples, which is 30 ms.
            float slew = 1f / (SmoothSeconds * sr);
            float baseHz = BaseHz > 0f ? BaseHz : DefaultBaseHz;
            float hissAmt = Hiss > 0f ? Hiss : DefaultHiss;

            for (int n = 0; n < buffer.frameCount; n++)
            {
                _gain += (TargetGain - _gain) * slew;
                _intensity += (TargetIntensity - _intensity) * slew;
                // Intensity raises the pitch by up to half: with the default 110 Hz, 0 gives 110
                // Hz and 1 gives 165 Hz.
                float hz = baseHz * (1f + 0.5f * _intensity);

                _phaseA += hz / sr;
                if (_phaseA >= 1f) _phaseA -= 1f;
                _phaseB += hz * Detune / sr;
                if (_phaseB >= 1f) _phaseB -= 1f;
                _phaseWobble += WobbleHz / sr;
                if (_phaseWobble >= 1f) _phaseWobble -= 1f;

                float saw = (2f * _phaseA - 1f) + (2f * _phaseB - 1f);
                // The low-pass coefficient runs from 0.04 at zero intensity to 0.29 at full, so
                // the body brightens as intensity rises. The two saws each span -1..1, so their
                // sum spans -2..2 before filtering.
                float lp = 0.04f + 0.25f * _intensity;
                _toneLow += (saw - _toneLow) * lp;

                _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
                // Dividing the 32-bit state by 2^31 gives 0 up to just under 2, and subtracting 1
                // centres the noise on -1..1.
                float white = (_rng / 2147483648f) - 1f;
                _noiseLow += (white - _noiseLow) * 0.20f;
                // Subtracting its own low-passed copy leaves only the upper band of the white
                // noise; the 0.6 smoothing then takes the edge off the very top.
                _hissLow += ((white - _noiseLow) - _hissLow) * 0.6f;     // high-passed hiss

                // tremolo
                float trem = 1f - 0.15f * (0.5f + 0.5f * Mathf.Sin(_phaseWobble * TwoPi));

                // Hiss scales from 0.3 to 1.3 times hissAmt with intensity, and the tremolo dips
                // the whole mix between 1 and 0.85 seven times a second. Smoothed gain is applied
                // last, so a zero target fades out over the smoothing time instead of cutting off.
                float s = (0.35f * _toneLow + hissAmt * (0.3f + _intensity) * _hissLow) * trem * _gain;
                // The one mono sample is copied to every channel of the buffer, whatever the
                // channel count.
                for (int ch = 0; ch < buffer.channelCount; ch++) buffer[ch, n] = s;
            }
            return (GeneratorInst.Result)buffer.frameCount;
        }
    }

    /// <summary>Control half: forwards level messages to the realtime instance, no DSP memory.</summary>
    public struct BeamLoopControl : GeneratorInst.IControl<BeamLoopRealtime>
    {
        public void Dispose(ControlContext context, ref BeamLoopRealtime realtime) { }
        public void Update(ControlContext context, ProcessorInstance.Pipe pipe) { }

        public ProcessorInstance.Response OnMessage(ControlContext context, ProcessorInstance.Pipe pipe,
            ProcessorInstance.Message message)
        {
            if (message.Is<BeamLoopLevel>())
            {
                pipe.SendData(context, ref message.Get<BeamLoopLevel>());
                return ProcessorInstance.Response.Handled;
            }
            return ProcessorInstance.Response.Unhandled;
        }

        public void Configure(ControlContext context, ref BeamLoopRealtime realtime,
            in AudioFormat format, out GeneratorInst.Setup setup, ref GeneratorInst.Properties properties)
        {
            // Process falls back to 48000 Hz until this assignment gives it the real rate.
            realtime.SampleRate = format.sampleRate;
            setup = new GeneratorInst.Setup(AudioSpeakerMode.Mono, format.sampleRate);
        }
    }

    /// <summary>Generator component for the beam loop.</summary>
    public sealed class BeamLoopGenerator : MonoBehaviour, IAudioGenerator
    {
        public float BaseHz = 110f;
        public float Hiss = 0.08f;

        public bool isFinite => false;
        public bool isRealtime => false;
        public Unity.IntegerTime.DiscreteTime? length => null;

        public GeneratorInst CreateInstance(ControlContext context, AudioFormat? nestedConfiguration,
            ProcessorInstance.CreationParameters creationParameters)
        {
            // BaseHz and Hiss are read only here at creation. No message type carries them, so
            // changing the component fields later does not retune a running instance.
            var realtime = new BeamLoopRealtime { BaseHz = BaseHz, Hiss = Hiss };
            var control = new BeamLoopControl();
            return context.AllocateGenerator<BeamLoopRealtime, BeamLoopControl>(
                ref realtime, ref control, nestedConfiguration, ref creationParameters);
        }

        /// <summary>Control-thread: drive the beam's gain/intensity.</summary>
        public static bool SetLevel(AudioSource source, float gain, float intensity)
        {
            // Returns false without sending when the source has no live generator instance, so
            // callers can tell the level was dropped.
            if (!ControlContext.builtIn.Exists(source.generatorInstance))
                return false;
            var level = new BeamLoopLevel(gain, intensity);
            ControlContext.builtIn.SendMessage(source.generatorInstance, ref level);
            return true;
        }
    }
}
