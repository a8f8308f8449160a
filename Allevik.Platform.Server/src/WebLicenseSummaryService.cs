/*
 * Builds the web app's license summary and serves it from a GET endpoint. Create turns the current
 * license state and the request's seat into a summary record. When no settings exist, it uses a
 * fixed package text instead. The endpoint requires an erpUserId claim and an allowed seat stored
 * in HttpContext.Items under webLicenseSeat. It then adds the customer name and session-viewing
 * right, asking the SOAP client for the name only when the store returns none.
 */
using System.Globalization;
using System.Xml;
using Allevik.Platform.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Allevik.Platform.Server;

internal static class WebLicenseSummaryService
{
    internal static WebLicenseSummary Create(
        Allevik.Platform.Application.WebSoapLicenseState state,
        LicenseSeat seat)
    {
        // Invariant culture keeps the date as yyyy-MM-dd whatever the server locale is. It is null
        // when there is no expiry, and both return paths use it as VersionUpdateEnd.
        var cycleEnd = state.LicenseExpiresUtc?.ToString(
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        var settings = state.Settings;
        if (settings is null)
        {
            // Without settings the summary has no mobile user count and an empty module list, but
            // still carries seat counts and expiry.
            return new WebLicenseSummary(
                "Paket bilgisi merkezde tanımlanmamış",
                seat.Limit,
                seat.Used,
                null,
                Array.Empty<string>(),
                state.LicenseExpiresUtc)
            {
                VersionUpdateEnd = cycleEnd
            };
        }

        WebLicensePackageCatalog.Resolve(settings);
        // Merges the package's base modules with the names of options whose Id appears in
        // EkModuller, dropping case-insensitive duplicates; a base module "Stok" and an option
        // named "stok" yield one entry.
        var modules = WebLicensePackageCatalog.BaseModules(settings.Paket)
            .Concat(WebLicensePackageCatalog.Options()
                .Where(x => settings.EkModuller.Contains(x.Id))
                .Select(x => x.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new WebLicenseSummary(
            WebLicensePackageCatalog.Packages[settings.Paket],
            seat.Limit,
            seat.Used,
            settings.MobilKullaniciSayisi,
            modules,
            state.LicenseExpiresUtc)
        {
            VersionUpdateEnd = cycleEnd
        };
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/licensing/summary", async (
            HttpContext context,
            WebServerLicense license,
            WebSoapLicenseStore states,
            WebLicenseSoapClient soap,
            ErpIdentityService identities,
            ILogger<WebServerLicense> logger,
            CancellationToken ct) =>
        {
            // Keeps clients and proxies from caching per-user seat and license data.
            context.Response.Headers.CacheControl = "no-store";
            if (!context.User.HasClaim(c => c.Type == "erpUserId"))
            {
                return Results.Unauthorized();
            }

            // A missing or disallowed seat gives 503, not 401, since the user is already
            // authenticated.
            if (context.Items["webLicenseSeat"] is not LicenseSeat seat || !seat.Allowed)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            var state = await license.CurrentState(ct);
            if (state is null)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            var summary = Create(state, seat) with
            {
                CustomerName = await states.CustomerName(state.LicenseId, ct),
                CanViewSessions = await WebActiveSessions.CanRead(context, identities, ct)
            };

            if (string.IsNullOrWhiteSpace(summary.CustomerName))
            {
                try
                {
                    var information = await soap.Information(state.LicenseId, ct, false);
                    summary = summary with { CustomerName = information.CustomerName };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Rethrows only when the request itself was cancelled. Other cancellations,
                    // such as a client timeout, go to the handler below.
                    throw;
                }
                catch (Exception error) when (error is HttpRequestException
                    || error is OperationCanceledException
                    || error is InvalidDataException
                    || error is XmlException)
                {
                    // Only the exception type is logged. The summary is still returned, with the
                    // customer name left empty.
                    logger.LogWarning(
                        "Web App license customer details unavailable. ErrorType {ErrorType}",
                        error.GetType().Name);
                }
            }

            return Results.Ok(summary);
        });
    }
}
