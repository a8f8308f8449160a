namespace Allevik.Platform.Application;

/// <summary>
/// The cheque/note tracking lists and the program code of each.
/// </summary>
public static class ChequeTrackingRules
{
    static readonly Dictionary<string, string> Programs = new() { ["cheque-tracking"] = "4-2-5", ["note-tracking"] = "4-2-6", ["partial-notes"] = "4-2-7" };
    public static bool IsMode(string mode) => Programs.ContainsKey(mode);
    public static string Program(string mode) => Programs.TryGetValue(mode, out var program) ? program : throw new ArgumentException("Çek/senet takip listesi bilinmiyor.");
}

/// <summary>
/// The cheque and note card screens and the program code of each.
/// </summary>
public static class ChequeWorkspaceRules
{
    public const string Cheques = "4-2-1", Notes = "4-2-2";
    public static string Program(string mode) => mode switch { "cheques" => Cheques, "notes" => Notes, _ => ChequeTrackingRules.IsMode(mode) ? mode == "cheque-tracking" ? Cheques : Notes : throw new ArgumentException("Çek/senet ekranı bilinmiyor.") };
}

/// <summary>
/// A tracking list's filter: due dates from and to, a status, a customer, a bank and a search text.
/// </summary>
public sealed record ChequeTrackingFilter(DateTime? From = null, DateTime? To = null, int? Status = null, int? CustomerId = null, int? BankId = null, string? Search = null);

/// <summary>
/// A payment against part of a note.
/// </summary>
public sealed record ChequeTrackingCommand(int NoteId, decimal Amount, DateTime Date, string? Description = null);

/// <summary>
/// A cheque or note card: Type 1 a customer's, 2 the company's own.
/// </summary>
public sealed record ChequeCardInput(int Id, int Type, string No, DateTime DueDate, decimal Amount, int CustomerId, string? Debtor = null, string? Bank = null, int CurrencyId = 1, decimal Rate = 1, decimal ForeignAmount = 0, string? Description = null);

/// <summary>
/// A card command: "delete", or a status command ("portfolio", "to-bank", "collateral", "bounce",
/// "protest", "collect"), the bank for the bank ones.
/// </summary>
public sealed record ChequeCardCommand(int Id, string Action, int BankId = 0);
