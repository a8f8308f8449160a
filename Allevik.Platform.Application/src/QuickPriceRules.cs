/*
 * Holds the options and per-field switches for quick price editing, a column table that maps each
 * price field to a currency, price type and payment label, and the rules that act on them.
 * Validate checks options before use. Select reads loosely typed price rows through Number and
 * Text and picks the row that applies to one column. Display and Net convert between net prices
 * and prices shown with VAT, and Suggest builds on Display.
 */
namespace Allevik.Platform.Application;

public sealed record QuickPriceOptions(
    bool SalesVat = false,
    bool PurchaseVat = false,
    bool AllWarehouses = true,
    string[]? Warehouses = null,
    string PaymentCode = "PER",
    bool AddPaymentCode = false,
    string[]? Categories = null,
    string[]? Codes = null
);

public sealed record QuickPriceSwitches(
    bool General = true,
    bool Usd = true,
    bool Eur = true,
    bool Gbp = true,
    bool Payment = true,
    bool S1 = true
);

public sealed record QuickPriceColumn(
    string Field,
    int Currency,
    int Type,
    string Payment
);

public static class QuickPriceRules
{
    public static readonly string[] Fields =
    [
        "Fiyat",
        "FiyatUsd",
        "FiyatEur",
        "FiyatGbp",
        "FiyatOdemeKodu",
        "FiyatS1",
        "FiyatA1",
        "FiyatAlis",
        "FiyatAlisUsd"
    ];

    /// <summary>
    /// Only these fields are accepted as targets by Suggest.
    /// </summary>
    public static readonly string[] Targets =
    [
        "Fiyat",
        "FiyatUsd",
        "FiyatEur",
        "FiyatGbp",
        "FiyatOdemeKodu",
        "FiyatS1"
    ];

    /// <summary>
    /// In Select, Currency is matched against DovizTuru and Type against Turu.
    /// </summary>
    public static readonly QuickPriceColumn[] Columns =
    [
        new("Fiyat", 1, 0, "TL"),
        new("FiyatUsd", 2, 0, "USD"),
        new("FiyatEur", 3, 0, "EURO"),
        new("FiyatGbp", 5, 0, "GBP"),
        new("FiyatOdemeKodu", 1, 0, ""),
        new("FiyatAlis", 1, 1, ""),
        new("FiyatAlisUsd", 2, 1, "")
    ];

    /// <summary>
    /// "*" is rejected as a warehouse because Select uses it to mean all warehouses. An empty
    /// payment code passes here, but Select then finds no payment-code price.
    /// </summary>
    public static void Validate(QuickPriceOptions o)
    {
        if (
            o is null ||
            o.PaymentCode is null ||
            (o.Warehouses is not null &&
                (o.Warehouses.Any(
                    x => string.IsNullOrWhiteSpace(x) || x == "*"
                ) ||
                    o.Warehouses.Distinct().Count() !=
                    o.Warehouses.Length))
        )
            throw new ArgumentException("Fiyat seçenekleri geçersiz.");
    }

    /// <summary>
    /// A missing or null value reads as 0. Strings are parsed with invariant culture, so "1.5" uses
    /// a dot.
    /// </summary>
    public static decimal Number(Dictionary<string, object?> row, string key) =>
        Convert.ToDecimal(
            row.GetValueOrDefault(key) ?? 0,
            System.Globalization.CultureInfo.InvariantCulture
        );

    public static string? Text(Dictionary<string, object?> row, string key)
    {
        // Null is kept distinct from an empty string so that Select can tell an absent warehouse
        // or payment code from a blank one.
        var value = row.GetValueOrDefault(key);

        return value is null
            ? null
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Purchase fields share the switch of their sales counterparts, FiyatA1 is always on, and
    /// unknown fields are off.
    /// </summary>
    public static bool Enabled(string field, QuickPriceSwitches s) =>
        field switch
        {
            "Fiyat" or "FiyatAlis" => s.General,
            "FiyatUsd" or "FiyatAlisUsd" => s.Usd,
            "FiyatEur" => s.Eur,
            "FiyatGbp" => s.Gbp,
            "FiyatOdemeKodu" => s.Payment,
            "FiyatS1" => s.S1,
            "FiyatA1" => true,
            _ => false
        };

    public static Dictionary<string, object?>? Select(
        IEnumerable<Dictionary<string, object?>> prices,
        QuickPriceColumn column,
        QuickPriceOptions o,
        DateTime now
    )
    {
        // Only the first listed warehouse is used, and an empty list falls back to all warehouses.
        var warehouse = o.AllWarehouses
            ? "*"
            : o.Warehouses is { Length: > 0 }
                ? o.Warehouses[0]
                : "*";

        // A row must be active and valid now, and must be generic for customer, group and
        // subgroup. For FiyatOdemeKodu the row's payment code must equal the option, for Fiyat it
        // must be empty or local, and other columns ignore it. The lowest ID wins, and null is
        // returned when nothing matches.
        return prices
            .Where(p =>
                Number(p, "Turu") == column.Type &&
                Number(p, "DovizTuru") == column.Currency &&
                p.GetValueOrDefault("Aktif") is true &&
                p.GetValueOrDefault("BaslangicTarihi") is DateTime s &&
                s <= now &&
                p.GetValueOrDefault("BitisTarihi") is DateTime f &&
                f >= now &&
                Text(p, "CariKodu") == "*" &&
                Text(p, "CariGrupKodu") == "*" &&
                Text(p, "CariAltGrupKodu") == "*" &&
                (warehouse == "*"
                    ? Text(p, "AmbarKodu") is null or "*"
                    : Text(p, "AmbarKodu") == warehouse) &&
                (column.Field == "FiyatOdemeKodu"
                    ? Text(p, "OdemeKodu") == o.PaymentCode &&
                        o.PaymentCode != ""
                    : column.Field != "Fiyat" ||
                        Text(p, "OdemeKodu") is null or "" or "TL" or "TRY")
            )
            .OrderBy(p => Number(p, "ID"))
            .FirstOrDefault();
    }

    /// <summary>
    /// With 20% VAT included, a net price of 100 displays as 120.
    /// </summary>
    public static decimal Display(decimal net, decimal vat, bool included) =>
        net * (included ? 1 + vat / 100m : 1);

    public static decimal Net(decimal displayed, decimal vat, bool included)
    {
        // A rate of -100 would make the divisor zero.
        if (included && vat == -100m)
            throw new ArgumentException("KDV oranı fiyat dönüşümü için geçersiz.");

        return included ? displayed / (1 + vat / 100m) : displayed;
    }

    public static decimal Suggest(
        decimal cost,
        decimal margin,
        decimal vat,
        bool included,
        string target,
        decimal rate
    )
    {
        if (!Targets.Contains(target))
            throw new ArgumentException("Öneri fiyat hedefi geçersiz.");

        // FixedPriceRules.Suggest applies the margin to the cost, then VAT is added when included,
        // so foreign targets are converted from the VAT-inclusive figure.
        var disp = Display(
            FixedPriceRules.Suggest(cost, margin),
            vat,
            included
        );

        if (target is "FiyatUsd" or "FiyatEur" or "FiyatGbp")
        {
            // Foreign targets need a positive sales rate. Without one, CardRuleException is raised
            // with 409; otherwise, for example, 3500 / 35 gives 100.
            if (rate <= 0)
                throw new CardRuleException(
                    "Öneri fiyat için geçerli satış kuru bulunamadı.",
                    409,
                    null
                );

            return disp / rate;
        }

        return disp;
    }
}
