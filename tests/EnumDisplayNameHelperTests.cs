/*
 * Checks that Expansion values turn into their display names through GetEnumDisplayName and that
 * EnumDisplayNameHelper turns each display name back into the same value.
 */
using Dalnerex.Enums;
using Dalnerex.Helpers;

namespace Dalnerex.Tests;

public class EnumDisplayNameHelperTests
{
    [Theory]
    [InlineData(Expansion.Cata, "Cataclysm")]
    [InlineData(Expansion.Mop, "Mists of Pandaria")]
    [InlineData(Expansion.Vanilla, "Vanilla")]
    public void DisplayNamesComeFromTheResourcesAndLeadBack(Expansion expansion, string displayName)
    {
        Assert.Equal(displayName, expansion.GetEnumDisplayName());
        Assert.Equal(expansion, EnumDisplayNameHelper.GetEnumFromDisplayName<Expansion>(displayName));
    }

    [Fact]
    public void AnUnknownDisplayNameThrows()
    {
        // Cata is the member name, not its display name, so the lookup by display name rejects it.
        Assert.Throws<ArgumentException>(() => EnumDisplayNameHelper.GetEnumFromDisplayName<Expansion>("Cata"));
    }
}
