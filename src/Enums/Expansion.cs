/*
 * Enumerates the game expansions used as keys by the updater and news services, each with a
 * localizable display name read from DisplayResources.
 */
using System.ComponentModel.DataAnnotations;
using Dalnerex.Resources;

namespace Dalnerex.Enums;

public enum Expansion
{
    [Display(Name = nameof(DisplayResources.Expansion_Cata), ResourceType = typeof(DisplayResources))]
    Cata,
    [Display(Name = nameof(DisplayResources.Expansion_Mop), ResourceType = typeof(DisplayResources))]
    Mop,
    [Display(Name = nameof(DisplayResources.Expansion_Vanilla), ResourceType = typeof(DisplayResources))]
    Vanilla,
}
