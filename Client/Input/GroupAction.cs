namespace Perimeter.Client.Input
{
    /// <summary>How a slot key relates to the current selection.</summary>
    public enum GroupAction
    {
        /// <summary>Plain press: take the control group.</summary>
        Recall,
        /// <summary>Ctrl+N: bind the selection to the group.</summary>
        Replace,
        /// <summary>Shift+N: bind the selection, keeping what was already there.</summary>
        Add,
    }
}
