using System;

namespace Perimeter.Client.Hud
{
    /// <summary>One redraw's worth of coupled values. The writer on the redraw path owns the commit; markup reads
    /// the properties, and <see cref="Version"/> is what the UI diff keys on.
    /// </summary>
    public sealed class HudSlice<T> where T : class, IHudSliceData<T>, new()
    {
        /// <summary>
        /// The instance never changes, so readers may hold it. Each commit copies into it.
        /// </summary>
        public readonly T Value = new T();

        /// <summary>Bumped once per <see cref="HudStore"/> commit that included this slice's bit.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Copies the draft in, then bumps Version. The draft stays with the writer.
        /// </summary>
        internal void Commit(T draft)
        {
            Value.CopyFrom(draft);
            Version += 1;
        }
    }

    /// <summary>The read side of the HUD data model: one slice per coupled HUD group, each committed whole so a
    /// reader never sees values from mixed tick generations. <see cref="Committed"/> reports the mask of the
    /// slices each commit touched.
    /// </summary>
    public sealed class HudStore
    {
        /// <summary>
        /// The slice constants are distinct bits, so one commit mask can OR several slices
        /// together.
        /// </summary>
        public const int SliceResources = 1;
        public const int SliceWave = 2;
        public const int SliceHq = 4;
        public const int SliceLocal = 8;
        public const int SliceStatus = 16;
        public const int SliceIntel = 32;
        public const int SliceSelection = 64;
        public const int SliceDebug = 128;
        public const int SliceTeam = 256;
        public const int SliceNotice = 512;
        public const int SliceTutorial = 1024;

        public readonly HudSlice<ResourceSlice> Resources = new HudSlice<ResourceSlice>();
        public readonly HudSlice<WaveSlice> Wave = new HudSlice<WaveSlice>();
        public readonly HudSlice<HqSlice> Hq = new HudSlice<HqSlice>();
        public readonly HudSlice<LocalSlice> Local = new HudSlice<LocalSlice>();
        public readonly HudSlice<TeamSlice> Team = new HudSlice<TeamSlice>();
        public readonly HudSlice<StatusSlice> Status = new HudSlice<StatusSlice>();
        public readonly HudSlice<IntelSlice> Intel = new HudSlice<IntelSlice>();
        public readonly HudSlice<NoticeSlice> Notice = new HudSlice<NoticeSlice>();
        public readonly HudSlice<SelectionSlice> Selection = new HudSlice<SelectionSlice>();
        public readonly HudSlice<DebugSlice> Debug = new HudSlice<DebugSlice>();
        public readonly HudSlice<TutorialSlice> Tutorial = new HudSlice<TutorialSlice>();

        public int CommitCount { get; private set; }
        public int LastCommitMask { get; private set; }

        public event Action<int> Committed;

        /// <summary>
        /// The count and mask are recorded before Committed is raised, so handlers already see this
        /// commit.
        /// </summary>
        internal void NoteCommit(int mask)
        {
            CommitCount++;
            LastCommitMask = mask;
            Committed?.Invoke(mask);
        }
    }
}
