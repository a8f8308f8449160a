/*
 * Checks QuickPriceRules: warehouse options are validated, Select picks one active price row per
 * column from rows filtered by warehouse, payment code and date window, and Net and Suggest
 * compute prices from VAT, margin and rate.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Tests;

public class QuickPriceRulesTests
{
    static readonly DateTime Now = new(2026, 3, 15);
    /// <summary>
    /// Each row is active, runs from days before Now until days after it, and is open to every
    /// customer through the * codes; the warehouse and payment code vary per test.
    /// </summary>
    static Dictionary<string, object?> Price(int id, string? warehouse = null, string? payment = null, int type = 0, int currency = 1, int days = 10) => new()
    {
        ["ID"] = id, ["Turu"] = type, ["DovizTuru"] = currency, ["Aktif"] = true, ["BaslangicTarihi"] = Now.AddDays(-days), ["BitisTarihi"] = Now.AddDays(days),
        ["CariKodu"] = "*", ["CariGrupKodu"] = "*", ["CariAltGrupKodu"] = "*", ["AmbarKodu"] = warehouse, ["OdemeKodu"] = payment
    };
    static QuickPriceColumn Column(string field) => QuickPriceRules.Columns.Single(c => c.Field == field);

    [Theory]
    [InlineData("A", "*")]
    [InlineData("A", " ")]
    [InlineData("A", "A")]
    public void Validate_refuses_wildcard_blank_and_repeated_warehouses(string first, string second) =>
        Assert.Throws<ArgumentException>(() => QuickPriceRules.Validate(new QuickPriceOptions(Warehouses: [first, second])));

    [Fact]
    public void Select_picks_the_warehouse_row_or_the_all_warehouses_row_and_the_lowest_id_without_a_payment_code()
    {
        var prices = new[] { Price(1, "*", "PER"), Price(9, "*", ""), Price(5, "D1", "TL"), Price(3, null, ""), Price(2, "D1", "USD") };
        // With default options, row 3, which has a null warehouse and an empty payment code, is
        // expected over row 9 and over row 1, which carries a payment code.
        Assert.Equal(3, QuickPriceRules.Select(prices, Column("Fiyat"), new QuickPriceOptions(), Now)!["ID"]);
        Assert.Equal(5, QuickPriceRules.Select(prices, Column("Fiyat"), new QuickPriceOptions(AllWarehouses: false, Warehouses: ["D1", "D2"]), Now)!["ID"]);
    }

    [Fact]
    public void Select_matches_the_payment_code_and_refuses_an_empty_one()
    {
        var prices = new[] { Price(1, payment: "PER"), Price(2, payment: "VADE") };
        Assert.Equal(2, QuickPriceRules.Select(prices, Column("FiyatOdemeKodu"), new QuickPriceOptions(PaymentCode: "VADE"), Now)!["ID"]);
        // An empty payment code in the options finds nothing, even against a row whose code is
        // also empty.
        Assert.Null(QuickPriceRules.Select([Price(1, payment: "")], Column("FiyatOdemeKodu"), new QuickPriceOptions(PaymentCode: ""), Now));
    }

    [Fact]
    public void Select_skips_rows_outside_their_date_window()
    {
        var expired = Price(1, payment: "PER"); expired["BitisTarihi"] = Now.AddDays(-1);
        var future = Price(2, payment: "PER"); future["BaslangicTarihi"] = Now.AddDays(1);
        Assert.Null(QuickPriceRules.Select([expired, future], Column("Fiyat"), new QuickPriceOptions(), Now));
    }

    [Fact]
    public void Net_refuses_minus_100_vat_included() =>
        Assert.Throws<ArgumentException>(() => QuickPriceRules.Net(120m, -100m, true));

    [Fact]
    public void Suggest_raises_cost_by_margin_adds_vat_and_divides_foreign_targets_by_the_rate()
    {
        // 80 raised by 25% is 100, and adding 20% VAT gives 120; for FiyatUsd at rate 30 that is
        // 4, and FiyatEur with rate 0 is refused with status 409.
        Assert.Equal(120m, QuickPriceRules.Suggest(80m, 25m, 20m, true, "Fiyat", 0m));
        Assert.Equal(4m, QuickPriceRules.Suggest(80m, 25m, 20m, true, "FiyatUsd", 30m));
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => QuickPriceRules.Suggest(80m, 25m, 20m, true, "FiyatEur", 0m)).Status);
    }
}
