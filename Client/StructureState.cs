namespace Perimeter.Client
{
    /// <summary>
    /// An entity's state code, as the sim writes it (SimConstants.ENTITY_STATE_*): a planned
    /// structure shows as a ghost, and an upgrading one is being refitted.
    /// </summary>
    public enum StructureState
    {
        Normal = 0,
        OutOfAmmo = 1,
        UnderConstruction = 2,
        Ghost = 3,
        Refit = 4,
    }
}
