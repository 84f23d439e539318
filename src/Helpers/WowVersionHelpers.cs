/*
 * Maps each expansion to its client version string. Looking up an expansion not listed here
 * through the indexer throws KeyNotFoundException.
 */
using Dalnerex.Enums;

namespace Dalnerex.Helpers
{
    public static class WowVersionHelpers
    {
        public static readonly Dictionary<Expansion, string> ExpansionToStringVersion = new()
        {
            { Expansion.Cata, "4.3.4" },
            { Expansion.Mop, "5.4.8" },
            { Expansion.Vanilla, "1.12.1" }
        };
    }
}
