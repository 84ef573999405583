/*
 * Holds the plain data the music code exchanges: the match snapshot MusicIntensity reads for
 * targets and stingers, the stinger kinds it returns, a sink taking positioned contributions per
 * loop id, and an admission record.
 */
namespace Perimeter.Client.Audio {
    public interface ILoopSink {
        void LoopAdd(int loop, float x, float y, float strength);
        void LoopClear(int loop);
        void LoopCommit(int loop);
    }

    public struct MusicInput {
        public string Phase;
        public int WaveNumber;
        public int SubWaveIndex;
        public int SubWaveCount;
        public int EnemiesAlive;
        public float SecondsUntilWave;
        public bool Defeated;
        public string Outcome;
        public bool BossActive;
    }

    public enum MusicStinger {
        None,
        WaveStart,
        WaveCleared,
        Victory,
        Defeat,
        Boss,
    }

    public struct Admission {
        public int Id;
        public int StolenA;
        public int StolenB;
        public float StackGain;
    }
}
