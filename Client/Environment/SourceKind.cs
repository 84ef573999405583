/*
 * Kinds of sight source that decide how VisionMirror places or drops each one.
 */
namespace Perimeter.Client.Environment
{
    public enum SourceKind : byte
    {
        Structure = 0,
        Unit = 1,
        Enemy = 2,
        Corpse = 3,
    }
}
