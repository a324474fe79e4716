/*
 * Checks print options: a pages-per-sheet count from a fixed set, and a page range string turned
 * into zero-based page indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelleDex;

public static class PrintRules
{
    public static int ValidatePagesPerSheet(int value)
    {
        var supported = value is 1 or 2 or 4 or 6 or 9 or 12;
        if (!supported) throw new ArgumentException("Unsupported pages per sheet.");
        return value;
    }

    /// <summary>
    /// Turns 1-based, comma-separated pages and ranges into 0-based indexes in order of first
    /// appearance, dropping repeats. With 5 pages, "3-4,2,3" gives [2, 3, 1]. Blank input selects
    /// every page.
    /// </summary>
    public static List<int> ParsePages(string range, int pageCount)
    {
        if (pageCount < 1) throw new ArgumentException("The PDF has no pages.");
        if (string.IsNullOrWhiteSpace(range))
            return Enumerable.Range(0, pageCount).ToList();

        var result = new List<int>();
        var seen = new HashSet<int>();
        foreach (var part in range.Split(','))
        {
            var bounds = part.Trim().Split('-');
            // Parts such as "1-2-3" or "-2" are rejected here, because each bound must parse as an
            // integer.
            if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out var first))
                throw new ArgumentException($"Invalid page range: {part}");
            var last = first;
            if (bounds.Length == 2 && !int.TryParse(bounds[1], out last))
                throw new ArgumentException($"Invalid page range: {part}");
            if (first < 1 || last < first || last > pageCount)
                throw new ArgumentException($"Page range must be within 1-{pageCount}: {part}");
            for (var page = first - 1; page < last; page++)
                if (seen.Add(page)) result.Add(page);
        }

        return result;
    }
}
