using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ChequeStatusRepair;
internal sealed record ChequeBankAudit;

internal sealed class ChequeWorkspaceStore(SqlConnection connection, ChequeWorkspaceContext context, int timeout, Action verify)
{
    static Task<object> Missing() => throw new NotImplementedException("Issue 7: cheque and note cards, tracking.");
    internal Task<object> TrackingOptions(CancellationToken ct) => Missing();
    internal Task<object> Tracking(string mode, ChequeTrackingFilter filter, CancellationToken ct) => Missing();
    internal Task<object> TrackingCommand(ChequeTrackingCommand input, CancellationToken ct) => Missing();
    internal Task<object> TrackingParts(int id, CancellationToken ct) => Missing();
    internal Task<object> List(string mode, int type, int cardId, CancellationToken ct) => Missing();
    internal Task<object> Open(bool note, int id, int type, bool copy, CancellationToken ct) => Missing();
    internal Task<object> Save(bool note, ChequeCardInput input, CancellationToken ct) => Missing();
    internal Task<object> Command(bool note, ChequeCardCommand input, CancellationToken ct) => Missing();
    internal Task<object> Numbers(bool note, int type, CancellationToken ct) => Missing();
    internal Task<object> Customers(string? search, CancellationToken ct) => Missing();
    internal Task<object> Related(bool note, int id, string kind, CancellationToken ct) => Missing();
    internal Task<object> RecordInfo(string mode, int id, int page, string? search, CancellationToken ct) => Missing();
    internal Task<object> RecordInfoDetail(string mode, int id, int logId, CancellationToken ct) => Missing();
    internal Task<object> StatusReview(bool note, ChequeStatusRepair? input, CancellationToken ct) => Missing();
    internal Task<object> BankAudit(ChequeBankAudit input, CancellationToken ct) => Missing();
    internal Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct) => throw new NotImplementedException("Issue 7: cheque and note cards.");
}
