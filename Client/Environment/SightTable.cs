/*
 * Holds fixed per-type sight and detection figures in a public array of rows meant to be read by
 * position. It also holds a short list of equipment modules, each with a bay name, an exclusivity
 * flag and a sight value. Static field initializers build both arrays once, and nothing in this
 * file adds, removes or looks up entries afterwards. The Row and Module structs only carry values
 * set in their constructors. The named constants next to them are compile-time values that the
 * table literals do not refer to, since every figure in the tables is written out as a plain
 * number. The class has no lookup method and no bounds check, so each reader indexes Rows or
 * Modules itself.
 */
using System;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Sight and detection data per type id. Reading is O(1) by index.
    /// </summary>
    public static class SightTable
    {
        /// <summary>
        /// A const is copied into any code that uses it when that code is built, so a new value
        /// reaches other assemblies only after they are rebuilt. The row literals write 6 directly
        /// instead of naming this constant, so changing DefaultSight leaves every row that has
        /// Sight 6 as it is, and most rows in Rows carry that 6.
        /// </summary>
        public const int DefaultSight = 6;
        /// <summary>
        /// As with DefaultSight, callers keep whatever value they were built with. No row's Sight
        /// and no module's Sight equals 150, so this figure does not come from either table and
        /// changing it affects neither.
        /// </summary>
        public const int Commander = 150;
        /// <summary>
        /// No numeric field of any row or module holds 22, so this constant and the tables can be
        /// edited independently. Being const, the value is fixed into dependent code at build time.
        /// </summary>
        public const int Radar = 22;

        /// <summary>
        /// Row has no field for any kind of state, so this value and StatePlanned cannot select or
        /// change a table entry on their own. A const value used in a switch case must stay
        /// distinct from the other case labels in that switch, so this value and StatePlanned,
        /// which differ by one, must not be made equal.
        /// </summary>
        public const int StateUnderConstruction = 2;
        /// <summary>
        /// Like the other constants here, 3 is fixed into the code that uses it at build time.
        /// Renumbering it only takes effect in other assemblies after they are recompiled.
        /// </summary>
        public const int StatePlanned = 3;

        // Row layout:  Sight, Detection, DetectionUnpowered, Kind, Tower, Centre[8]
        public static readonly Row[] Rows = new Row[]
        {
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0.5f, 0.5f, 0f, 0f, 0.5f, 0.5f, 0f }),
            new Row(19, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(20, 0, 0, SourceKind.Structure, false, new[] { 0f, 1.5f, 1.5f, 0f, 0f, 1.5f, 1.5f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0.5f, 0.5f, 0f, 0f, 0.5f, 0.5f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(16, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(15, 0, 0, SourceKind.Structure, true, new[] { 0f, 0.5f, 0.5f, 0f, 0f, 0.5f, 0.5f, 0f }),
            new Row(24, 0, 0, SourceKind.Structure, true, new[] { 0.5f, 0f, 0f, 0.5f, 0.5f, 0f, 0f, 0.5f }),
            new Row(3, 40, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 1.5f, 1.5f, 0f, 0f, 1.5f, 1.5f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0f, 0f, 0.5f, 0.5f, 0f, 0f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0f, 0f, 0.5f, 0.5f, 0f, 0f, 0.5f }),
            new Row(23, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 1.5f, 0.5f, 0.5f, 1.5f, 1.5f, 0.5f, 0.5f, 1.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 1.5f, 0f, 0f, 1.5f, 1.5f, 0f, 0f, 1.5f }),
            new Row(25, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(17, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 1.5f, 0f, 0f, 1.5f, 1.5f, 0f, 0f, 1.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f, 1.5f }),
            new Row(24, 0, 0, SourceKind.Structure, true, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(23, 0, 0, SourceKind.Structure, true, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(51, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(1, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 1.5f, 0f, 0f, 1.5f, 1.5f, 0f, 0f, 1.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(23, 0, 0, SourceKind.Structure, true, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(31, 0, 0, SourceKind.Structure, true, new[] { 0f, 0.5f, 0.5f, 0f, 0f, 0.5f, 0.5f, 0f }),
            new Row(39, 0, 0, SourceKind.Structure, true, new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(12, 16, 16, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(8, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(8, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(18, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(8, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(13, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(14, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(17, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(26, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(12, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(12, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(26, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Unit, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(11, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(11, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(0, 0, 0, SourceKind.Enemy, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Structure, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
            new Row(6, 0, 0, SourceKind.Corpse, false, new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f }),
        };

        /// <summary>
        /// Ten entries across three bay strings. The four "chassis" entries all have Exclusive
        /// false, and the three "right-arm" and three "left-arm" entries all have Exclusive true.
        /// Only "omni-sensor" has a non-zero Sight (35). Every Id in the list is distinct, but
        /// nothing checks this, so a repeated Id would give two entries for one name. Readonly
        /// fixes only the field's array reference: the array's slots can still be assigned by any
        /// code that can see this public field.
        /// </summary>
        public static readonly Module[] Modules = new Module[]
        {
            new Module("engineering-suite", "chassis", false, 0),
            new Module("field-engineering-suite", "chassis", false, 0),
            new Module("tier-2-blueprints", "chassis", false, 0),
            new Module("tier-3-blueprints", "chassis", false, 0),
            new Module("heavy-cannon", "right-arm", true, 0),
            new Module("overcharge-projector", "right-arm", true, 0),
            new Module("rapid-cannon", "right-arm", true, 0),
            new Module("repair-lathe", "left-arm", true, 0),
            new Module("omni-sensor", "left-arm", true, 35),
            new Module("shield-bubble", "left-arm", true, 0),
        };

        /// <summary>
        /// One entry of Rows, whose position in the array serves as its type id. Inserting or
        /// deleting a row shifts the id of every row after it, so new types are added without
        /// disturbing existing positions. Reading Rows with a negative id or one past the end
        /// throws IndexOutOfRangeException, since the class does no range check. Copying a Row into
        /// a local copies its six fields, but the copy still points to the same Centre array as the
        /// table entry.
        /// </summary>
        public readonly struct Row
        {
            /// <summary>
            /// Values in the table range from 0 to 51. Most rows use 6. Enemy rows have 0 except
            /// two rows with 11, and Unit rows range from 6 to 26. The largest value, 51, is in a
            /// row with Tower false, so a high Sight does not require Tower.
            /// </summary>
            public readonly int Sight;
            /// <summary>
            /// Non-zero in only two rows: a Structure row with Sight 3 and Detection 40, and the
            /// first Unit row with Sight 12 and Detection 16. Every other row has 0 here. The field
            /// holds whatever the literal says, and nothing ties it to Sight, as that Structure row
            /// shows with Detection above Sight.
            /// </summary>
            public readonly int Detection;
            /// <summary>
            /// Non-zero only in that first Unit row, where it equals Detection at 16. The Structure
            /// row with Detection 40 has 0 here, so the two detection fields can differ. The
            /// constructor does not enforce any order between them, such as this one never
            /// exceeding Detection.
            /// </summary>
            public readonly int DetectionUnpowered;
            /// <summary>
            /// The table uses Structure, Unit, Enemy and Corpse. Rows of one kind come in runs, but
            /// not one run per kind: Enemy rows appear in two separate runs with Structure rows
            /// between them, and Corpse rows likewise appear in two runs split by Structure rows.
            /// Code that assumes a single id range per kind would misclassify some ids.
            /// </summary>
            public readonly SourceKind Kind;
            /// <summary>
            /// True only in rows of Structure kind, and each of those rows has a Sight between 15
            /// and 39. In this data, Tower rows have the same Centre patterns as other rows, so
            /// this flag does not determine the Centre values.
            /// </summary>
            public readonly bool Tower;
            /// <summary>
            /// Every row in the table passes eight floats, in line with the Centre[8] note in the
            /// row layout. Only 0, 0.5 and 1.5 occur. In every row, the entries at positions 0, 3,
            /// 4 and 7 equal one another, and so do those at 1, 2, 5 and 6. For example, { 0, 1.5,
            /// 1.5, 0, 0, 1.5, 1.5, 0 } keeps that pairing. The constructor does not check the
            /// length, so a shorter array would fail only when a reader indexes past its end.
            /// Because the field is a readonly array reference, its elements can still be written.
            /// </summary>
            public readonly float[] Centre;

            /// <summary>
            /// Parameters map by position onto the row layout comment above the table. Sight,
            /// Detection and DetectionUnpowered are all int, so swapping any two of them still
            /// compiles and silently moves the figures. For example, Row(3, 40, 0, ...) yields
            /// Sight 3 and Detection 40, while Row(40, 3, 0, ...) would give a row that sees far
            /// and detects little.
            /// </summary>
            public Row(int sight, int detection, int detectionUnpowered, SourceKind kind, bool tower, float[] centre)
            {
                // A readonly struct constructor must assign every field before it returns, and all
                // six are set here in the same order as the parameters. Adding a field to Row
                // therefore means adding an assignment here and a value to every row literal.
                this.Sight = sight;
                // Stored as given; a negative value would pass through unchanged, since nothing
                // here clamps or validates it.
                this.Detection = detection;
                // Kept separate from Detection rather than derived from it, which is why one row
                // can pair 40 here with 0 there.
                this.DetectionUnpowered = detectionUnpowered;
                // Assigned as given, with no check that the value is one of the enum's named
                // members, as C# enums allow any value of the underlying type.
                this.Kind = kind;
                // Plain flag copied from the literal, with no link to Kind or Sight enforced at
                // construction.
                this.Tower = tower;
                // Stores the caller's array reference, not a copy. Each row literal above creates
                // its own new[] array, so no two rows share a Centre array. Writing to one row's
                // Centre elements therefore changes only that row, but does change it for every
                // reader that shares the table.
                this.Centre = centre;
            }
        }

        /// <summary>
        /// Value type for one equipment entry in Modules. Its fields are fixed once constructed,
        /// though Module values in the array can be replaced wholesale because the array's slots
        /// remain assignable.
        /// </summary>
        public readonly struct Module
        {
            /// <summary>
            /// Lowercase, hyphen-separated names. String equality with == in C# is ordinal and
            /// case-sensitive, so "Omni-Sensor" would not match "omni-sensor". Ids are distinct in
            /// the shown list, and any lookup by Id depends on that remaining true.
            /// </summary>
            public readonly string Id;
            /// <summary>
            /// Free-form string taking three values here: "chassis", "right-arm" and "left-arm". A
            /// misspelt bay name compiles and simply forms a new bay of its own, since nothing
            /// checks the value against the others.
            /// </summary>
            public readonly string Bay;
            /// <summary>
            /// In this data the flag follows the bay exactly: false for all four chassis entries
            /// and true for all six arm entries. Because it is stored per entry, a future entry can
            /// break that pattern without any error.
            /// </summary>
            public readonly bool Exclusive;
            /// <summary>
            /// Zero for nine of the ten entries and 35 for "omni-sensor". This value sits apart
            /// from Row.Sight, and nothing in this file adds the two together or compares them.
            /// </summary>
            public readonly int Sight;
            /// <summary>
            /// The tuple assignment sets all four fields in one statement, matching each parameter
            /// to a field by position. For example, new Module("omni-sensor", "left-arm", true, 35)
            /// gives Id "omni-sensor", Bay "left-arm", Exclusive true and Sight 35. Because id and
            /// bay are both strings, reordering either side of the tuple would compile and quietly
            /// swap Id and Bay.
            /// </summary>
            public Module(string id, string bay, bool exclusive, int sight) => (Id, Bay, Exclusive, Sight) = (id, bay, exclusive, sight);
        }
    }
}
