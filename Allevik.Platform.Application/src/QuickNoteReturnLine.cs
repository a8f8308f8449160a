namespace Allevik.Platform.Application;

/// <summary>
/// One returned note: its local amount, its amount in its own currency, the rate on the note and
/// its due date.
/// </summary>
public sealed record QuickNoteReturnLine(int CurrencyId, decimal Amount, decimal ForeignAmount, decimal Rate, DateTime? DueDate, int? ProjectId = null);

/// <summary>
/// One customer posting of a note return, per line or per currency.
/// </summary>
public sealed record QuickNoteReturnPosting(int CurrencyId, decimal Amount, decimal ForeignAmount, decimal Rate, int? ProjectId, DateTime? DueDate);
