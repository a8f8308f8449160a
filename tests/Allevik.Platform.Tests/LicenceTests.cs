/*
 * Checks that the licensing summary route needs a sign-in and a granted licence, and that
 * WebLicenseSummaryService.Create builds the summary from a licence state and a seat.
 */
using System.Net;
using Allevik.Platform.Application;
using Allevik.Platform.Server;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class LicenceTests(Platform platform)
{
    [Fact]
    public async Task Summary_needs_a_sign_in_and_a_licence_that_the_service_grants()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await platform.Server.CreateClient().GetAsync("/api/licensing/summary")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await (await platform.SignedIn(1)).GetAsync("/api/licensing/summary")).StatusCode);
    }

    [Fact]
    public void Summary_gives_the_package_seats_base_modules_then_add_ons_once_and_the_expiry()
    {
        // The package name comes back capitalised, the seat figures come from the seat and mobile
        // users from the settings; the expiry keeps only its date, as yyyy-MM-dd.
        var summary = WebLicenseSummaryService.Create(new WebSoapLicenseState("L1", new DateTime(2027, 3, 31, 21, 0, 0), new WebLicenseSettings("standart", [5, 2], 3, 10)), new LicenseSeat(10, 4, true));
        Assert.Equal(("Standart", 10, 4, 3, "2027-03-31"), (summary.Package, summary.SeatLimit, summary.SeatsUsed, summary.MobileUsers, summary.VersionUpdateEnd));
        Assert.Equal(["Cari Hesaplar", "Kasa", "Banka", "Çek/Senet", "Stok", "Fatura", "E-Fatura"], summary.Modules);
        // Without settings the package is a fixed notice, mobile users is null and the module list
        // is empty, while seats used still come from the seat.
        var bare = WebLicenseSummaryService.Create(new WebSoapLicenseState("L1", null, null), new LicenseSeat(0, 2, false));
        Assert.Equal(("Paket bilgisi merkezde tanımlanmamış", 2, null, 0, null), (bare.Package, bare.SeatsUsed, bare.MobileUsers, bare.Modules.Length, bare.VersionUpdateEnd));
    }
}
