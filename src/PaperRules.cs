/*
 * Decides which standard sheet sizes a printer can take by matching size names against its paper
 * list, where each paper has dimensions in hundredths of an inch. Match tries an exact name first
 * and then a size fit against Known. Has keeps the Offered sizes that Match finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelleDex;

public static class PaperRules
{
    // A paper is the page when neither of its sides differs by more than this many hundredths of an inch.
    const int Tolerance = 12;

    public static string[] Has(IReadOnlyList<(string Name, string Display, int Width, int Height)> papers) =>
        Offered.Where(size => Match(size, papers) >= 0).ToArray();

    public static int Match(string wanted, IReadOnlyList<(string Name, string Display, int Width, int Height)> papers)
    {
        for (var i = 0; i < papers.Count; i++)
            if (papers[i].Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                || papers[i].Display.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                return i;
        // Spaces are removed first, so "4 x 6" finds 4X6. A name missing from Known gives -1.
        if (!Known.TryGetValue(wanted.Replace(" ", ""), out var goal)) return -1;
        var best = -1;
        var bestScore = (Borderless: true, Slack: int.MaxValue);
        for (var i = 0; i < papers.Count; i++)
        {
            // Sorting the sides ignores orientation. A 1169 by 827 paper fits A4 with slack 0,
            // while 842 by 1190 has slack max(15, 21) = 21 and is skipped.
            var narrower = Math.Min(papers[i].Width, papers[i].Height);
            var wider = Math.Max(papers[i].Width, papers[i].Height);
            var slack = Math.Max(Math.Abs(narrower - goal.Width), Math.Abs(wider - goal.Height));
            if (slack > Tolerance) continue;
            var score = (Borderless: papers[i].Display.Contains("borderless", StringComparison.OrdinalIgnoreCase), Slack: slack);
            // A bordered paper is preferred to a borderless one, then the closest fit.
            if (best < 0 || (!score.Borderless && bestScore.Borderless) || (score.Borderless == bestScore.Borderless && slack < bestScore.Slack))
                (best, bestScore) = (i, score);
        }

        // Gives -1 when no paper is within Tolerance. On equal slack the earlier paper wins,
        // because the test is strict.
        return best;
    }

    static readonly Dictionary<string, (int Width, int Height)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A0"] = (3311, 4681), ["A1"] = (2339, 3311), ["A2"] = (1654, 2339),
        ["A3"] = (1169, 1654), ["A4"] = (827, 1169), ["A5"] = (583, 827),
        ["LETTER"] = (850, 1100), ["LEGAL"] = (850, 1400), ["4X6"] = (400, 600),
    };

    // The sheet sizes offered.
    public static readonly string[] Offered = ["A4", "A3", "LEGAL", "A2", "A1", "A0"];
}
