/*
 * Holds the configured list of Expansion values offered for selection.
 */
using Dalnerex.Enums;

namespace Dalnerex.Settings;
public class ExpansionSelectionSettings
{
    public List<Expansion> AvailableExpansions { get; set; } = null!;
}
