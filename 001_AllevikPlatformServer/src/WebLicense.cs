using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The request's licence seat: the seats of the licence, those in use, and whether this request
/// may use one.
/// </summary>
internal sealed record LicenseSeat(int Limit, int Used, bool Allowed);

internal sealed class WebServerLicense
{
    internal Task<WebSoapLicenseState?> CurrentState(CancellationToken ct) => throw new NotImplementedException("Issue 4: licence summary.");
}

internal sealed class WebSoapLicenseStore
{
    internal Task<string?> CustomerName(string licenseId, CancellationToken ct) => throw new NotImplementedException("Issue 4: licence summary.");
}

internal sealed record WebLicenseInformation(string? CustomerName);

internal sealed class WebLicenseSoapClient
{
    internal Task<WebLicenseInformation> Information(string licenseId, CancellationToken ct, bool refresh) => throw new NotImplementedException("Issue 4: licence summary.");
}

internal static class WebActiveSessions
{
    internal static Task<bool> CanRead(HttpContext context, ErpIdentityService identities, CancellationToken ct) => throw new NotImplementedException("Issue 4: licence summary.");
}

internal sealed record WebLicenseOption(int Id, string Name);

internal static class WebLicensePackageCatalog
{
    internal static IReadOnlyDictionary<string, string> Packages => throw new NotImplementedException("Issue 4: licence summary.");
    internal static void Resolve(WebLicenseSettings settings) => throw new NotImplementedException("Issue 4: licence summary.");
    internal static IEnumerable<string> BaseModules(string package) => throw new NotImplementedException("Issue 4: licence summary.");
    internal static IEnumerable<WebLicenseOption> Options() => throw new NotImplementedException("Issue 4: licence summary.");
}
