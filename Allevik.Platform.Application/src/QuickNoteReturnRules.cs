/*
 * Turns return-note lines into postings and works out an amount-weighted average due date.
 * Postings either keeps one posting per positive line (detailed mode) or converts each line to
 * local currency and merges the lines by currency. Merged postings all carry the due date from
 * AverageDue, which is computed over the full line list.
 */
namespace Allevik.Platform.Application;

public static class QuickNoteReturnRules
{
    public static DateTime AverageDue(
        DateTime date,
        IEnumerable<QuickNoteReturnLine> lines
    )
    {
        // Only lines with a positive amount and a due date take part, so undated lines do not move
        // the average.
        var priced = lines
            .Where(l => l.Amount > 0 && l.DueDate.HasValue)
            .ToArray();

        var total = priced.Sum(l => l.Amount);

        // With no qualifying lines the bare date is returned; otherwise the offsets are weighted
        // by amount, e.g. 100 due in 10 days and 300 due in 30 days give (1000 + 9000) / 400 = 25
        // days, and fractional days carry into the time of day.
        return total <= 0
            ? date.Date
            : date.Date.AddDays((double)(
                priced.Sum(l =>
                    l.Amount * (decimal)(l.DueDate!.Value.Date - date.Date).TotalDays
                ) / total
            ));
    }

    public static QuickNoteReturnPosting[] Postings(
        DateTime date,
        IReadOnlyList<QuickNoteReturnLine> lines,
        bool detailed,
        IReadOnlyDictionary<int, string> codes,
        IReadOnlyDictionary<int, decimal> fallbackRates
    )
    {
        if (detailed)
            return lines
                .Where(l => l.Amount > 0)
                .Select(l =>
                {
                    var foreignAmount = l.ForeignAmount <= 0
                        ? l.Amount
                        : l.ForeignAmount;

                    return new QuickNoteReturnPosting(
                        l.CurrencyId,
                        l.Amount,
                        foreignAmount,
                        foreignAmount == 0 ? 1m : l.Amount / foreignAmount,
                        l.ProjectId,
                        l.DueDate
                    );
                })
                .ToArray();

        var postings = new List<QuickNoteReturnPosting>();
        var due = AverageDue(date, lines);

        foreach (var line in lines)
        {
            // A currency with no code yields " ", which trims to empty and so counts as local
            // below.
            var code = codes.GetValueOrDefault(line.CurrencyId, " ")
                .Trim()
                .ToUpperInvariant();

            // Local lines use their amount directly, with foreign amount equal to local and rate
            // 1.
            var localCurrency = line.CurrencyId <= 1 || code is
                "" or "TRY" or "TL" or "YTL";

            var foreignAmount = localCurrency
                ? line.Amount
                : line.ForeignAmount <= 0 ? line.Amount : line.ForeignAmount;

            // A missing foreign amount falls back to the local amount, which makes the rate 1, as
            // in detailed mode. Otherwise the line rate is used first, then the fallback rate, then 1.
            var rate = localCurrency || line.ForeignAmount <= 0
                ? 1m
                : line.Rate > 0
                    ? line.Rate
                    : fallbackRates.GetValueOrDefault(line.CurrencyId) > 0
                        ? fallbackRates[line.CurrencyId]
                        : 1m;

            // A foreign amount of 100 at rate 35 gives a local amount of 3500.
            var localAmount = localCurrency
                ? line.Amount
                : foreignAmount * rate;

            // Lines whose local amount is zero or negative are dropped.
            if (localAmount > 0)
                postings.Add(new QuickNoteReturnPosting(
                    line.CurrencyId,
                    localAmount,
                    foreignAmount,
                    rate,
                    null,
                    due
                ));
        }

        // Every rate chosen above is positive, so each kept posting has a positive foreign amount
        // and this division is never by zero. The rate is recomputed as a weighted ratio, e.g.
        // 3500/100 and 1800/50 give 5300 / 150 ≈ 35.33.
        return postings
            .GroupBy(p => p.CurrencyId)
            .Select(g => new QuickNoteReturnPosting(
                g.Key,
                g.Sum(p => p.Amount),
                g.Sum(p => p.ForeignAmount),
                g.Sum(p => p.Amount) / g.Sum(p => p.ForeignAmount),
                null,
                due
            ))
            .ToArray();
    }
}
