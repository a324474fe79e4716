/*
 * Checks how batch rules count faces, expand (pages, copies) files into ordered faces, refuse bad
 * input and group neighbouring files into runs.
 */
using Xunit;

namespace BelleDex.Tests;

public class BatchRulesTests
{
    [Fact]
    public void FacesPerCopyRoundsUpAndIsZeroForNoPages()
    {
        Assert.Equal(3, BatchRules.FacesPerCopy(5, 2));
        Assert.Equal(0, BatchRules.FacesPerCopy(0, 4));
    }

    [Fact]
    public void PlanPadsOddCopiesOnlyInDuplex()
    {
        (int, int)[] files = [(3, 2), (2, 1)];
        // Each entry is (file, copy, face); the three-page file gets a -1 face after each of its
        // two copies, while the two-page file needs none.
        var duplex = BatchRules.Plan(files, duplex: true);
        Assert.Equal(
            [new(0, 0, 0), new(0, 0, 1), new(0, 0, 2), new(0, 0, -1),
             new(0, 1, 0), new(0, 1, 1), new(0, 1, 2), new(0, 1, -1),
             new(1, 0, 0), new BatchFace(1, 0, 1)],
            duplex);
        Assert.DoesNotContain(BatchRules.Plan(files, duplex: false), f => f.Face == -1);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 0)]
    [InlineData(1, 1000)]
    public void PlanRefusesEmptyFilesAndBadCopyCounts(int pages, int copies) =>
        Assert.Throws<ArgumentException>(() => BatchRules.Plan([(1, 1), (pages, copies)], duplex: false));

    [Fact]
    public void SegmentsJoinNeighboursOnly()
    {
        (string, string)[] files = [("A4", "duplex"), ("a4", "DUPLEX"), ("A3", "duplex"), ("A4", "duplex")];
        // Matching ignores case, so files 0 and 1 join, but file 3 starts its own run although it
        // equals file 0.
        var runs = BatchRules.Segments(files);
        Assert.Equal([[0, 1], [2], [3]], runs);
    }
}
