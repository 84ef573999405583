namespace Perimeter.Client.Shell
{
    // <summary>Display-ready update state for the updater's panel. Plain data with no Unity types — mapping
    // <see cref="UpdatePhase"/> onto words and a mark belongs to the panel; an unpopulated view (the default) draws nothing,
    // so the panel is inert wherever no updater task has run.</summary>
    public sealed class UpdateView
    {
        public UpdatePhase Phase;
        public int Build;
        public float Progress;
        /// <summary>
        /// Empty, not null, when there is no error to show.
        /// </summary>
        public string Error = "";
    }
}
