/*
 * Works out each request's licence seat and stores it in HttpContext.Items under "webLicenseSeat".
 * The seat's limit comes from the licence service's SOAP state, and its usage is the count of
 * unexpired web sessions in the system database. LicenseSeat.Assign asks WebServerLicense, which
 * wraps WebLicenseSoapClient and turns transport, parse and timeout failures into a null state.
 * The client posts a SOAP envelope to Licensing:ServiceUrl and reads back the single
 * <action>Result element. WebActiveSessions also checks whether the current user may read the
 * active sessions screen. WebLicensePackageCatalog maps package codes to display names and base
 * modules, and lists the add-on modules.
 */
using System.Text;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The request's licence seat: the web users of the licence, the active web sessions, and whether
/// this request may use a seat. Without a licence state nobody gets one.
/// </summary>
internal sealed record LicenseSeat(int Limit, int Used, bool Allowed)
{
    internal static async Task Assign(HttpContext context)
    {
        var state = await context.RequestServices.GetRequiredService<WebServerLicense>().CurrentState(context.RequestAborted);
        // With no state or no package settings the limit falls to 0.
        var limit = state?.Settings?.KullaniciSayisi ?? 0;
        // Sessions are counted only when the service gave a state, so an unreachable service costs
        // no database query and leaves the seat at 0 of 0.
        var used = state is null ? 0 : await WebActiveSessions.Count(context.RequestServices.GetRequiredService<ErpDatabaseSettings>(), context.RequestAborted);
        // A seat needs package settings and usage no higher than the limit: with a limit of 5, 5
        // sessions are allowed and 6 are not.
        context.Items["webLicenseSeat"] = new LicenseSeat(limit, used, state?.Settings is not null && used <= limit);
    }
}

/// <summary>
/// The licence state, only as the licence service reports it: null when the service cannot be
/// reached or answers nothing usable.
/// </summary>
internal sealed class WebServerLicense(WebLicenseSoapClient soap)
{
    internal async Task<WebSoapLicenseState?> CurrentState(CancellationToken ct)
    {
        // The caller's own abort propagates, but a cancellation that the caller's token did not
        // request (such as an HttpClient timeout) gives null like the other listed failures. Any
        // other exception type still propagates.
        try { return await soap.State(ct); }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or System.Xml.XmlException || e is OperationCanceledException && !ct.IsCancellationRequested) { return null; }
    }
}

/// <summary>
/// The licence service's SOAP calls, at Licensing:ServiceUrl.
/// </summary>
internal sealed class WebLicenseSoapClient(HttpClient http, IConfiguration configuration)
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Ns = "urn:allevik:licensing";
    async Task<XElement> Call(string action, CancellationToken ct, params (string Name, object Value)[] args)
    {
        // Builds Envelope/Body/<action> in the licensing namespace, with one child per argument,
        // so ("LicenseId", "A1") becomes <LicenseId>A1</LicenseId> under the action element.
        var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Ns + action, args.Select(a => new XElement(Ns + a.Name, a.Value)))));
        // A missing service address throws InvalidDataException, which CurrentState turns into a
        // null state.
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration["Licensing:ServiceUrl"] ?? throw new InvalidDataException("Lisans servisi adresi tanımlı değil."))
        { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPAction", $"{Ns.NamespaceName}/{action}");
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        // The answer must hold a <action>Result element, such as GetLicenseStateResult; a
        // non-success HTTP status throws HttpRequestException before the body is read.
        return XDocument.Parse(await response.Content.ReadAsStringAsync(ct)).Descendants(Ns + action + "Result").SingleOrDefault() ?? throw new InvalidDataException("Lisans servisi yanıtı geçersiz.");
    }
    internal async Task<WebSoapLicenseState> State(CancellationToken ct)
    {
        var result = await Call("GetLicenseState", ct);
        string? Value(string name) => (string?)result.Element(Ns + name);
        var package = Value("Paket");
        // LicenseId is required, and an unparsable expiry gives null. Without Paket there are no
        // settings; otherwise EkModuller "1,3" becomes [1, 3], MobilKullaniciSayisi stays null if
        // absent, and KullaniciSayisi defaults to 0.
        return new(Value("LicenseId") ?? throw new InvalidDataException("Lisans numarası yok."), DateTime.TryParse(Value("LicenseExpiresUtc"), System.Globalization.CultureInfo.InvariantCulture, out var end) ? end : null,
            package is null ? null : new(package, (Value("EkModuller") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray(), int.TryParse(Value("MobilKullaniciSayisi"), out var mobile) ? mobile : null, int.Parse(Value("KullaniciSayisi") ?? "0")));
    }
    /// <summary>
    /// The Refresh flag is sent as an element beside LicenseId, and a missing CustomerName element
    /// gives a null name.
    /// </summary>
    internal async Task<WebLicenseInformation> Information(string licenseId, CancellationToken ct, bool refresh) =>
        new((string?)(await Call("GetLicenseInformation", ct, ("LicenseId", licenseId), ("Refresh", refresh))).Element(Ns + "CustomerName"));
}

internal sealed record WebLicenseInformation(string? CustomerName);

/// <summary>
/// The licence customer's name as kept in the system database.
/// </summary>
internal sealed class WebSoapLicenseStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// No row for the licence gives no name rather than an error, while more than one row makes
    /// SingleOrDefault throw.
    /// </summary>
    internal async Task<string?> CustomerName(string licenseId, CancellationToken ct) =>
        Convert.ToString((await SqlRowReader.Read(settings.SystemConnectionString, "SELECT CustomerName FROM dbo.WebLicenseCustomer WHERE LicenseId=@id", settings.CommandTimeoutSeconds, ct, ("@id", licenseId))).SingleOrDefault()?["CustomerName"]);
}

internal static class WebActiveSessions
{
    /// <summary>
    /// The program code of the active sessions screen.
    /// </summary>
    internal const string Program = "99-021";
    /// <summary>
    /// Only sessions whose ExpiresAt is still after the database's current UTC time count as used.
    /// </summary>
    internal static async Task<int> Count(ErpDatabaseSettings settings, CancellationToken ct) =>
        Convert.ToInt32((await SqlRowReader.Read(settings.SystemConnectionString, "SELECT COUNT(*) Count FROM dbo.WebLicenseSession WHERE ExpiresAt>SYSUTCDATETIME()", settings.CommandTimeoutSeconds, ct)).Single()["Count"]);
    internal static async Task<bool> CanRead(HttpContext context, ErpIdentityService identities, CancellationToken ct)
    {
        var menu = context.RequestServices.GetRequiredService<FormMenu>();
        // Denied access, or a company not yet chosen, means no read permission rather than an
        // error; other failures propagate.
        try { await menu.YukleAsync(ct); } catch (Exception e) when (e is ErpAccessDeniedException or CompanySelectionRequiredException) { return false; }
        // The permission is checked for the menu's active user once the load has succeeded,
        // against the active sessions program code.
        return await identities.CustomerPermission(menu.AktifKullanici!, "Oku", ct, Program);
    }
}

internal sealed record WebLicenseOption(int Id, string Name);

/// <summary>
/// The licence packages with their base modules, and the add-on modules sold beside them.
/// </summary>
internal static class WebLicensePackageCatalog
{
    /// <summary>
    /// Keys compare ignoring case, so "Standart" finds "standart", but the display name "Başlangıç"
    /// does not find "baslangic".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Packages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["baslangic"] = "Başlangıç", ["standart"] = "Standart", ["kurumsal"] = "Kurumsal" };
    static readonly Dictionary<string, string[]> Modules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["baslangic"] = ["Cari Hesaplar", "Kasa", "Banka"],
        ["standart"] = ["Cari Hesaplar", "Kasa", "Banka", "Çek/Senet", "Stok", "Fatura"],
        ["kurumsal"] = ["Cari Hesaplar", "Kasa", "Banka", "Çek/Senet", "Stok", "Fatura", "Üretim", "Raporlar"]
    };
    static readonly WebLicenseOption[] Addons = [new(1, "Üretim"), new(2, "E-Fatura"), new(3, "Mobil Satış"), new(4, "Web Satış"), new(5, "ÇEK/SENET")];
    /// <summary>
    /// Turns the licence's Paket code into its display name, and an unknown code throws
    /// InvalidDataException.
    /// </summary>
    internal static string Resolve(WebLicenseSettings settings) => Packages.TryGetValue(settings.Paket, out var name) ? name : throw new InvalidDataException("Lisans paketi tanınmıyor.");
    /// <summary>
    /// Expects a package code rather than a display name; an unknown code throws
    /// KeyNotFoundException.
    /// </summary>
    internal static IEnumerable<string> BaseModules(string package) => Modules[package];
    internal static IEnumerable<WebLicenseOption> Options() => Addons;
}
