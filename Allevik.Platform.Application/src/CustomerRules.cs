using System.Globalization;

namespace Allevik.Platform.Application;

public static class CustomerMapRules
{
    /// <summary>
    /// The customer's risk: the open total of its account, cheques, notes, unbilled dispatches and
    /// open orders; the net after the guarantees received (less) and given (more); and what remains
    /// of the risk limit and of the DBS limit.
    /// </summary>
    public static Dictionary<string, decimal> Risk(decimal account, decimal checks, decimal notes, decimal dispatches, decimal orders, decimal received, decimal given, decimal riskLimit, decimal dbsLimit, decimal dbsOpen)
    {
        var total = account + checks + notes + dispatches + orders; var net = total - received + given;
        return new()
        {
            ["account"] = account, ["checks"] = checks, ["notes"] = notes, ["dispatches"] = dispatches, ["orders"] = orders, ["total"] = total,
            ["received"] = received, ["given"] = given, ["net"] = net, ["riskLimit"] = riskLimit, ["riskRemaining"] = riskLimit - net,
            ["dbsLimit"] = dbsLimit, ["dbsOpen"] = dbsOpen, ["dbsRemaining"] = dbsLimit - dbsOpen
        };
    }
}

/// <summary>
/// One grid filter: a "number" field compared with =, &lt;&gt;, &lt;, &lt;=, &gt; or &gt;= (= when none is
/// written), a "text" field matched where it contains the value.
/// </summary>
public sealed record GridFilter(string Field, string Operator, object Value);

public static class GridFilters
{
    static readonly string[] Operators = [">=", "<=", "<>", "=", ">", "<"];
    /// <summary>
    /// Checks the filters against the field map (field → "number" or "text"): an unknown field, a
    /// value over 100 characters or a number that does not parse throws ArgumentException.
    /// </summary>
    public static IReadOnlyList<GridFilter> Parse(Dictionary<string, string>? filters, IReadOnlyDictionary<string, string> fields) =>
        (filters ?? []).Select(f =>
        {
            if (!fields.TryGetValue(f.Key, out var kind) || f.Value is null || f.Value.Length > 100) throw new ArgumentException("Tablo filtresi geçersiz.");
            if (kind != "number") return new GridFilter(f.Key, "contains", f.Value.Trim());
            var op = Operators.FirstOrDefault(o => f.Value.TrimStart().StartsWith(o, StringComparison.Ordinal)) ?? "=";
            return decimal.TryParse(f.Value.Trim().TrimStart('<', '>', '='), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? new GridFilter(f.Key, op, number) : throw new ArgumentException("Tablo filtresi geçersiz.");
        }).ToList();
}
