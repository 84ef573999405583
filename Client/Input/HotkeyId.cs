/*
 * Lists the bindable actions; a HotkeyEvent names one of these in its Id field.
 */
namespace Perimeter.Client.Input
{
    // Bindable actions.
    public enum HotkeyId
    {
        EnterChat,
        ControlGroup,
        BuildCategory,
        Escape,
        StatusLine,
        Upgrades,
        PowerOverlay,
        Demolish,
        Rotate,
        CycleGroup,
        Command,
        IdleEngineer,
        SelectArmy,
    }
}
