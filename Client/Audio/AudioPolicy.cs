using System;

namespace Perimeter.Client.Audio
{
    /// <summary>Distance attenuation, pitch jitter and level rules.</summary>
    public static class AudioPolicy
    {
        /// <summary>
        /// In tiles: full gain inside 9, silent from 60.
        /// </summary>
        public const float AttenuationNearTiles = 9f;
        public const float AttenuationFarTiles = 60f;
        public const float AttenuationCurve = 2f;

        /// <summary>Square root, so twenty of one sound is not twenty times as loud.</summary>
        public const float StackExponent = 0.5f;

        /// <summary>Per-event pitch jitter, so a hundred shots do not phase together.</summary>
        public const float PitchJitter = 0.05f;

        /// <summary>Zoom damping adds nothing at or inside the default view height.</summary>
        public const float ZoomNearViewHeight = 40f;

        /// <summary>Maximum zoom-out depth, reached at the client zoom out ceiling.</summary>
        public const float ZoomFarViewHeight = 150f;

        /// <summary>Gain trough at full zoom damping.</summary>
        public const float ZoomFarGain = 0.3f;

        /// <summary>Filter cutoff with no damping.</summary>
        public const float ZoomOpenCutoffHz = 22000f;

        /// <summary>Filter cutoff at full zoom damping.</summary>
        public const float ZoomFarCutoffHz = 2500f;

        /// <summary>Music at full volume plays at this fraction of its bus.</summary>
        public const float MusicHeadroom = 0.5f;

        /// <summary>Smallest change worth pushing to the generator: one percent of an intensity step.</summary>
        public const float MusicResendStep = 0.01f;

        /// <summary>Seconds for the music to go out or come back when the wanted scene flips, so
        /// starting a match does not cut off the menu cue mid-bar.</summary>
        public const float MusicSwitchSeconds = 0.5f;

        /// <summary>Final seconds of the countdown that fire a tick, matching CountdownAudio.</summary>
        public const int CountdownTicks = 5;

        /// <summary>How often the attack alert re-reads the plan, in seconds. SnapshotMirror
        /// refills at 5 Hz, so a 0.2 s scan can see each new tick and nothing more often.</summary>
        public const float AlertScanSeconds = 0.2f;

        /// <summary>Structures dropping under this fitted power fire a brownout.</summary>
        public const int BrownoutStructures = 3;

        /// <summary>How long the brownout stays live, and so long before it can fire again.</summary>
        public const float BrownoutHoldSeconds = 2f;

        /// <summary>HQ health at or under this fraction of its maximum is an emergency.</summary>
        public const float HqHitPoints = 0.5f;

        /// <summary>Intensity while the main menu plays: an ambient bed, not the match's build-up.</summary>
        public const float MenuMusicIntensity = 0.1f;

        /// <summary>Heard-gain total where the music starts ducking. The loudness limiter only asks
        /// for a cut from 0.9 up, so the bed has already eased the first of it off by then.</summary>
        public const float MusicDuckStart = 0.15f;

        /// <summary>Heard-gain total where the bed sits at its deepest.</summary>
        public const float MusicDuckFull = 0.8f;

        /// <summary>Smallest duck movement worth resending, so a 50-tick recompute does not flood
        /// the audio thread with writes nobody can tell apart.</summary>
        public const float MusicDuckResendStep = 0.02f;

        /// <summary>Heard-gain total the loudness budget allows to stay at full.</summary>
        public const float LoudnessBudget = 0.9f;

        /// <summary>Cut grows slower than the sum, because extra sources are uncorrelated and
        /// only reinforce each other by the square root.</summary>
        public const float LoudnessExponent = 0.7f;

        /// <summary>How fast the cut takes hold, and how fast it lets go.</summary>
        public const float LoudnessAttackSeconds = 0.05f;

        public const float LoudnessReleaseSeconds = 0.6f;

        /// <summary>0 = fully open, 1 = fully muffled, for the current view height.</summary>
        public static float ZoomDamping(float viewHeight)
        {
            // Log scale, so each doubling of height adds the same damping: 80 gives ln 2 / ln 3.75
            // ≈ 0.52. NaN reads as fully open.
            if (float.IsNaN(viewHeight) || viewHeight <= ZoomNearViewHeight) return 0f;
            if (viewHeight >= ZoomFarViewHeight) return 1f;
            return (float)(System.Math.Log(viewHeight / ZoomNearViewHeight)
                           / System.Math.Log(ZoomFarViewHeight / ZoomNearViewHeight));
        }

        /// <summary>
        /// Linear from 1 at damping 0 to 0.3 at damping 1; 0.52 gives about 0.64.
        /// </summary>
        public static float ZoomGain(float damping) => 1f + (ZoomFarGain - 1f) * damping;

        /// <summary>
        /// Geometric between 22000 and 2500 Hz, so equal damping steps move the cutoff by equal
        /// ratios: 0.5 gives about 7400 Hz.
        /// </summary>
        public static float ZoomCutoffHz(float damping) =>
            ZoomOpenCutoffHz * (float)System.Math.Pow(ZoomFarCutoffHz / ZoomOpenCutoffHz, damping);

        /// <summary>One frame of the music's easing toward the wanted scene. Fading completes at 0
        /// before the source is stopped and swapped, so a switch is inaudible both times.</summary>
        public static float MusicFadeStep(float fade, bool switching, float dt)
        {
            // A zero, negative or NaN step leaves the fade as it is. The fade moves 2 per second,
            // so a full fade takes 0.5 s, about 30 frames at 60 fps.
            if (dt <= 0f || float.IsNaN(dt)) return fade;
            float step = dt / MusicSwitchSeconds;
            float next = switching ? fade - step : fade + step;
            return Math.Min(1f, Math.Max(0f, next));
        }

        /// <summary>How far the heard SFX has pushed the bed down, 0..1. Zero through the gentle
        /// part that the loudness limiter is already taking away, and a smooth curve after.</summary>
        public static float MusicDuck(float heardGainSum)
        {
            // Smoothstep between 0.15 and 0.8: a total of 0.475 sits halfway and gives 0.5. NaN
            // means no duck.
            if (float.IsNaN(heardGainSum) || heardGainSum <= MusicDuckStart) return 0f;
            if (heardGainSum >= MusicDuckFull) return 1f;
            float t = (heardGainSum - MusicDuckStart) / (MusicDuckFull - MusicDuckStart);
            return t * t * (3f - 2f * t);
        }

        /// <summary>How much of the SFX bus to keep once its gain total passes the budget. The
        /// limiter only ever takes level away, because giving the loudest cues back would need
        /// the headroom that the quiet ones already rely on.</summary>
        public static float LoudnessGain(float gainSum)
        {
            if (float.IsNaN(gainSum) || gainSum <= LoudnessBudget) return 1f;
            // A total of 1.8 against the 0.9 budget keeps 0.5^0.7 ≈ 0.62; the result is never
            // above 1.
            return (float)System.Math.Pow(LoudnessBudget / gainSum, LoudnessExponent);
        }

        /// <summary>One frame of easing toward the wanted gain. Attack is fast so a burst is
        /// under control at once; release is slow enough that the cut does not pump.</summary>
        public static float LoudnessStep(float current, float target, float dt)
        {
            if (dt <= 0f) return current;
            // The step depends on dt, so frame rate does not change the timing: at 60 fps attack
            // closes about 28 percent of the gap per frame, release about 2.7 percent.
            float seconds = target < current ? LoudnessAttackSeconds : LoudnessReleaseSeconds;
            float k = 1f - (float)System.Math.Exp(-dt / seconds);
            return current + (target - current) * k;
        }

        /// <summary>Gain for the n-th voice already playing of one cue: the nth is played at
        /// level^-exponent of its original.</summary>
        public static float StackGain(int liveSameTrigger, float exponent = StackExponent)
        {
            // One voice already live gives 2^-0.5 ≈ 0.71, three give 4^-0.5 = 0.5; zero or
            // negative counts give full gain.
            if (liveSameTrigger <= 0) return 1f;
            return (float)System.Math.Pow(liveSameTrigger + 1, -exponent);
        }

        /// <summary>
        /// Inside <paramref name="near"/> the source is at full gain, at
        /// <paramref name="far"/> it is silent, and on the curve between.
        /// </summary>
        public static float AttenuationAt(
            float distanceTiles,
            float near = AttenuationNearTiles,
            float far = AttenuationFarTiles,
            float curve = AttenuationCurve)
        {
            // NaN and infinite distances play at full gain. At 34.5 tiles t is 0.5, which the
            // square curve makes 0.25.
            if (float.IsNaN(distanceTiles) || float.IsInfinity(distanceTiles) || distanceTiles <= near) return 1f;
            if (distanceTiles >= far) return 0f;
            float t = (far - distanceTiles) / (far - near);
            return (float)System.Math.Pow(t, curve);
        }

        /// <summary>
        /// Pitch as a ratio around 1. <paramref name="random01"/> is a value in [0, 1)
        /// the caller owns: production passes its RNG, measurement passes a sweep.
        /// </summary>
        public static float PitchFor(double random01, float spread = PitchJitter)
        {
            // Maps [0, 1) onto [0.95, 1.05): 0 gives 0.95, 0.5 gives exactly 1.
            return 1f + (float)(random01 * 2.0 - 1.0) * spread;
        }

        /// <summary>
        /// Per-bus voice cap, indexed by AudioBus. Music is not a voice.
        /// </summary>
        public static readonly int[] BusVoiceCap = { 16, 4 };

        /// <summary>
        /// How much of any row's own gain each bus can reach at once. The SFX ceiling is the
        /// headroom the limiter works inside: its loudest single cue has to land on the 0.9
        /// budget, which this sets at 0.4, and the loop beds add 0.21 on top of that total.
        /// </summary>
        public static readonly float[] BusHeadroom = { 0.45f, 0.6f };

        /// <summary>Fader position to linear gain, clamped; above 100 is not amplification.</summary>
        public static float LevelToGain(int level) => Math.Min(1f, Math.Max(0f, level / 100f));
    }
}
