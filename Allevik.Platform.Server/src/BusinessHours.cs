using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Server;

namespace Allevik.Reporting.Infrastructure;

internal sealed record BusinessHoursRange(TimeOnly Start, TimeOnly End);

/// <summary>
/// A company's working-hours calendar: weekly hours by day (1 Monday … 7 Sunday) and the exceptions
/// of single dates, a closed one having no hours.
/// </summary>
internal sealed record BusinessHoursCalendar(int Id, bool Active, DateOnly From, DateOnly? To, ILookup<int, BusinessHoursRange> Weekly, IReadOnlyDictionary<DateOnly, BusinessHoursRange[]> Exceptions);

internal sealed class BusinessHoursStore(SqlConnection connection, int timeout, string database)
{
    /// <summary>
    /// The calendar of this company with its exceptions from the given date on (all without one),
    /// and its row.
    /// </summary>
    internal async Task<(BusinessHoursCalendar Calendar, Dictionary<string, object?> Row)> Open(int calendarId, DateOnly? from, CancellationToken ct)
    {
        var row = (await Read("SELECT Id,Kod,Ad,Aktif,GecerlilikBaslangici,GecerlilikBitisi FROM dbo.IsletmeCalismaTakvimi WHERE Id=@id AND SirketKodu=@company", ct, ("@id", calendarId), ("@company", database))).SingleOrDefault()
            ?? throw new CardRuleException("Çalışma takvimi bulunamadı.", 400);
        static BusinessHoursRange Range(Dictionary<string, object?> r) => new(TimeOnly.Parse(Convert.ToString(r["Baslangic"])!), TimeOnly.Parse(Convert.ToString(r["Bitis"])!));
        var weekly = (await Read("SELECT Gun,Baslangic,Bitis FROM dbo.IsletmeCalismaTakvimiSaat WHERE TakvimId=@id", ct, ("@id", calendarId))).ToLookup(r => Convert.ToInt32(r["Gun"]), Range);
        var exceptions = (await Read("SELECT e.Id,e.Tarih,s.Baslangic,s.Bitis FROM dbo.IsletmeCalismaTakvimiIstisna e LEFT JOIN dbo.IsletmeCalismaTakvimiIstisnaSaat s ON s.IstisnaId=e.Id AND e.Kapali=0 WHERE e.TakvimId=@id AND (@from IS NULL OR e.Tarih>=@from)", ct, ("@id", calendarId), ("@from", from?.ToDateTime(TimeOnly.MinValue))))
            .GroupBy(r => DateOnly.FromDateTime((DateTime)r["Tarih"]!)).ToDictionary(g => g.Key, g => g.Where(r => r["Baslangic"] is not null).Select(Range).ToArray());
        return (new(calendarId, row["Aktif"] is true, DateOnly.FromDateTime((DateTime)row["GecerlilikBaslangici"]!), row["GecerlilikBitisi"] is DateTime end ? DateOnly.FromDateTime(end) : null, weekly, exceptions), row);
    }
    Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, null, sql, timeout, ct, args);
}

internal static class AutomaticUpdateSchedule
{
    /// <summary>
    /// Whether an active calendar valid on the date has working hours then: an exception of the
    /// date decides, otherwise the weekly hours of its day.
    /// </summary>
    internal static bool HasHours(BusinessHoursCalendar calendar, DateOnly date) =>
        calendar.Active && calendar.From <= date && (calendar.To is null || calendar.To >= date)
        && (calendar.Exceptions.TryGetValue(date, out var hours) ? hours.Length > 0 : calendar.Weekly[date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek].Any());
}
