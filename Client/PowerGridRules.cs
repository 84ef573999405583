using Perimeter.Sim;

namespace Perimeter.Client
{
    // Shared presentation tests for power-supplying structures. Coverage
    // structures do not count as producers.
    public static class PowerGridRules
    {
        /// <summary>
        /// A node type with coverage above zero is excluded even when its supply is positive. Zero
        /// supply also excludes it.
        /// </summary>
        public static bool IsProducer(int type) =>
            TypeTables.IsPowerNodeType(type) &&
            TypeTables.StructurePowerCoverage(type) <= 0.0 &&
            TypeTables.StructurePowerSupply(type) > 0.0;

        // A finished producer that currently supplies no power.
        public static bool IsDisconnectedProducer(int type, bool built, bool powered) =>
            built && !powered && IsProducer(type);
    }
}
