/*
 * Hosts the dynamic music engine, MusicSynth, as a stereo Unity audio generator.
 * MusicGenerator.CreateInstance presets the synth's starting intensity, seed and menu flag, then
 * allocates a MusicRealtime with a MusicControl. On the control side, Configure allocates the
 * synth's working memory for the output sample rate and calls Synth.Init with it; Dispose frees
 * that memory. SetLevel and PlayStinger send MusicLevel and MusicStingerMessage messages, which
 * MusicControl.OnMessage passes through the pipe. MusicRealtime.Update writes them into the synth,
 * and Process pulls one stereo frame per sample from it.
 */
using Perimeter.Audio.Dsp;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Audio;
using Unity.IntegerTime;
using GeneratorInst = UnityEngine.Audio.GeneratorInstance;

namespace Perimeter.Client.Audio
{
    /// <summary>Control-thread message: music intensity (0..1), duck amount and boss flag.</summary>
    public readonly struct MusicLevel
    {
        public readonly float Intensity;
        public readonly float Duck;
        public readonly int Boss;

        /// <summary>
        /// Boss travels as 1 or 0 and is turned back into a bool with != 0 in MusicRealtime.Update.
        /// </summary>
        public MusicLevel(float intensity, float duck = 0f, bool boss = false)
        {
            Intensity = intensity;
            Duck = duck;
            Boss = boss ? 1 : 0;
        }
    }

    /// <summary>Control-thread message: queue a stinger of the given kind.</summary>
    public readonly struct MusicStingerMessage
    {
        public readonly int Kind;
        public MusicStingerMessage(int kind) { Kind = kind; }
    }

    /// <summary>
    /// Realtime half: runs the music engine (<see cref="MusicSynth"/>).
    /// </summary>
    [BurstCompile]
    public struct MusicRealtime : GeneratorInst.IRealtime, GeneratorInst.ICapabilities
    {
        public const float Bpm = 126f;
        public const int StepsPerBar = 16;
        public const int BarsPerLoop = 8;
        public const int LowE = 40;

        internal MusicSynth Synth;
        /// <summary>
        /// Points to the block MusicControl allocates in Configure and frees in Dispose. While it
        /// is null, Process writes silence instead of calling the synth.
        /// </summary>
        internal unsafe float* Memory;

        public bool isFinite => false;
        public bool isRealtime => false;
        public DiscreteTime? length => null;

        /// <summary>
        /// A MusicLevel replaces all three synth targets at once. A stinger goes into the single
        /// PendingStinger slot, so when two stinger messages are drained in the same call, only the
        /// later kind survives.
        /// </summary>
        public void Update(ProcessorInstance.UpdatedDataContext context, ProcessorInstance.Pipe pipe)
        {
            MusicLevel level = default;
            MusicStingerMessage stinger = default;
            foreach (var element in pipe.GetAvailableData(context))
            {
                if (element.TryGetData<MusicLevel>(ref level))
                {
                    Synth.TargetIntensity = level.Intensity;
                    Synth.TargetDuck = level.Duck;
                    Synth.Boss = level.Boss != 0;
                }
                else if (element.TryGetData<MusicStingerMessage>(ref stinger))
                {
                    Synth.PendingStinger = stinger.Kind;
                }
            }
        }

        public unsafe GeneratorInst.Result Process(in RealtimeContext context, ProcessorInstance.Pipe pipe,
            ChannelBuffer buffer, GeneratorInst.Arguments args)
        {
            int ch = buffer.channelCount;
            // Keeps the synth from running before Configure has allocated its memory.
            bool ready = Memory != null;
            for (int n = 0; n < buffer.frameCount; n++)
            {
                float l = 0f, r = 0f;
                if (ready) Synth.Next(ref l, ref r);
                if (ch == 1)
                {
                    // Mono output averages the two sides: l = 0.4 and r = 0.2 write 0.3.
                    buffer[0, n] = 0.5f * (l + r);
                }
                else
                {
                    buffer[0, n] = l;
                    buffer[1, n] = r;
                    // Channels beyond the first two are zeroed so no stale data is left in them.
                    for (int c = 2; c < ch; c++) buffer[c, n] = 0f;
                }
            }
            return (GeneratorInst.Result)buffer.frameCount;
        }
    }

    /// <summary>
    /// Control half: owns the realtime DSP memory (sized for the sample rate at configure time)
    /// and forwards messages to the realtime half.
    /// </summary>
    public struct MusicControl : GeneratorInst.IControl<MusicRealtime>
    {
        public unsafe void Dispose(ControlContext context, ref MusicRealtime realtime)
        {
            // Returns early when nothing is allocated, so Dispose can run before Configure, or
            // twice.
            if (realtime.Memory == null) return;
            UnsafeUtility.Free(realtime.Memory, Allocator.Persistent);
            realtime.Memory = null;
        }

        public void Update(ControlContext context, ProcessorInstance.Pipe pipe) { }

        public ProcessorInstance.Response OnMessage(ControlContext context, ProcessorInstance.Pipe pipe,
            ProcessorInstance.Message message)
        {
            if (message.Is<MusicLevel>())
            {
                pipe.SendData(context, ref message.Get<MusicLevel>());
                return ProcessorInstance.Response.Handled;
            }
            if (message.Is<MusicStingerMessage>())
            {
                pipe.SendData(context, ref message.Get<MusicStingerMessage>());
                return ProcessorInstance.Response.Handled;
            }
            return ProcessorInstance.Response.Unhandled;
        }

        public unsafe void Configure(ControlContext context, ref MusicRealtime realtime,
            in AudioFormat format, out GeneratorInst.Setup setup, ref GeneratorInst.Properties properties)
        {
            // Freeing the old block before the new allocation keeps a repeated Configure from
            // leaking it.
            if (realtime.Memory != null) UnsafeUtility.Free(realtime.Memory, Allocator.Persistent);
            // Sample rate can change between configures: reallocate to the size the synth needs
            // for it, and point the synth at it.
            long floats = MusicSynth.MemoryFloats(format.sampleRate);
            // The byte size is the float count times 4, with 16-byte alignment; if MemoryFloats
            // returned 1000, this would allocate 4000 bytes.
            realtime.Memory = (float*)UnsafeUtility.Malloc(floats * 4, 16, Allocator.Persistent);

            // Init has to come after the allocation because it receives the new pointer and the
            // rate.
            realtime.Synth.Init(realtime.Memory, format.sampleRate);

            // Stereo output.
            setup = new GeneratorInst.Setup(AudioSpeakerMode.Stereo, format.sampleRate);
        }
    }

    /// <summary>Generator component for the dynamic music.</summary>
    public sealed class MusicGenerator : MonoBehaviour, IAudioGenerator
    {
        public float StartIntensity = 0.08f;
        public uint Seed;
        public bool Menu;

        public bool isFinite => false;
        public bool isRealtime => false;
        public DiscreteTime? length => null;

        public GeneratorInst CreateInstance(ControlContext context, AudioFormat? nestedConfiguration,
            ProcessorInstance.CreationParameters creationParameters)
        {
            // The nested initializer sets fields of the Synth value inside realtime, so these
            // presets are in place before Configure calls Init.
            var realtime = new MusicRealtime
            {
                Synth =
                {
                    TargetIntensity = StartIntensity,
                    Seed = Seed,
                    Menu = Menu,
                },
            };
            var control = new MusicControl();
            return context.AllocateGenerator<MusicRealtime, MusicControl>(
                ref realtime, ref control, nestedConfiguration, ref creationParameters);
        }

        /// <summary>Control-thread: queue a stinger.</summary>
        public static bool PlayStinger(AudioSource source, MusicStinger stinger)
        {
            // Returns false without queuing anything when the source has no live generator
            // instance.
            if (!ControlContext.builtIn.Exists(source.generatorInstance))
                return false;
            // The MusicStinger value is sent as its int and reaches Synth.PendingStinger
            // unchanged.
            var message = new MusicStingerMessage((int)stinger);
            ControlContext.builtIn.SendMessage(source.generatorInstance, ref message);
            return true;
        }

        /// <summary>Control-thread: drive the music's intensity, ducking and boss mode.</summary>
        public static bool SetLevel(AudioSource source, float intensity, float duck, bool boss)
        {
            if (!ControlContext.builtIn.Exists(source.generatorInstance))
                return false;
            var level = new MusicLevel(intensity, duck, boss);
            ControlContext.builtIn.SendMessage(source.generatorInstance, ref level);
            return true;
        }
    }
}
