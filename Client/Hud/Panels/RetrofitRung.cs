namespace Perimeter.Client.Hud.Panels
{
    /// <summary>One rung's ownership state as the outcome shows it.</summary>
    public enum RetrofitRungState { Done, Current, Installing, Next, Locked }

    /// <summary>
    /// Short flags a cost part the shown Count is not yet covered for.
    /// </summary>
    public struct RetrofitCostPart
    {
        public int Item;
        public int Count;
        public bool Short;
    }
}
