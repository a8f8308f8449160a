namespace Allevik.Platform.Application;

public static class CustomerMapRules
{
    public static Dictionary<string, decimal> Risk(decimal account, decimal checks, decimal notes, decimal dispatches, decimal orders, decimal received, decimal given, decimal riskLimit, decimal dbsLimit, decimal dbsOpen) => throw new NotImplementedException("Issue 8: customer risk.");
}

public static class GridFilters
{
    public static void Parse(Dictionary<string, string>? filters, IReadOnlyDictionary<string, string> fields) => throw new NotImplementedException("Issue 8: customer vouchers.");
}
