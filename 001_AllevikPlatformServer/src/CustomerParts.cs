using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed record CustomerVoucherQuery(int Page = 1, int PageSize = 50, string Sort = "ID", bool Descending = false, string? Search = null, int Status = 0, int Period = 0, DateTime? From = null, DateTime? To = null, Dictionary<string, string>? Filters = null);

internal static class GridSqlFilters
{
    internal static string Build(Dictionary<string, string>? filters, SqlCommand command, IReadOnlyDictionary<string, string> fields) => throw new NotImplementedException("Issue 8: customer vouchers.");
}

internal static class CustomerFinancialReader
{
    internal static string DepartmentScope(SqlCommand command, IReadOnlyList<string>? departments) => throw new NotImplementedException("Issue 8: customer vouchers.");
}

internal sealed record rr<T1, T2, T3>(T1 Year, T2 Month, T3 Count);
internal sealed record rs<T1, T2, T3, T4, T5, T6, T7>(T1 Items, T2 Total, T3 Amount, T4 PeriodCounts, T5 Detail, T6 Permissions, T7 Note);
internal sealed record rt<T1, T2, T3>(T1 Header, T2 Details, T3 Detail);
