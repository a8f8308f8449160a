using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record AutomaticUpdatePolicySave(string Scope, string Version, AutomaticUpdatePolicy Policy);
internal sealed record AutomaticUpdateRetry(string Scope, Guid RunId);
internal sealed record AutomaticUpdateManualStart(string Scope, string Version);

internal static class ErpBusinessLog
{
    internal static Task Write(SqlConnection connection, SqlTransaction transaction, int timeout, string company, int userId, string userName, int module, int form, int operation, string title, bool secret, CancellationToken ct, bool mobile, int? documentId, string detail) => throw new NotImplementedException("Issue 5: automatic updates.");
    internal static string Fields(params (string Name, object? Value)[] pairs) => throw new NotImplementedException("Issue 5: automatic updates.");
}

internal static class ReportMailTransport
{
    internal static IEnumerable<string> Parse(string addresses) => throw new NotImplementedException("Issue 5: automatic updates.");
}
