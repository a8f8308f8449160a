/*
 * Returns a cash box's movements, checking in order that the ERP company connection is configured,
 * that the active user has read permission for program 4-3-1, and that the user may use the box's
 * authority code. It reads the company's flags over the system connection to build a
 * CashWriteContext. That context then drives the box check, the description column and the removal
 * of rows from departments the user lacks. Map exposes this as a GET endpoint.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A cash box's movements with their descriptions, for a user allowed the box's authority code;
/// movements of departments the user lacks are left out.
/// </summary>
internal sealed class CashMovementService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal const string Program = "4-3-1";
    internal async Task<object> Movements(int cashId, DateTime? from, DateTime? to, CancellationToken ct)
    {
        if (!settings.Configured) throw new CardRuleException("Kasa ekranları için ERP şirket bağlantısı gerekir.", 409);
        // YukleAsync must finish before AktifKullanici, SirketNo and AktifSirket are read, because
        // every later step takes the user and the company from the menu.
        await menu.YukleAsync(ct); var user = menu.AktifKullanici!;
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        if (!await identities.CustomerPermission(user, "Oku", ct, Program)) throw new ErpAccessDeniedException();
        Dictionary<string, object?> company;
        await using (var system = menu.SistemBaglantisiOlustur()) { await system.OpenAsync(ct); company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single(); }
        // The "is true" tests make a missing, null or false column read as false.
        var context = new CashWriteContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, user.Admin, false, false, access.Codes, access.Departments,
            company.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true, company.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu") is true, company.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu") is true, access.HiddenTypes);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var box = (await SqlRowReader.Read(c, null, "SELECT YetkiKodu FROM dbo.KasaKartlari WHERE ID=@cash AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@cash", cashId), ("@company", context.Company))).SingleOrDefault();
        // A missing box and a box with a forbidden authority code get the same denial, so the
        // response does not show whether the box exists.
        if (box is null || !context.CanCode(box["YetkiKodu"])) throw new ErpAccessDeniedException();
        await using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", context.Company); q.Parameters.AddWithValue("@cash", cashId);
        // The end bound moves to the next day's midnight and is compared with "<", so movements at
        // any time on the last day are included. A bound that is left out becomes NULL, and its
        // condition in the query is then skipped.
        q.Parameters.AddWithValue("@from", (object?)from ?? DBNull.Value); q.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? DBNull.Value);
        q.CommandText = $"SELECT h.ID,h.Tarih,h.Turu,h.Giris,h.Cikis,h.BolumKodu,h.Aciklama,{CashDescriptionSql.Build(q, context, "h.KarsiKasaId")} Aciklamasi FROM dbo.KasaHareketleri h WHERE h.KasaId=@cash AND h.SirketKodu=@company AND (@from IS NULL OR h.Tarih>=@from) AND (@to IS NULL OR h.Tarih<@to) ORDER BY h.Tarih,h.ID";
        List<Dictionary<string, object?>> rows = [];
        await using (var r = await q.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) rows.Add(Enumerable.Range(0, r.FieldCount).ToDictionary(r.GetName, i => r.IsDBNull(i) ? null : r.GetValue(i)));
        // Rows are filtered by department here in memory, after the SQL has run, using each row's
        // BolumKodu.
        return new { movements = rows.Where(row => context.CanDepartment(row["BolumKodu"])) };
    }
    internal static void Map(WebApplication app) => app.MapGet("/api/cash/{id:int}/movements", async (int id, DateTime? from, DateTime? to, CashMovementService s, CancellationToken ct) =>
    {
        // Only these four exception types become problem responses: rule errors keep their own
        // status, denials give 403, a missing company selection gives 409, and SQL errors give 503
        // with the SQL error number. Any other exception propagates.
        try { return Results.Ok(await s.Movements(id, from, to, ct)); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Kasa işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Kasa hareketleri okunamadı (SQL {e.Number}).", statusCode: 503); }
    });
}
