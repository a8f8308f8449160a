/*
 * Tests the customer list, its screen definition, voucher paging, risk totals, balances and
 * salesperson grants against seeded FIRMA1 data. NewCustomer inserts customers with salesperson 1
 * and a risk limit of 5000. Tests give them random codes so that rows from other tests in the
 * shared collection do not collide. Codes reads the item codes from a list response in order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class CustomerTests(Platform platform)
{
    static string[] Codes(JsonElement list) => list.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("code").GetString()!).ToArray();
    /// <summary>
    /// Inserts a customer whose code and name are both the given code, and returns the highest
    /// customer id.
    /// </summary>
    async Task<int> NewCustomer(string code) => Convert.ToInt32((await platform.Sql("FIRMA1", "INSERT dbo.Cariler(SirketKodu,Kodu,Adi,Turu,PlasiyerId,Risklimit) VALUES(N'FIRMA1',@code,@code,1,1,5000); SELECT MAX(CariId) Id FROM dbo.Cariler", ("@code", code)))[0]["Id"]);

    [Fact]
    public async Task The_definition_keeps_blocked_out_of_filters_and_sorts_and_adds_the_extra_columns()
    {
        // Uses a client that has not signed in, so the screen definition is readable without a
        // session.
        var (_, definition) = await Call(platform.Server.CreateClient(), "/api/screens/customers");
        Assert.Equal("/api/customers", definition.GetProperty("endpoint").GetString());
        var columns = definition.GetProperty("columns").EnumerateArray().ToDictionary(c => c.GetProperty("field").GetString()!);
        Assert.False(columns["blocked"].GetProperty("sortable").GetBoolean() || columns["blocked"].GetProperty("filterable").GetBoolean());
        Assert.True(columns["typeName"].GetProperty("filterable").GetBoolean());
        Assert.Equal("Ozelkod", columns["specialCode"].GetProperty("source").GetString());
    }

    [Fact]
    public async Task Customers_are_filtered_sorted_and_limited_by_authority_codes()
    {
        await platform.LimitedUser("4-1-10");
        var admin = await platform.SignedIn(1);
        // Filtering on the prefix C0 and sorting by code descending puts C002 first. Search and
        // city filter combine further down.
        Assert.Equal(["C002", "C001"], Codes((await Call(admin, "/api/customers", new { sort = "code", descending = true, filters = new Dictionary<string, string> { ["code"] = "C0" } })).Body));
        Assert.Equal(["C002"], Codes((await Call(admin, "/api/customers", new { search = "Ege", filters = new Dictionary<string, string> { ["city"] = "İzmir" } })).Body));
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(admin, "/api/customers", new { sort = "blocked" })).Status);
        // A non-numeric value in the id filter is rejected instead of matching nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(admin, "/api/customers", new { filters = new Dictionary<string, string> { ["id"] = "abc" } })).Status);
        var user = await Call(await platform.SignedIn(2), "/api/customers", new { sort = "code", filters = new Dictionary<string, string> { ["code"] = "C0" } });
        // The limited user gets the same query trimmed to C001 by authority codes.
        Assert.Equal(["C001"], Codes(user.Body));
    }

    [Fact]
    public async Task Vouchers_are_paged_by_period_and_search_and_stay_in_the_company()
    {
        // Clears the vouchers and seeds three for FIRMA1, one of them 45 days old, plus one for
        // FIRMA2.
        await platform.Sql("FIRMA1", "DELETE FROM dbo.CariHareketFisleri; INSERT dbo.CariHareketFisleri(SirketKodu,Turu,Tarih,No,Tutar) VALUES(N'FIRMA1',6,@today,N'V1',100),(N'FIRMA1',16,@today,N'V2',50),(N'FIRMA1',6,@old,N'V3',20),(N'FIRMA2',6,@today,N'X1',10)",
            ("@today", DateTime.Today), ("@old", DateTime.Today.AddDays(-45)));
        var client = await platform.SignedIn(1);
        var (_, page) = await Call(client, "/api/customer-vouchers", new { pageSize = 1, sort = "No" });
        // Only FIRMA1 counts: a total of 3 and an amount of 100 + 50 + 20 = 170. The amount covers
        // the whole result, while a page size of 1 returns only V1.
        Assert.Equal((3, 170m, "V1", 1), (page.GetProperty("total").GetInt32(), page.GetProperty("amount").GetDecimal(), page.GetProperty("items")[0].GetProperty("No").GetString(), page.GetProperty("items").GetArrayLength()));
        // Period 1 drops the 45-day-old voucher, and the search v3 matches V3 regardless of case.
        Assert.Equal(2, (await Call(client, "/api/customer-vouchers", new { period = 1 })).Body.GetProperty("total").GetInt32());
        Assert.Equal(1, (await Call(client, "/api/customer-vouchers", new { search = "v3" })).Body.GetProperty("total").GetInt32());
        // A page size of 500 is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/customer-vouchers", new { pageSize = 500 })).Status);
        var ids = (await platform.Sql("FIRMA1", "SELECT ID,No FROM dbo.CariHareketFisleri")).ToDictionary(r => (string)r["No"]!, r => r["ID"]);
        // A voucher of the other company is forbidden even by id, while the old FIRMA1 voucher
        // still opens.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(client, $"/api/customer-vouchers/{ids["X1"]}")).Status);
        var (status, voucher) = await Call(client, $"/api/customer-vouchers/{ids["V3"]}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("V3", voucher.GetProperty("header").GetProperty("No").GetString());
    }

    [Fact]
    public async Task Risk_sums_movements_cheques_notes_and_guarantees()
    {
        var id = await NewCustomer("R" + Random.Shared.Next(100000, 999999));
        // Seeds debit 1000 and credit 400, a cheque of 200 at status 0 and one of 999 at status 7,
        // a note of 50, and a guarantee of 300 that is current today.
        await platform.Sql("FIRMA1", "INSERT dbo.CariHareketleri(SirketKodu,CariId,Borc,Alacak) VALUES(N'FIRMA1',@id,1000,0),(N'FIRMA1',@id,0,400); INSERT dbo.Cekler(SirketKodu,Tur,Durumu,VerenCariId,Tutar) VALUES(N'FIRMA1',1,0,@id,200),(N'FIRMA1',1,7,@id,999);"
            + "INSERT dbo.Senetler(SirketKodu,Tur,Durumu,VerenCariId,Tutar) VALUES(N'FIRMA1',1,1,@id,50); INSERT dbo.Teminatlar(SirketKodu,VerenCariId,TeminatSekli,Durumu,Tutar,Baslangic,Bitis) VALUES(N'FIRMA1',@id,1,1,300,@from,@to)",
            ("@id", id), ("@from", DateTime.Today.AddDays(-1)), ("@to", DateTime.Today.AddDays(1)));
        var (_, body) = await Call(await platform.SignedIn(1), $"/api/customers/{id}/risk");
        var risk = body.GetProperty("risk");
        decimal R(string k) => risk.GetProperty(k).GetDecimal();
        // Account 1000 − 400 = 600. Cheques count only the status-0 200. Total 600 + 200 + 50 =
        // 850. Net 850 − 300 = 550. Remaining 5000 − 550 = 4450.
        Assert.Equal((600m, 200m, 50m, 850m, 300m, 550m, 4450m), (R("account"), R("checks"), R("notes"), R("total"), R("received"), R("net"), R("riskRemaining")));
        // Planned payment and order control both equal the total of 850.
        Assert.Equal((850m, 850m), (body.GetProperty("plannedPayment").GetDecimal(), body.GetProperty("orderControl").GetDecimal()));
    }

    [Fact]
    public async Task Balances_are_summed_and_filtered_as_decimals_and_the_risk_counts_open_dispatches()
    {
        var code = "D" + Random.Shared.Next(100000, 999999); var id = await NewCustomer(code);
        // Two debits of 100.10 and 200.20, plus two material slips of 250 (type 16) and 40 (type
        // 13).
        await platform.Sql("FIRMA1", "INSERT dbo.CariHareketleri(SirketKodu,CariId,Borc,Alacak) VALUES(N'FIRMA1',@id,100.10,0),(N'FIRMA1',@id,200.20,0); INSERT dbo.MalzemeFisleri(SirketKodu,CariId,Turu,GenelToplam) VALUES(N'FIRMA1',@id,16,250),(N'FIRMA1',@id,13,40)", ("@id", id));
        var client = await platform.SignedIn(1);
        // Filtering balance by 300.30 must match exactly, which needs 100.10 + 200.20 summed as
        // decimals.
        var item = Assert.Single((await Call(client, "/api/customers", new { filters = new Dictionary<string, string> { ["code"] = code, ["balance"] = "300.30" } })).Body.GetProperty("items").EnumerateArray());
        var risk = (await Call(client, $"/api/customers/{id}/risk")).Body; var breakdown = risk.GetProperty("breakdown");
        Assert.Equal((300.3m, 300.3m, 300.3m), (item.GetProperty("balance").GetDecimal(), breakdown.GetProperty("account").GetDecimal(), breakdown.GetProperty("analysisAccount").GetDecimal()));
        // Only the type-16 slip of 250 counts as an open dispatch, both in the breakdown and in
        // the risk.
        Assert.Equal((250m, 250m), (breakdown.GetProperty("dispatches").GetDecimal(), risk.GetProperty("risk").GetProperty("dispatches").GetDecimal()));
    }

    [Fact]
    public async Task Salesperson_grants_are_saved_with_the_primary_after_the_version_check()
    {
        var id = await NewCustomer("G" + Random.Shared.Next(100000, 999999));
        // Adds a second salesperson P02 and takes its id.
        var other = Convert.ToInt32((await platform.Sql("FIRMA1", "INSERT dbo.Plasiyer(SirketKodu,Kodu,Adi) VALUES(N'FIRMA1',N'P02',N'Veli Satış'); SELECT MAX(PlasiyerId) Id FROM dbo.Plasiyer"))[0]["Id"]);
        var client = await platform.SignedIn(1);
        var version = (await Call(client, $"/api/customers/{id}/salespeople")).Body.GetProperty("version").GetString();
        var (status, saved) = await Call(client, $"/api/customers/{id}/salespeople", new { people = new[] { other }, version });
        Assert.Equal(HttpStatusCode.OK, status);
        // Granting only the new salesperson still saves the primary salesperson 1, and lists it
        // first.
        Assert.Equal([1, other], saved.GetProperty("people").EnumerateArray().Select(x => x.GetInt32()));
        // Reusing the version read before the save now conflicts.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, $"/api/customers/{id}/salespeople", new { people = new[] { other }, version })).Status);
        // An unknown salesperson id is forbidden. The rejected save leaves two grants in place.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(client, $"/api/customers/{id}/salespeople", new { people = new[] { 999 }, version = saved.GetProperty("version").GetString() })).Status);
        Assert.Equal(2, (await Call(client, $"/api/customers/{id}/salespeople")).Body.GetProperty("people").GetArrayLength());
    }
}
