/*
 * Reads and saves a user's KPI settings on the system database. UserManagementStore runs SQL on
 * the caller's connection and transaction through SqlRowReader. UserKpiService lets only admins
 * in, builds the view from the stored state and guards saves with a scope of user and company and
 * with a hash of the state, so a save made from a stale screen or another session is refused.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The user form's reads and writes on the system database, on the caller's connection and
/// transaction.
/// </summary>
internal sealed class UserManagementStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// UPDLOCK and HOLDLOCK keep the row locked until the caller's transaction ends, so the row
    /// cannot change between this read and a write. Null is returned when there is no user with
    /// this Id.
    /// </summary>
    internal async Task<Dictionary<string, object>?> Row(SqlConnection connection, SqlTransaction? transaction, int id, CancellationToken ct) =>
        (await Read(connection, transaction, "SELECT * FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", id))).SingleOrDefault();
    internal async Task<List<Dictionary<string, object>>> Read(SqlConnection connection, SqlTransaction? transaction, string sql, CancellationToken ct, params (string, object?)[] args) =>
        (await SqlRowReader.Read(connection, transaction, sql, settings.CommandTimeoutSeconds, ct, args))!;
    /// <summary>
    /// Runs a statement and discards any rows it returns; a transaction is always required.
    /// </summary>
    internal Task Execute(SqlConnection connection, SqlTransaction transaction, string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, settings.CommandTimeoutSeconds, ct, args);
}

/// <summary>
/// The KPI part of the user form, for admins: each widget's Aktif and Sira (from the stored JSON,
/// else from the legacy columns), the column count and HideHome, saved under a version.
/// </summary>
internal sealed class UserKpiService(FormMenu menu, ErpDatabaseSettings settings, UserKpiPermissionStore store)
{
    /// <summary>
    /// The active user and company Ids; Save refuses a request whose scope no longer matches.
    /// </summary>
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";
    /// <summary>
    /// The menu must load first. Only an admin user passes, and anyone else gets access denied.
    /// </summary>
    async Task Demand(CancellationToken ct) { await menu.YukleAsync(ct); if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// The version is a SHA-256 hex hash of the KPI state together with the user's flag and order
    /// columns of non-extra fields and the column count, so a change to any of them changes the
    /// version.
    /// </summary>
    static string Version(Dictionary<string, object> state) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { kpi = state["kpi"], user = UserKpiPermissions.Fields.Where(f => !f.Extra).SelectMany(f => new[] { f.Flag!, f.Order! }).Append("Yeni2025AnaMenuSutunSayisi").Select(k => ((Dictionary<string, object>)state["user"]).GetValueOrDefault(k)) })));
    object View(int id, Dictionary<string, object> state)
    {
        var user = (Dictionary<string, object>)state["user"]; var kpi = UserKpiPermissionStore.Settings(state);
        var json = UserKpiPermissions.Parse(Convert.ToString(kpi.GetValueOrDefault("WidgetAyar")));
        var widgets = UserKpiPermissions.Fields.ToDictionary(f => f.Tag, f =>
        {
            // The legacy columns give the defaults that are used when the stored JSON has no value
            // for this widget.
            var (active, order) = UserKpiPermissions.Fallback(f, user);
            var node = UserKpiPermissions.Find(json, f.Tag) as JsonObject;
            return new { label = f.Label, aktif = UserKpiPermissions.Value(node, "Aktif", active), sira = UserKpiPermissions.Value(node, "Sira", order) };
        });
        // hideHome is true only when the stored value is the boolean true.
        return new { id, scope = Scope, version = Version(state), widgets, columns = Convert.ToInt32(user.GetValueOrDefault("Yeni2025AnaMenuSutunSayisi") ?? 0), hideHome = kpi.GetValueOrDefault("AnaSayfaKpiGizle") is true };
    }
    internal async Task<object> Read(int id, CancellationToken ct)
    {
        await Demand(ct);
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        return View(id, await store.State(c, null, id, ct));
    }
    /// <summary>
    /// One serializable transaction: the state is read under lock, its version checked, then saved.
    /// </summary>
    internal async Task<object> Save(UserKpiSave input, CancellationToken ct)
    {
        await Demand(ct);
        // The scope is checked before any connection is opened.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await using (var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct))
        {
            // The state is read inside the serializable transaction, so it cannot change between
            // the version check and the save.
            var state = await store.State(c, tx, input.Id, ct);
            if (Version(state) != input.Version) throw new CardRuleException("Kullanıcı KPI ayarları başka bir oturumda değişti. Yenileyip tekrar deneyin.", 409);
            await store.Save(c, tx, input.Id, input, UserKpiPermissionStore.Settings(state), (Dictionary<string, object>)state["user"], ct);
            await tx.CommitAsync(ct);
        }
        // The state is read again after commit, so the response carries the new version.
        return View(input.Id, await store.State(c, null, input.Id, ct));
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/users/{id:int}/kpi", async (int id, UserKpiService s, CancellationToken ct) => await Result(() => s.Read(id, ct)));
        app.MapPost("/api/users/kpi", async (UserKpiSave input, UserKpiService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
    }
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Kullanıcı yönetimi yalnız admin kullanıcılar içindir.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Kullanıcı ayarları okunamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
