/*
 * Checks pages-per-sheet validation and the parsing of page ranges into zero-based indexes.
 */
using Xunit;

namespace BelleDex.Tests;

public class PrintRulesTests
{
    [Fact]
    public void PagesPerSheetAcceptsListedValuesOnly()
    {
        Assert.Equal(4, PrintRules.ValidatePagesPerSheet(4));
        Assert.Throws<ArgumentException>(() => PrintRules.ValidatePagesPerSheet(3));
    }

    [Fact]
    public void BlankRangeSelectsEveryPage() =>
        Assert.Equal([0, 1, 2], PrintRules.ParsePages(" ", 3));

    /// <summary>
    /// Page 3 becomes index 2; the range 1-3 then adds only 0 and 1.
    /// </summary>
    [Fact]
    public void RepeatedPagesKeepTheirFirstPlace() =>
        Assert.Equal([2, 0, 1], PrintRules.ParsePages("3,1-3", 5));

    /// <summary>
    /// Refused: non-numbers, reversed ranges, pages past the count, page 0, and even a blank range
    /// over zero pages.
    /// </summary>
    [Theory]
    [InlineData("x", 5)]
    [InlineData("3-2", 5)]
    [InlineData("2-6", 5)]
    [InlineData("0", 5)]
    [InlineData("", 0)]
    public void BadRangesAreRefused(string range, int pageCount) =>
        Assert.Throws<ArgumentException>(() => PrintRules.ParsePages(range, pageCount));
}
