using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class UserManagementStore
{
    internal Task<Dictionary<string, object>?> Row(SqlConnection connection, SqlTransaction? transaction, int id, CancellationToken ct) => throw new NotImplementedException("Issue 9: user KPI permissions.");
    internal Task<List<Dictionary<string, object>>> Read(SqlConnection connection, SqlTransaction? transaction, string sql, CancellationToken ct, params (string, object?)[] args) => throw new NotImplementedException("Issue 9: user KPI permissions.");
    internal Task Execute(SqlConnection connection, SqlTransaction transaction, string sql, CancellationToken ct, params (string, object?)[] args) => throw new NotImplementedException("Issue 9: user KPI permissions.");
}
