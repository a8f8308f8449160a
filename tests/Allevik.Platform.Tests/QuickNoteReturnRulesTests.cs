/*
 * Checks QuickNoteReturnRules: AverageDue weights due dates by amount, and Postings turns return
 * lines into postings, either one per line or summed per currency.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Tests;

public class QuickNoteReturnRulesTests
{
    static readonly DateTime Date = new(2026, 3, 1, 14, 30, 0);
    static readonly Dictionary<int, string> Codes = new() { [1] = "TL", [2] = "USD" };

    [Fact]
    public void AverageDue_weights_due_days_by_amount_and_ignores_lines_without_weight()
    {
        // Only the 100 and 300 lines weigh in: (100×10 + 300×30) / 400 = 25 days; with nothing to
        // weigh, the bare date comes back.
        QuickNoteReturnLine[] lines = [new(1, 100m, 0, 0, Date.AddDays(10)), new(1, 300m, 0, 0, Date.AddDays(30)), new(1, 0m, 0, 0, Date.AddDays(90)), new(1, 500m, 0, 0, null)];
        Assert.Equal(Date.Date.AddDays(25), QuickNoteReturnRules.AverageDue(Date, lines));
        Assert.Equal(Date.Date, QuickNoteReturnRules.AverageDue(Date, [new(1, 500m, 0, 0, null)]));
    }

    [Fact]
    public void Postings_detailed_give_one_posting_per_line_with_its_own_rate()
    {
        var postings = QuickNoteReturnRules.Postings(Date, [new(2, 3000m, 100m, 0, Date.AddDays(5), 7), new(1, 50m, 0, 0, null), new(1, 0m, 0, 0, null)], true, Codes, new Dictionary<int, decimal>());
        // 3000 local over 100 foreign gives rate 30; the currency 1 line gets rate 1 with both
        // amounts 50, and the zero line yields no posting.
        Assert.Equal([new(2, 3000m, 100m, 30m, 7, Date.AddDays(5)), new QuickNoteReturnPosting(1, 50m, 50m, 1m, null, null)], postings);
    }

    [Fact]
    public void Postings_grouped_sum_per_currency_with_the_fallback_rate_and_the_average_due_and_rate_1_without_a_foreign_amount()
    {
        QuickNoteReturnLine[] lines = [new(1, 100m, 0, 0, Date.AddDays(10)), new(1, 300m, 0, 0, Date.AddDays(30)), new(2, 0m, 10m, 0, null)];
        var postings = QuickNoteReturnRules.Postings(Date, lines, false, Codes, new Dictionary<int, decimal> { [2] = 32m });
        // Currency 2 has no local amount, so the fallback rate 32 turns 10 into 320; without a
        // foreign amount the rate is 1 and both amounts are the same.
        Assert.Equal([new(1, 400m, 400m, 1m, null, Date.Date.AddDays(25)), new QuickNoteReturnPosting(2, 320m, 10m, 32m, null, Date.Date.AddDays(25))], postings);
        Assert.Equal([new QuickNoteReturnPosting(2, 3000m, 3000m, 1m, null, Date.Date)], QuickNoteReturnRules.Postings(Date, [new(2, 3000m, 0, 30m, null)], false, Codes, new Dictionary<int, decimal>()));
    }
}
