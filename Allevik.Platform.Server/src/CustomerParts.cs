using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record CustomerVoucherQuery(int Page = 1, int PageSize = 50, string Sort = "ID", bool Descending = false, string? Search = null, int Status = 0, int Period = 0, DateTime? From = null, DateTime? To = null, Dictionary<string, string>? Filters = null);

internal static class GridSqlFilters
{
    /// <summary>
    /// The filters as one predicate over the field map's columns, values as parameters @grid0…;
    /// "1=1" without filters.
    /// </summary>
    internal static string Build(Dictionary<string, string>? filters, SqlCommand command, IReadOnlyDictionary<string, string> fields, IReadOnlyDictionary<string, string>? columns = null) =>
        string.Join(" AND ", GridFilters.Parse(filters, fields).Select((f, i) =>
        {
            var name = "@grid" + i; command.Parameters.AddWithValue(name, f.Value);
            var column = $"[{columns?[f.Field] ?? f.Field}]";
            return f.Operator == "contains" ? $"CHARINDEX({name},COALESCE(CONVERT(nvarchar(max),{column}),N''))>0" : $"{column}{f.Operator}{name}";
        }).Prepend("1=1"));
}

internal static class CustomerFinancialReader
{
    /// <summary>
    /// Nothing for an unrestricted user; otherwise the document's department must be one of the
    /// user's (no blank allowance: no departments, no documents).
    /// </summary>
    internal static string DepartmentScope(SqlCommand command, IReadOnlyList<string>? departments) =>
        departments is null ? "" : departments.Count == 0 ? " AND 1=0" : " AND h.BolumKodu IN(" + string.Join(',', departments.Select((d, i) => { command.Parameters.AddWithValue("@department" + i, d); return "@department" + i; })) + ")";
}

internal sealed record CustomerVoucherPeriodCount<T1, T2, T3>(T1 Year, T2 Month, T3 Count);
internal sealed record CustomerVoucherPage<T1, T2, T3, T4, T5, T6, T7>(T1 Items, T2 Total, T3 Amount, T4 PeriodCounts, T5 Detail, T6 Permissions, T7 Note);
internal sealed record CustomerVoucherDocument<T1, T2, T3>(T1 Header, T2 Details, T3 Detail);
