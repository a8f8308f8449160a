/*
 * Serves the cheque/note receipt API: each request resolves the caller's ERP user and company,
 * checks one permission, opens a company connection and hands the work to a ChequeReceiptStore.
 * Access builds the per-request ChequeReceiptContext from system-database user and company rows
 * plus a JSON rules file. With chains Access, the connection and the store call. The endpoint
 * class maps routes onto these methods, and Result turns their return values and exceptions into
 * HTTP responses. The access check is repeated on every call; no state is kept between requests
 * beyond the injected services.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class ChequeReceiptService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IWebHostEnvironment environment, IHttpContextAccessor? http = null)
{
    /// <summary>
    /// Compared with the program the request came from; a request from any other program may not
    /// use the Ekle or Cikar permissions here.
    /// </summary>
    private const string Program = "4-2-4";
    /// <summary>
    /// Order matters: menu.YukleAsync must finish before AktifKullanici, SirketNo and AktifSirket
    /// are read. Permission failures throw before any system-database query runs.
    /// </summary>
    internal async Task<ChequeReceiptContext> Access(string permission, CancellationToken ct)
    {
        // Refuses with a CardRuleException when the ERP database is not configured or the demo
        // switch is on, so these financial records never reach a sample environment.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda çek bordrosu mali kayıtları kapalıdır.");
        var program = ChequeAccessOrigin.Program(http?.HttpContext);
        // Ekle and Cikar are refused outright for a foreign origin, while Oku and Duzenle still go
        // through CustomerPermission against that origin program. The CustomersAsync result
        // becomes the customer scope stored in BankContext.
        if (program != Program && permission is "Ekle" or "Cikar") throw new ErpAccessDeniedException(); await menu.YukleAsync(ct); var user = menu.AktifKullanici; var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program); if (!await identities.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        // The system connection is disposed when Access returns; both rows are read into memory
        // before that happens.
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // Single throws unless exactly one user row matches; the same holds for the company row
        // below. Result does not catch that exception.
        var userRow = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // The rules file is read and parsed on every call. A missing file or a missing
        // sourceDefaults/totalScale property throws.
        using var rules = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath, "Configuration", "cheque-receipt-rules.json")));
        // Only scales from 0 through 8 are accepted; for example 2 passes, while 9 or -1 raises a
        // CardRuleException.
        var total = rules.RootElement.GetProperty("sourceDefaults").GetProperty("totalScale").GetInt32(); if (total is < 0 or > 8) throw new CardRuleException("ERP çek toplam hassasiyeti geçersiz.");
        // Each flag uses "is true", so null, DBNull or non-boolean column values count as false.
        // The monthly interest rate is kept only when the column holds a decimal, and is otherwise
        // null. Confidential documents are allowed for admins or for users with
        // GizliBelgeKullanimi set. Customer read rights are checked against
        // CustomerService.Program, not against the origin program.
        var context = new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access); return new ChequeReceiptContext(context, user.Admin || userRow.GetValueOrDefault("GizliBelgeKullanimi") is true, company.GetValueOrDefault("CekVeSenetlerCariHareketlereDetayliAktarilsin") is true, company.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu") is true, company.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu") is true, Convert.ToString(company.GetValueOrDefault("Adi")) ?? "", Convert.ToString(userRow.GetValueOrDefault("AktifBolum")) ?? "", total, userRow.GetValueOrDefault("GizliBelgeOndeger") is true, company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true, company.GetValueOrDefault("AylikValorFaizOrani") is decimal r ? r : null, ChequeAccessOrigin.NoteOnly(program), await identities.CustomerPermission(user, "Oku", ct, CustomerService.Program), company.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin") is true, CustomerSalespersonAuthority.Enabled(company), company.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true);
    }
    private void Verify() { }
    /// <summary>
    /// The company connection is created only after Access succeeds. Because the store call is
    /// awaited inside the using scope, the connection stays open until the work completes.
    /// </summary>
    private async Task<object> With(string permission, Func<ChequeReceiptStore, Task<object>> f, CancellationToken ct)
    {
        var context = await Access(permission, ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await f(new ChequeReceiptStore(c, context, settings.CommandTimeoutSeconds, Verify));
    }
    /// <summary>
    /// Permission follows intent: inspect gives Oku; otherwise a positive id gives Duzenle and id 0
    /// gives Ekle. For example, id 0 with inspect false needs Ekle.
    /// </summary>
    internal Task<object> Open(int id, int type, int customer, bool inspect, CancellationToken ct, int operation = 0) => With(inspect ? "Oku" : id > 0 ? "Duzenle" : "Ekle", s => s.Open(id, type, customer, ct, operation), ct);
    internal Task<object> Lookup(string search, CancellationToken ct) => With("Oku", s => s.Lookup(search, ct), ct);
    internal Task<object> Cards(string search, int type, CancellationToken ct, int operation = 0) => With("Oku", s => s.Cards(search, type, ct, operation), ct);
    internal Task<object> Card(int id, DateTime date, int type, CancellationToken ct) => With("Oku", s => s.CardInfo(id, date, type, ct), ct);
    /// <summary>
    /// Document numbers are served under Ekle rather than Oku.
    /// </summary>
    internal Task<object> Numbers(int type, string? department, CancellationToken ct) => With("Ekle", s => s.Numbers(type, department, ct), ct);
    internal Task<object> Calculate(ChequeReceiptInput input, CancellationToken ct) => With("Oku", s => s.Calculate(input, ct), ct);
    internal Task<object> LineValues(ChequeReceiptLineEdit input, CancellationToken ct) => With("Oku", s => s.LineValues(input.Line, input.Action, input.Date, ct), ct);
    /// <summary>
    /// The permission depends on whether the input already has an Id. Types that
    /// ChequeOperationMode.Supported accepts are routed to SaveOperation, and all others to Save.
    /// </summary>
    internal Task<object> Save(ChequeReceiptInput input, CancellationToken ct) => With(input.Id > 0 ? "Duzenle" : "Ekle", s => ChequeOperationMode.Supported(input.Type) ? s.SaveOperation(input, ct) : s.Save(input, ct), ct);
    internal Task<object> Delete(ChequeReceiptCommand input, CancellationToken ct) => With("Cikar", s => s.Delete(input, ct), ct);
    internal Task<object> MarkPosted(ChequeReceiptCommand input, CancellationToken ct) => With("Duzenle", s => s.MarkPosted(input, ct), ct);
    internal Task<object> PrintCardIds(int id, CancellationToken ct) => With("Oku", s => s.PrintCardIds(id, ct), ct);
    internal Task<object> Attachment(int id, int fileId, CancellationToken ct) => With("Oku", s => s.AttachmentFile(id, fileId, ct), ct);
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        // A check/note receipt is a complete signed document. A client-selected subset
        // would print a misleading record that cannot be reconciled with the document,
        // cash, material/service, project and department journals it denormalizes.
        static bool Empty(Array? rows) => rows is null || rows.Length is 0;
        // Any deviation is rejected as an ArgumentException, which Result returns as 400. Only
        // module 6, type 3 or 13, a positive document id, customer 0, null or empty id filters and
        // visibility "all" are accepted.
        if (input.Module != 6 || input.Type is not (3 or 13) || input.DocumentId <= 0 || input.CustomerId != 0 || !Empty(input.CashIds) || !Empty(input.MaterialIds) || !Empty(input.ProjectIds) || !Empty(input.Departments) || input.Visibility != "all") throw new ArgumentException("Çek/senet bordrosu için tek belge seçin; kısmi mali çıktı hazırlanamaz.");
        // Type 13 is passed to the store as true. The Turkish amount-in-words function comes from
        // config. The cast throws if the store returns anything but a ReportDataSnapshot.
        var words = new ErpAmountWords(config); return (ReportDataSnapshot)await With("Oku", async s => await s.Report(input.DocumentId, input.Type == 13, catalog, words.Turkish, ct), ct);
    }

    internal Task<object> QuickCatalog(CancellationToken ct) => With("Ekle", s => s.QuickReturnCatalog(ct), ct);
    internal Task<object> QuickNotes(int bank, int customer, CancellationToken ct) => With("Ekle", s => s.QuickReturnNotes(bank, customer, ct), ct);

    /// <summary>
    /// With is bypassed because the invoice callback needs the same connection c. The store
    /// supplies its transaction tx, so the expense written by NoteReturnExpense runs on the same
    /// connection and transaction as the note return.
    /// </summary>
    internal async Task<object> QuickSave(QuickNoteReturn input, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await Access("Ekle", ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new ChequeReceiptStore(c, context, settings.CommandTimeoutSeconds, Verify).QuickReturnSave(input, ct, (tx, number) => invoices.NoteReturnExpense(c, tx, input, ct));
    }
}
internal static class ChequeReceiptEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Static related-party return routes are registered before `/{id:int}` so
        // ASP.NET Core cannot route `/quick-return/catalog` to the document reader.
        app.MapGet("/api/cheque-receipts/quick-return/catalog", (ChequeReceiptService s, CancellationToken ct) => Result(() => s.QuickCatalog(ct)));
        app.MapGet("/api/cheque-receipts/quick-return/notes", (int bank, int customer, ChequeReceiptService s, CancellationToken ct) => Result(() => s.QuickNotes(bank, customer, ct)));
        app.MapPost("/api/cheque-receipts/quick-return/save", (QuickNoteReturn input, ChequeReceiptService s, InvoiceEditorService invoices, CancellationToken ct) => Result(() => s.QuickSave(input, invoices, ct)));
        // Defaults apply when query values are absent: type 1, customer 0, inspect false and
        // operation 0.
        app.MapGet("/api/cheque-receipts/{id:int}", (int id, int? type, int? customerId, bool? inspect, int? operation, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Open(id, type ?? 1, customerId ?? 0, inspect ?? false, ct, operation ?? 0)));
        app.MapGet("/api/cheque-receipts/customers", (string? search, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Lookup(search ?? "", ct)));
        // The card list defaults to type 2; the single-card route below does the same.
        app.MapGet("/api/cheque-receipts/cards", (string? search, int? type, int? operation, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Cards(search ?? "", type ?? 2, ct, operation ?? 0)));
        // date has no default and is required in the query string.
        app.MapGet("/api/cheque-receipts/card/{id:int}", (int id, DateTime date, int? type, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Card(id, date, type ?? 2, ct)));
        app.MapGet("/api/cheque-receipts/numbers", (int type, string? department, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Numbers(type, department, ct)));
        app.MapPost("/api/cheque-receipts/calculate", (ChequeReceiptInput input, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/cheque-receipts/line-values", (ChequeReceiptLineEdit input, ChequeReceiptService s, CancellationToken ct) => Result(() => s.LineValues(input, ct)));
        app.MapPost("/api/cheque-receipts/save", (ChequeReceiptInput input, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/cheque-receipts/delete", (ChequeReceiptCommand input, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapPost("/api/cheque-receipts/mark-posted", (ChequeReceiptCommand input, ChequeReceiptService s, CancellationToken ct) => Result(() => s.MarkPosted(input, ct)));
        app.MapGet("/api/cheque-receipts/{id:int}/print-cards", (int id, ChequeReceiptService s, CancellationToken ct) => Result(() => s.PrintCardIds(id, ct)));
        app.MapGet("/api/cheque-receipts/{id:int}/files/{fileId:int}", (int id, int fileId, ChequeReceiptService s, CancellationToken ct) => Result(() => s.Attachment(id, fileId, ct)));
    }
    /// <summary>
    /// Every route's result and failure mapping passes through here, so a new exception type has to
    /// be added below to get a specific status code.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> f)
    {
        // A ChequeAttachmentFile is sent as an octet-stream download under its own name; any other
        // value becomes 200 JSON. ArgumentException and its subclasses give 400, overflow gives
        // 400 with a fixed message, CardRuleException uses its own status, denied access gives
        // 403, a missing company gives 409, and SqlException gives 503 with its error number. Any
        // other exception propagates unhandled.
        try { var r = await f(); return r is ChequeAttachmentFile file ? Results.File(file.Bytes, "application/octet-stream", file.Name) : Results.Ok(r); }
        catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Çek tutarı hesaplama sınırını aşıyor." }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Çek/senet bordrosu için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Çek bordrosu tamamlanamadı (SQL {e.Number}). Kayıt işlemi geri alındı.", statusCode: 503); }
    }
}
