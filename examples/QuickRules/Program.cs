// Example: the quick price and quick note-return rules of the library, called as other code calls them.
using Allevik.Platform.Application;

// Validate runs on the options before any rule uses them.
var options = new QuickPriceOptions(SalesVat: true);
QuickPriceRules.Validate(options);
// A fixed date keeps the output the same on every run; the price row below is active from ten days
// before it to ten days after.
var now = new DateTime(2026, 3, 15);
var prices = new[]
{
    new Dictionary<string, object?> { ["ID"] = 7, ["Turu"] = 0, ["DovizTuru"] = 2, ["Aktif"] = true, ["BaslangicTarihi"] = now.AddDays(-10), ["BitisTarihi"] = now.AddDays(10), ["CariKodu"] = "*", ["CariGrupKodu"] = "*", ["CariAltGrupKodu"] = "*", ["Fiyat"] = 4.5m },
};
// Single throws unless exactly one column has the field FiyatUsd.
var usd = QuickPriceRules.Columns.Single(c => c.Field == "FiyatUsd");
// When Select returns null, the line prints none instead of a row ID.
Console.WriteLine($"USD price row: {QuickPriceRules.Select(prices, usd, options, now)?["ID"] ?? "none"}");
Console.WriteLine($"Net of 120 with 20% VAT included: {QuickPriceRules.Net(120m, 20m, true)}");
Console.WriteLine($"Suggested TL price, cost 100, margin 25%, VAT 20% included: {QuickPriceRules.Suggest(100m, 25m, 20m, true, "Fiyat", 0m)}");
// The 0.#### format prints at most four decimals and drops trailing zeros.
Console.WriteLine($"Suggested USD price at rate 30: {QuickPriceRules.Suggest(100m, 25m, 20m, true, "FiyatUsd", 30m):0.####}");

var date = new DateTime(2026, 3, 1);
// Two lines, due 10 and 30 days after the document date.
QuickNoteReturnLine[] lines = [new(1, 100m, 0m, 0m, date.AddDays(10)), new(2, 3000m, 100m, 0m, date.AddDays(30))];
Console.WriteLine($"Average due date: {QuickNoteReturnRules.AverageDue(date, lines):yyyy-MM-dd}");
var codes = new Dictionary<int, string> { [1] = "TL", [2] = "USD" };
var rates = new Dictionary<int, decimal> { [2] = 31m };
foreach (var p in QuickNoteReturnRules.Postings(date, lines, false, codes, rates))
    Console.WriteLine($"Posting: currency {p.CurrencyId}, amount {p.Amount}, foreign {p.ForeignAmount}, rate {p.Rate}, due {p.DueDate:yyyy-MM-dd}");
