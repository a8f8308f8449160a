using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using Allevik.Reporting.Infrastructure;

namespace Allevik.Platform.Server;

/// <summary>
/// ConnectionStrings:SystemDb and Platform:CommandTimeoutSeconds. Without a system connection
/// string the server runs in demo mode.
/// </summary>
internal sealed class ErpDatabaseSettings(IConfiguration configuration)
{
    internal string SystemConnectionString { get; } = configuration.GetConnectionString("SystemDb") ?? "";
    internal int CommandTimeoutSeconds { get; } = configuration.GetValue("Platform:CommandTimeoutSeconds", 30);
    internal bool Configured => SystemConnectionString.Length > 0;
}

internal sealed class ErpAccessDeniedException() : Exception("Bu işlem için yetkiniz bulunmuyor.");
internal sealed class CompanySelectionRequiredException() : Exception("Önce şirket seçin.");

internal sealed record ErpIdentity(int Id, string DisplayName, bool Admin);
internal sealed record FormMenuCompany(int Id, string Code, string Name);

/// <summary>
/// The request's ERP session: the signed-in user and the chosen company of the cookie's claims,
/// loaded once per request. SirketNo is the company code, which is also its database name.
/// </summary>
internal sealed class FormMenu(IHttpContextAccessor http, ErpDatabaseSettings settings)
{
    internal const string UserClaim = "erpUserId", CompanyClaim = "erpCompanyId";
    internal ErpIdentity? AktifKullanici { get; private set; }
    internal FormMenuCompany? AktifSirket { get; private set; }
    internal string SirketNo => AktifSirket?.Code ?? "";
    internal async Task YukleAsync(CancellationToken ct)
    {
        if (AktifSirket is not null) return;
        var claims = http.HttpContext?.User;
        if (!settings.Configured || !int.TryParse(claims?.FindFirstValue(UserClaim), out var userId)) throw new ErpAccessDeniedException();
        await using var c = SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var user = (await SqlRowReader.Read(c, null, "SELECT AdiSoyadi,AdminYetki FROM dbo.Kullanicilar WHERE ID=@id AND Aktif=1", settings.CommandTimeoutSeconds, ct, ("@id", userId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        AktifKullanici = new(userId, Convert.ToString(user["AdiSoyadi"]) ?? "", user["AdminYetki"] is true);
        if (!int.TryParse(claims!.FindFirstValue(CompanyClaim), out var companyId)) throw new CompanySelectionRequiredException();
        var company = (await SqlRowReader.Read(c, null, "SELECT SirketKodu,Adi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", companyId))).SingleOrDefault() ?? throw new CompanySelectionRequiredException();
        AktifSirket = new(companyId, Convert.ToString(company["SirketKodu"]) ?? "", Convert.ToString(company["Adi"]) ?? "");
    }
    internal SqlConnection SistemBaglantisiOlustur() => new(settings.SystemConnectionString);
    internal SqlConnection SirketBaglantisiOlustur() => new(SqlCompanyCatalog.ConnectionString(settings.SystemConnectionString, SirketNo));
}

/// <summary>
/// The customers a user may see in a company. Unrestricted skips every filter.
/// </summary>
internal sealed record CustomerAccess(bool Unrestricted, IReadOnlyList<string> Codes, IReadOnlyList<string> Departments, IReadOnlyList<short> HiddenTypes);

internal sealed class ErpIdentityService(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Admins are unrestricted. Others get the authority codes (Tur 'YetkiKodu'), departments
    /// ('BolumKodu') and hidden customer types ('CariTuru') of their rows for the company.
    /// </summary>
    internal async Task<CustomerAccess> CustomersAsync(ErpIdentity user, string company, CancellationToken ct, string program = "")
    {
        if (user.Admin) return new(true, [], [], []);
        var rows = await Read("SELECT Tur,Deger FROM dbo.KullaniciCariKapsami WHERE KullaniciId=@user AND SirketKodu=@company", ct, ("@user", user.Id), ("@company", company));
        string[] Of(string kind) => rows.Where(r => Equals(r["Tur"], kind)).Select(r => Convert.ToString(r["Deger"]) ?? "").ToArray();
        return new(false, Of("YetkiKodu"), Of("BolumKodu"), Of("CariTuru").Select(short.Parse).ToArray());
    }
    /// <summary>
    /// Admins may do everything; others what their row for the program grants: Oku, Ekle, Duzenle
    /// or Cikar.
    /// </summary>
    internal async Task<bool> CustomerPermission(ErpIdentity user, string permission, CancellationToken ct, string program = "")
    {
        if (user.Admin) return true;
        if (permission is not ("Oku" or "Ekle" or "Duzenle" or "Cikar")) return false;
        var rows = await Read("SELECT Oku,Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE KullaniciId=@user AND ProgramKodu=@program", ct, ("@user", user.Id), ("@program", program));
        return rows.Any(r => r[permission] is true);
    }
    Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(settings.SystemConnectionString, sql, settings.CommandTimeoutSeconds, ct, args);
}

internal sealed record BankContext(string Company, int CompanyId, int UserId, string UserName, CustomerAccess Access);

internal sealed record ChequeReceiptContext(BankContext Bank, bool Secret, bool DetailedCustomerMovements, bool SalespersonRequired, bool PurchaseSalespersonRequired, string CompanyName, string Department, int TotalScale, bool SecretDefault, bool ActualSecretLayout, decimal? MonthlyValorRate, bool? NoteOnly, bool CustomerRead, bool InstantAccounting, bool AuthorizedSalesperson, bool PurchaseProjectRequired);

internal sealed record ChequeWorkspaceContext(ChequeReceiptContext Receipt, bool CardStatusLocked, bool Admin);

internal static class SqlRowReader
{
    /// <summary>
    /// Runs a batch with its parameters (null sent as DBNull) and returns the rows of its last
    /// result set, keyed by column name; a DB NULL reads as null.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction, string sql, int timeout, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        List<Dictionary<string, object?>> rows = [];
        do
        {
            if (reader.FieldCount == 0) continue;
            rows = [];
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        } while (await reader.NextResultAsync(ct));
        return rows;
    }
    /// <summary>
    /// The same on a connection of its own.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(string connectionString, string sql, int timeout, CancellationToken ct, params (string Name, object? Value)[] parameters)
    { await using var c = new SqlConnection(connectionString); await c.OpenAsync(ct); return await Read(c, null, sql, timeout, ct, parameters); }
}

/// <summary>
/// Stand-in for the ERP's sign-in service, which is not part of this code: it signs in an existing,
/// active Kullanicilar row without a password, lets it choose a company of Sirketler and signs it out.
/// </summary>
internal static class ErpSignInEndpoints
{
    internal sealed record SignIn(int UserId);
    internal sealed record CompanyChoice(int CompanyId);
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/auth/sign-in", async (SignIn input, HttpContext context, ErpDatabaseSettings settings, CancellationToken ct) =>
        {
            if (!settings.Configured) return Results.Problem(title: "Örnek ortamda oturum açılamaz.", statusCode: 409);
            if ((await Read(settings, "SELECT ID FROM dbo.Kullanicilar WHERE ID=@id AND Aktif=1", ct, input.UserId)).Count != 1) return Results.Problem(title: "Kullanıcı bulunamadı veya etkin değil.", statusCode: 403);
            await Issue(context, (FormMenu.UserClaim, input.UserId));
            return Results.Ok(new { userId = input.UserId });
        });
        app.MapPost("/api/auth/company", async (CompanyChoice input, HttpContext context, ErpDatabaseSettings settings, CancellationToken ct) =>
        {
            if (!int.TryParse(context.User.FindFirstValue(FormMenu.UserClaim), out var user)) return Results.Unauthorized();
            if ((await Read(settings, "SELECT ID FROM dbo.Sirketler WHERE ID=@id", ct, input.CompanyId)).Count != 1) return Results.Problem(title: "Şirket bulunamadı.", statusCode: 404);
            await Issue(context, (FormMenu.UserClaim, user), (FormMenu.CompanyClaim, input.CompanyId));
            return Results.Ok(new { userId = user, companyId = input.CompanyId });
        });
        app.MapPost("/api/auth/sign-out", async (HttpContext context) => { await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme); return Results.Ok(); });
    }
    static Task Issue(HttpContext context, params (string Type, int Value)[] claims) =>
        context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value.ToString())), CookieAuthenticationDefaults.AuthenticationScheme)));
    static Task<List<Dictionary<string, object?>>> Read(ErpDatabaseSettings settings, string sql, CancellationToken ct, int id) => SqlRowReader.Read(settings.SystemConnectionString, sql, settings.CommandTimeoutSeconds, ct, ("@id", id));
}
