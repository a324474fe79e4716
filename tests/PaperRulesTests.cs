/*
 * Checks how a paper name maps to an index in (name, display name, width, height) entries, and
 * which sizes a list covers; -1 means no match.
 */
using Xunit;

namespace BelleDex.Tests;

public class PaperRulesTests
{
    [Fact]
    public void ExactNameOrDisplayNameWinsBeforeSize()
    {
        (string, string, int, int)[] papers = [("p1", "Custom", 827, 1169), ("A4", "Other", 0, 0)];
        // Index 0 is A4-sized, yet the case-blind name match on index 1 wins.
        Assert.Equal(1, PaperRules.Match("a4", papers));
        Assert.Equal(0, PaperRules.Match("custom", papers));
    }

    [Fact]
    public void SpacesAreDroppedAndLandscapeMatches()
    {
        (string, string, int, int)[] papers = [("p1", "Photo", 600, 400)];
        Assert.Equal(0, PaperRules.Match("4 x 6", papers));
    }

    [Fact]
    public void BorderedBeatsBorderlessThenClosestWins()
    {
        (string, string, int, int)[] papers =
            [("p1", "A4 Borderless", 827, 1169), ("p2", "Wide", 830, 1170), ("p3", "Plain", 828, 1169)];
        // p3 is bordered and one unit off; p1 is exact but borderless.
        Assert.Equal(2, PaperRules.Match("A4", papers));
    }

    [Fact]
    public void PastToleranceOrUnknownNameFindsNothing()
    {
        (string, string, int, int)[] papers = [("p1", "Big", 840, 1169)];
        Assert.Equal(-1, PaperRules.Match("A4", papers));
        Assert.Equal(-1, PaperRules.Match("B5", papers));
    }

    [Fact]
    public void HasListsMatchedSizesInOfferedOrder()
    {
        (string, string, int, int)[] papers = [("p1", "Big", 1169, 1654), ("p2", "Small", 827, 1169)];
        // p1 is A3-sized yet A4 comes first, so the order follows the rules' size list, not the
        // paper list.
        Assert.Equal(["A4", "A3"], PaperRules.Has(papers));
    }
}
