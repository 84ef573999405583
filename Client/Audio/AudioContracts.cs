/*
 * Declares how audio code reads the game world (entities by index or by id, charge, visibility,
 * health) and how it plays cues, either flat or at a world position after a range check.
 */
namespace Perimeter.Client.Audio {
    public enum AudioBus {
        Sfx,
        Ui,
    }

    public interface IAudioWorld {
        int Count {
            get;
        }

        void At(int index, out int id, out EntityKind kind, out int type, out float x, out float y);
        bool TryGet(int id, out EntityKind kind, out int type, out float x, out float y);
        bool TryGetCharge(int id, out float charge, out int weaponTarget);
        bool Visible(float x, float y);
        int NeedOf(int id);
        bool TryGetHp(int id, out float hp);
    }

    public interface ICueSink {
        bool InRange(float x, float y);
        void PlayFlat(int cue);
        void Play(int cue, float x, float y);
    }
}
