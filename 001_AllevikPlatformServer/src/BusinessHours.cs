using Microsoft.Data.SqlClient;

namespace Allevik.Reporting.Infrastructure;

internal sealed record BusinessHoursCalendar;

internal sealed class BusinessHoursStore(SqlConnection connection, int timeout, string database)
{
    internal Task<(BusinessHoursCalendar Calendar, object? Extra)> Open(int calendarId, DateOnly? date, CancellationToken ct) => throw new NotImplementedException("Issue 5: automatic updates.");
}

internal static class AutomaticUpdateSchedule
{
    internal static bool HasHours(BusinessHoursCalendar calendar, DateOnly date) => throw new NotImplementedException("Issue 5: automatic updates.");
}
