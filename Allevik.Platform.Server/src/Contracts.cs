namespace Allevik.Platform.Contracts;

/// <summary>
/// GET /api/licensing/summary.
/// </summary>
internal sealed record WebLicenseSummary(string Package, int SeatLimit, int SeatsUsed, int? MobileUsers, string[] Modules, DateTime? LicenseExpiresUtc)
{
    public string? VersionUpdateEnd { get; init; }
    public string? CustomerName { get; init; }
    public bool CanViewSessions { get; init; }
}

/// <summary>
/// A list screen: its key, title, data endpoint and columns.
/// </summary>
internal sealed record ScreenDefinition(string Key, string Title, string Endpoint, ScreenColumn[] Columns);

/// <summary>
/// A column of a list screen: its field key, label, width in pixels, source column and kind.
/// </summary>
internal sealed record ScreenColumn(string Field, string Label, int Width, string Source, string Kind, bool Filterable, bool Sortable, bool Visible);

/// <summary>
/// The customer table's own extra columns.
/// </summary>
internal static class CustomerExtraColumns
{
    internal static readonly ScreenColumn[] All =
    [
        new("specialCode", "Özel Kod", 100, "Ozelkod", "text", true, true, true),
        new("groupCode", "Grup Kodu", 100, "GrupKodu", "text", true, true, true),
        new("paymentDays", "Vade Günü", 80, "VadeGunu", "number", true, true, false),
        new("telephone", "Telefon", 120, "Tel", "text", true, false, false)
    ];
}
