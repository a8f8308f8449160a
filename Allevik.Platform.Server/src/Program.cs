/*
 * Configures and runs the web host. It registers shared singletons and per-request services, sets
 * up cookie authentication and a license-seat step that runs on every request, and then maps each
 * feature's endpoints before blocking in Run. CashWriteContext carries a user's company, option
 * flags and permitted authority codes and departments. Its checks decide which codes and
 * departments a caller may touch.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Allevik.Reporting.Infrastructure;

namespace Allevik.Platform.Server;

internal sealed record CashWriteContext(string Company, int CompanyId, int UserId, string UserName, bool Admin, bool ChangeApproved, bool LockCash, IReadOnlyList<string> Codes, IReadOnlyList<string> Departments, bool ProjectRequired, bool SalespersonRequired, bool PurchaseSalespersonRequired, IReadOnlyList<short>? HiddenCustomerTypes = null, bool AccountingPrompt = false, bool LimitNumber = false, bool CanHidden = false, bool HiddenDefault = false, bool TriState = false, IReadOnlyList<string>? CompanyDepartments = null, bool ClosingPrompt = false, decimal CashLimit = 0m, bool AuthorizedSalesperson = false)
{
    /// <summary>
    /// For UserId 7, Company "A" and CompanyId 3, this gives "7:A:3".
    /// </summary>
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";

    /// <summary>
    /// Blank values pass here through CashAccountScope.Allows.
    /// </summary>
    internal bool CanCode(object? value) => CashAccountScope.Allows(Admin, Codes, value);
    /// <summary>
    /// By contrast, a null or blank value passes here only for admins or when "" is itself listed
    /// in Departments.
    /// </summary>
    internal bool CanDepartment(object? value) => Admin || Departments.Contains(Convert.ToString(value) ?? "");
}

/// <summary>
/// Builds the web server from appsettings.json and the command line: the services that the
/// handlers take, cookie authentication and every route.
/// </summary>
internal sealed class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => o.Cookie.Name = "Allevik.Platform");
        // Singletons are shared by all requests, so they must tolerate concurrent use.
        builder.Services.AddSingleton<ErpDatabaseSettings>().AddSingleton<SqlCompanyCatalog>().AddSingleton<AutomaticUpdateStore>().AddSingleton<UserAccountStore>()
            .AddSingleton<WebServerLicense>().AddSingleton<WebSoapLicenseStore>().AddSingleton<UserManagementStore>().AddSingleton<UserKpiPermissionStore>().AddSingleton<ReportDataCatalog>();
        // Services that hold the request's user and company live per request.
        builder.Services.AddHttpClient<WebLicenseSoapClient>();
        builder.Services.AddScoped<FormMenu>().AddScoped<ErpIdentityService>().AddScoped<UserAccountService>().AddScoped<WebPreferencesStore>().AddScoped<AutomaticUpdateService>()
            .AddScoped<ChequeReceiptService>().AddScoped<CustomerService>().AddScoped<CashMovementService>().AddScoped<UserKpiService>().AddScoped<ChequeWorkspaceService>().AddScoped<InvoiceEditorService>();
        var app = builder.Build();
        app.UseAuthentication();
        // This runs after UseAuthentication, so the request's identity is resolved before
        // LicenseSeat.Assign. It is awaited before any endpoint executes.
        app.Use(async (context, next) => { await LicenseSeat.Assign(context); await next(); });
        ErpSignInEndpoints.Map(app);
        UserAccountEndpoints.Map(app);
        WebPreferencesStore.Map(app);
        WebLicenseSummaryService.Map(app);
        AutomaticUpdateService.Map(app);
        ChequeReceiptEndpoints.Map(app);
        ChequeTrackingEndpoints.Map(app);
        ChequeTrackingEndpoints.MapCards(app);
        CustomerEndpoints.Map(app);
        CashMovementService.Map(app);
        UserKpiService.Map(app);
        ReportDataEndpoints.Map(app);
        // Run blocks until the host shuts down.
        app.Run();
    }
}
