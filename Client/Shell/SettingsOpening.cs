namespace Perimeter.Client.Shell
{
    /// <summary>
    /// How the next settings dialog opens: set by whoever opens it, read and cleared by the dialog
    /// when it makes its draft.
    /// </summary>
    public static class SettingsOpening
    {
        /// <summary>Open on the Controls tab instead of the first one.</summary>
        public static bool Controls;
    }
}
