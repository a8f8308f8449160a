/*
 * Serves the customer screens over HTTP. Every service call goes through With, which loads the
 * active user and company, works out the user's customer access for the customer program, checks
 * one right, opens a company connection and hands it to the action with a BankContext. Visible
 * turns that access into SQL conditions and parameters on a command, and Customer uses them to
 * refuse hidden customers before risk, receipt or salesperson data is read. CustomerEndpoints maps
 * the routes, and Result turns the service's exceptions into HTTP answers.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// With no values given, a query asks for page 1 of 50 rows sorted by code in ascending order.
/// </summary>
internal sealed record CustomerListQuery(int Page = 1, int PageSize = 50, string Sort = "code", bool Descending = false, string? Search = null, Dictionary<string, string>? Filters = null);
/// <summary>
/// Version is the value read with the grants, so a save can detect that they changed in another
/// session.
/// </summary>
internal sealed record SalespersonGrants(int[] People, string Version);

/// <summary>
/// The customer screens: the customers list, customer vouchers, a customer's risk and its
/// salesperson grants, within the user's customer access and its rights on the customer program.
/// </summary>
internal sealed class CustomerService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// The program code under which both customer access and rights are looked up.
    /// </summary>
    internal const string Program = "4-1-10";
    int Timeout => settings.CommandTimeoutSeconds;
    /// <summary>
    /// The steps go in this order: settings, menu load, customer access, right, connection. The
    /// connection exists only for the action and is disposed when it finishes.
    /// </summary>
    async Task<object> With(string permission, Func<SqlConnection, BankContext, Task<object>> action, CancellationToken ct)
    {
        if (!settings.Configured) throw new CardRuleException("Cari hesap ekranları için ERP şirket bağlantısı gerekir.", 409);
        await menu.YukleAsync(ct); var user = menu.AktifKullanici!;
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, Program);
        // The right named by the caller (Oku, Duzenle and so on) is checked after access is
        // loaded, and a missing right is reported as access denied.
        if (!await identities.CustomerPermission(user, permission, ct, Program)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await action(c, new BankContext(menu.SirketNo, menu.AktifSirket!.Id, user.Id, user.DisplayName, access));
    }
    /// <summary>
    /// A customer is visible when its authority code is blank or granted and its type is not hidden.
    /// </summary>
    static string Visible(SqlCommand command, BankContext bank)
    {
        // @company is always added, even for unrestricted users, because every caller's SQL uses
        // it.
        command.Parameters.AddWithValue("@company", bank.Company);
        if (bank.Access.Unrestricted) return "";
        // More than 500 codes or hidden types is refused, which caps the number of parameters one
        // command can carry.
        if (bank.Access.Codes.Count > 500 || bank.Access.HiddenTypes.Count > 500) throw new ErpAccessDeniedException();
        // Each granted code becomes a parameter @code0, @code1 and so on. With no codes the list
        // is NULL, so only customers with a blank code pass.
        var codes = bank.Access.Codes.Select((v, i) => { command.Parameters.AddWithValue("@code" + i, v); return "@code" + i; }).DefaultIfEmpty("NULL");
        var types = bank.Access.HiddenTypes.Select((v, i) => { command.Parameters.AddWithValue("@type" + i, v); return "@type" + i; }).ToArray();
        // A blank or null authority code always passes; a null type is compared as 0.
        return $" AND (NULLIF(YetkiKodu,N'') IS NULL OR YetkiKodu IN({string.Join(',', codes)}))" + (types.Length == 0 ? "" : $" AND COALESCE(Turu,0) NOT IN({string.Join(',', types)})");
    }
    /// <summary>
    /// The customer's primary salesperson; a customer the user cannot see is refused.
    /// </summary>
    async Task<int> Customer(SqlConnection c, BankContext bank, int id, CancellationToken ct)
    {
        await using var q = new SqlCommand { Connection = c, CommandTimeout = Timeout };
        // The visibility conditions are appended to this lookup, so a hidden customer reads
        // exactly like a missing one.
        q.CommandText = "SELECT PlasiyerId FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company" + Visible(q, bank); q.Parameters.AddWithValue("@id", id);
        await using var r = await q.ExecuteReaderAsync(ct);
        // A null salesperson is returned as 0; no row at all means access denied.
        return await r.ReadAsync(ct) ? r.IsDBNull(0) ? 0 : r.GetInt32(0) : throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// The customers with the definition's columns, filtered, searched and sorted only on the
    /// columns that it allows, a page at a time.
    /// </summary>
    internal Task<object> Customers(CustomerListQuery q, CancellationToken ct) => With("Oku", async (c, bank) =>
    {
        var columns = CustomerScreen.Definition.Columns;
        // Sorting is allowed only on a field the definition marks sortable, so the column name in
        // ORDER BY always comes from the definition.
        var sort = columns.FirstOrDefault(x => x.Field == q.Sort && x.Sortable) ?? throw new ArgumentException("Bu sütuna göre sıralanamaz.");
        // Pages start at 1, a page holds 1 to 200 rows, and the search can be at most 100
        // characters.
        if (q.Page < 1 || q.PageSize is < 1 or > 200 || q.Search?.Length > 100) throw new ArgumentException("Cari hesap sorgusu geçersiz.");
        await using var x = new SqlCommand { Connection = c, CommandTimeout = Timeout };
        // Grid filters are built only on filterable columns, each given as text or number, and
        // each field maps to its source column.
        var where = "SirketKodu=@company" + Visible(x, bank) + " AND " + GridSqlFilters.Build(q.Filters, x, columns.Where(k => k.Filterable).ToDictionary(k => k.Field, k => k.Kind == "text" ? "text" : "number"), columns.ToDictionary(k => k.Field, k => k.Source));
        // The search is matched as a substring of every filterable text column, with null read as
        // empty.
        if (!string.IsNullOrWhiteSpace(q.Search)) { x.Parameters.AddWithValue("@search", q.Search.Trim()); where += " AND (" + string.Join(" OR ", columns.Where(k => k.Filterable && k.Kind == "text").Select(k => $"CHARINDEX(@search,COALESCE([{k.Source}],N''))>0")) + ")"; }
        x.Parameters.AddWithValue("@skip", (q.Page - 1) * q.PageSize); x.Parameters.AddWithValue("@take", q.PageSize);
        // Two statements in one batch: the total count, then one page. CariId breaks sort ties so
        // that paging stays stable.
        x.CommandText = $"SELECT COUNT(*) FROM dbo.CariListe WHERE {where}; SELECT {string.Join(',', columns.Select(k => $"[{k.Source}]"))} FROM dbo.CariListe WHERE {where} ORDER BY [{sort.Source}] {(q.Descending ? "DESC" : "ASC")},CariId OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        await using var r = await x.ExecuteReaderAsync(ct);
        // The first result set is the count; the reader then moves on to the page rows.
        await r.ReadAsync(ct); var total = r.GetInt32(0); await r.NextResultAsync(ct);
        List<Dictionary<string, object?>> items = [];
        while (await r.ReadAsync(ct)) items.Add(columns.Select((k, i) => (k.Field, Value: r.IsDBNull(i) ? null : r.GetValue(i))).ToDictionary(p => p.Field, p => p.Value));
        return new { total, items };
    }, ct);

    internal Task<object> Vouchers(CustomerVoucherQuery q, CancellationToken ct) => With("Oku", async (c, bank) =>
    {
        var user = menu.AktifKullanici!;
        // The list carries the user's add, edit and delete rights so the screen can offer only
        // those actions.
        var permissions = new { add = await identities.CustomerPermission(user, "Ekle", ct, Program), edit = await identities.CustomerPermission(user, "Duzenle", ct, Program), delete = await identities.CustomerPermission(user, "Cikar", ct, Program) };
        return await new CustomerVoucherReadStore(c, bank, Timeout).List(q, ct, permissions);
    }, ct);
    internal Task<object> Voucher(int id, CancellationToken ct) => With("Oku", (c, bank) => new CustomerVoucherReadStore(c, bank, Timeout).Open(id, ct), ct);

    /// <summary>
    /// A customer movement's receipt with its amounts in words.
    /// </summary>
    internal async Task<ReportDataSnapshot> Receipt(int id, CancellationToken ct) => (ReportDataSnapshot)await With("Oku", async (c, bank) =>
    {
        var table = await CustomerReceiptReader.Read(c, null, bank.Company, id, Timeout, ct);
        // The receipt's customer must be visible; Single requires exactly one row in the receipt
        // table.
        await Customer(c, bank, Convert.ToInt32(table.Rows.Single()["CariId"]), ct);
        CustomerReceiptReader.AmountWords(table, configuration);
        return new ReportDataSnapshot([table]);
    }, ct);

    internal Task<object> Risk(int id, CancellationToken ct) => With("Oku", async (c, bank) =>
    {
        // The visibility check comes before any risk figure is read. Planned payment risk is read
        // twice, the second time with the extra flag set.
        await Customer(c, bank, id, ct);
        return new
        {
            risk = await CustomerRiskReader.Read(c, null, bank.Company, id, Timeout, ct), breakdown = await CustomerRiskReader.Breakdown(c, null, bank.Company, id, Timeout, ct),
            plannedPayment = await CustomerRiskReader.PlannedPaymentRisk(c, null, bank.Company, id, Timeout, ct), plannedPaymentForeign = await CustomerRiskReader.PlannedPaymentRisk(c, null, bank.Company, id, Timeout, ct, true),
            orderControl = await CustomerRiskReader.OrderControl(c, null, bank.Company, id, Timeout, ct)
        };
    }, ct);

    internal Task<object> Salespeople(int id, CancellationToken ct) => With("Oku", async (c, bank) =>
    {
        var primary = await Customer(c, bank, id, ct); var people = await CustomerSalespersonList.Read(c, null, bank.Company, id, Timeout, ct);
        // The version is computed from the list just read, and a later save must send it back.
        return new { primary, people, version = CustomerSalespersonList.Version(people) };
    }, ct);
    /// <summary>
    /// Replaces the grants in one serializable transaction once the version read with them still
    /// holds; the primary salesperson stays granted.
    /// </summary>
    internal Task<object> SaveSalespeople(int id, SalespersonGrants input, CancellationToken ct) => With("Duzenle", async (c, bank) =>
    {
        // Visibility and the primary salesperson are checked before the transaction starts.
        var primary = await Customer(c, bank, id, ct);
        await using (var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct))
        {
            // The grants are read again inside the transaction and compared with the client's
            // version; any difference means 409 and nothing is saved.
            if (CustomerSalespersonList.Version(await CustomerSalespersonList.Read(c, tx, bank.Company, id, Timeout, ct)) != input.Version) throw new CardRuleException("Satış temsilcisi yetkileri başka bir oturumda değişti. Yenileyip tekrar deneyin.", 409);
            // A null People list saves as empty. The primary salesperson is passed in so Save can
            // keep it granted.
            await CustomerSalespersonList.Save(c, tx, bank.Company, id, primary, input.People ?? [], Timeout, ct);
            await tx.CommitAsync(ct);
        }
        // The list is read again after commit, so the response carries the version for the next
        // save.
        var people = await CustomerSalespersonList.Read(c, null, bank.Company, id, Timeout, ct);
        return new { primary, people, version = CustomerSalespersonList.Version(people) };
    }, ct);
}

internal static class CustomerEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The screen definition is served without the service, so no access check runs for it.
        app.MapGet("/api/screens/customers", () => Results.Ok(CustomerScreen.Definition));
        app.MapPost("/api/customers", async (CustomerListQuery query, CustomerService s, CancellationToken ct) => await Result(() => s.Customers(query, ct)));
        app.MapGet("/api/customers/{id:int}/risk", async (int id, CustomerService s, CancellationToken ct) => await Result(() => s.Risk(id, ct)));
        app.MapGet("/api/customers/{id:int}/salespeople", async (int id, CustomerService s, CancellationToken ct) => await Result(() => s.Salespeople(id, ct)));
        app.MapPost("/api/customers/{id:int}/salespeople", async (int id, SalespersonGrants input, CustomerService s, CancellationToken ct) => await Result(() => s.SaveSalespeople(id, input, ct)));
        app.MapPost("/api/customer-vouchers", async (CustomerVoucherQuery query, CustomerService s, CancellationToken ct) => await Result(() => s.Vouchers(query, ct)));
        app.MapGet("/api/customer-vouchers/{id:int}", async (int id, CustomerService s, CancellationToken ct) => await Result(() => s.Voucher(id, ct)));
    }
    /// <summary>
    /// Argument errors give 400, card rule errors their own status, access errors 403, a missing
    /// company selection 409, and SQL errors 503 with the SQL error number. Any other exception
    /// passes through.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Cari hesap işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Cari hesap işlemi tamamlanamadı (SQL {ex.Number}).", statusCode: 503); }
    }
}
