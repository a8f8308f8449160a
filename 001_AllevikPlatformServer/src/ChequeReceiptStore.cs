using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ChequeReceiptInput(int Id, int Type);
internal sealed record ChequeReceiptLineEdit(JsonElement Line, string Action, DateTime Date);
internal sealed record ChequeReceiptCommand(int Id);
internal sealed record ChequeAttachmentFile(byte[] Bytes, string Name);

internal static class ChequeAccessOrigin
{
    internal static string Program(HttpContext? context) => throw new NotImplementedException("Issue 6: cheque/note receipts.");
    internal static bool NoteOnly(string program) => throw new NotImplementedException("Issue 6: cheque/note receipts.");
}

internal static class ChequeOperationMode
{
    internal static bool Supported(int type) => throw new NotImplementedException("Issue 6: cheque/note receipts.");
}

internal sealed class ChequeReceiptStore(SqlConnection connection, ChequeReceiptContext context, int timeout, Action verify)
{
    static Task<object> Missing() => throw new NotImplementedException("Issue 6: cheque/note receipts.");
    internal Task<object> Open(int id, int type, int customer, CancellationToken ct, int operation) => Missing();
    internal Task<object> Lookup(string search, CancellationToken ct) => Missing();
    internal Task<object> Cards(string search, int type, CancellationToken ct, int operation) => Missing();
    internal Task<object> CardInfo(int id, DateTime date, int type, CancellationToken ct) => Missing();
    internal Task<object> Numbers(int type, string? department, CancellationToken ct) => Missing();
    internal Task<object> Calculate(ChequeReceiptInput input, CancellationToken ct) => Missing();
    internal Task<object> LineValues(JsonElement line, string action, DateTime date, CancellationToken ct) => Missing();
    internal Task<object> SaveOperation(ChequeReceiptInput input, CancellationToken ct) => Missing();
    internal Task<object> Save(ChequeReceiptInput input, CancellationToken ct) => Missing();
    internal Task<object> Delete(ChequeReceiptCommand input, CancellationToken ct) => Missing();
    internal Task<object> MarkPosted(ChequeReceiptCommand input, CancellationToken ct) => Missing();
    internal Task<object> PrintCardIds(int id, CancellationToken ct) => Missing();
    internal Task<object> AttachmentFile(int id, int fileId, CancellationToken ct) => Missing();
    internal Task<object> QuickReturnCatalog(CancellationToken ct) => Missing();
    internal Task<object> QuickReturnNotes(int bank, int customer, CancellationToken ct) => Missing();
    internal Task<object> QuickReturnSave(QuickNoteReturn input, CancellationToken ct, Func<SqlTransaction, string, Task> expense) => Missing();
    internal Task<ReportDataSnapshot> Report(int documentId, bool note, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct) => throw new NotImplementedException("Issue 6: cheque/note receipts.");
}

internal sealed class InvoiceEditorService
{
    internal Task NoteReturnExpense(SqlConnection connection, SqlTransaction transaction, QuickNoteReturn input, CancellationToken ct) => throw new NotImplementedException("Issue 6: related-party note return.");
}

/// <summary>
/// The report layouts that a report's data is prepared for.
/// </summary>
internal sealed class ReportDataCatalog;

internal sealed class ErpAmountWords(IConfiguration configuration)
{
    internal string Turkish(decimal amount) => throw new NotImplementedException("Issue 6: report data.");
    internal string Foreign(decimal amount, string currency) => throw new NotImplementedException("Issue 6: report data.");
    internal string Invoke(string routine, decimal amount) => throw new NotImplementedException("Issue 6: report data.");
}
