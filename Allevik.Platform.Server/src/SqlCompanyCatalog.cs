using Microsoft.Data.SqlClient;
using Allevik.Platform.Server;

namespace Allevik.Reporting.Infrastructure;

internal sealed record CompanyCatalogEntry(int Id, string Code, string Name, int? Year);

/// <summary>
/// The ERP companies of the system database. A company's database is named by its SirketKodu and
/// is reached with the system connection's server and credentials.
/// </summary>
internal sealed class SqlCompanyCatalog(ErpDatabaseSettings settings)
{
    internal async Task<CompanyCatalogEntry[]> ListAsync(CancellationToken ct) =>
        (await Read("SELECT ID,SirketKodu,Adi,Yil FROM dbo.Sirketler ORDER BY ID", ct)).Select(r => new CompanyCatalogEntry(Convert.ToInt32(r["ID"]), Convert.ToString(r["SirketKodu"]) ?? "", Convert.ToString(r["Adi"]) ?? "", r["Yil"] is int year ? year : null)).ToArray();
    /// <summary>
    /// A company without a database name throws InvalidOperationException.
    /// </summary>
    internal async Task<(string ConnectionString, string Database)> ResolveAsync(int companyId, CancellationToken ct)
    {
        var database = Convert.ToString((await Read("SELECT SirketKodu FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", companyId))).SingleOrDefault()?["SirketKodu"]);
        if (string.IsNullOrWhiteSpace(database)) throw new InvalidOperationException("Şirketin veritabanı tanımlı değil.");
        return (ConnectionString(settings.SystemConnectionString, database), database);
    }
    internal static string ConnectionString(string system, string database) => new SqlConnectionStringBuilder(system) { InitialCatalog = database }.ConnectionString;
    Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(settings.SystemConnectionString, sql, settings.CommandTimeoutSeconds, ct, args);
}
