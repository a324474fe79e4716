using System;
using System.Collections.Generic;

namespace BelleDex;

// The side one copy of one file prints on; a Face of -1 is the blank back of an odd double sided copy.
public readonly record struct BatchFace(int File, int Copy, int Face);

public static class BatchRules
{
    // the sheets one copy needs.
    public static int FacesPerCopy(int pages, int pagesPerSheet) =>
        pages <= 0 ? 0 : (pages + pagesPerSheet - 1) / pagesPerSheet;

    // The sheets of copy C go in before those of copy C+1; in duplex a copy with an odd
    // number of faces gets a blank back so the next copy starts on a fresh sheet.
    public static List<BatchFace> Plan(IReadOnlyList<(int Pages, int Copies)> files, bool duplex)
    {
        var plan = new List<BatchFace>();
        for (var item = 0; item < files.Count; item++)
        {
            var (pages, copies) = files[item];
            // Each file must have at least one face and between 1 and 999 copies, or the whole
            // plan fails.
            if (pages < 1) throw new ArgumentException("A file has nothing to print.");
            if (copies is < 1 or > 999) throw new ArgumentException("Unsupported copy count.");
            for (var copy = 0; copy < copies; copy++)
            {
                for (var face = 0; face < pages; face++) plan.Add(new BatchFace(item, copy, face));
                // Only an odd face count needs the padding; 3 faces in duplex become 4 entries per
                // copy.
                if (duplex && pages % 2 == 1) plan.Add(new BatchFace(item, copy, -1));
            }
        }

        return plan;
    }

    // Runs of neighbouring files whose two settings match, ignoring case.
    public static List<List<int>> Segments(IReadOnlyList<(string One, string Two)> files)
    {
        var segments = new List<List<int>>();
        // Each run holds only indices that follow one another; a setting pair that comes back
        // after a different one starts a new run.
        for (var i = 0; i < files.Count; i++)
            if (segments.Count > 0
                && string.Equals(files[i].One, files[i - 1].One, StringComparison.OrdinalIgnoreCase)
                && string.Equals(files[i].Two, files[i - 1].Two, StringComparison.OrdinalIgnoreCase))
                segments[^1].Add(i);
            else segments.Add([i]);
        return segments;
    }
}
