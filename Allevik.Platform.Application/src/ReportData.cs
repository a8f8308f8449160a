namespace Allevik.Platform.Application;

/// <summary>
/// What a report prints: typed tables of rows. The renderer is not part of this code.
/// </summary>
public sealed record ReportDataSnapshot(IReadOnlyList<ReportDataTable> Tables);

public sealed record ReportDataTable(string Name, List<ReportDataColumn> Columns, List<Dictionary<string, object?>> Rows);

public sealed record ReportDataColumn(string Name, string XmlType);

/// <summary>
/// The print request of a report screen: the module and document type, the document or customer,
/// the optional subsets and the visibility.
/// </summary>
public sealed record ReportPrintFilter(int Module, int Type, int DocumentId = 0, int CustomerId = 0, int[]? CashIds = null, int[]? MaterialIds = null, int[]? ProjectIds = null, string[]? Departments = null, string Visibility = "all");
