/*
 * Drives the cheque and note card endpoints: numbering, opening, copying, saving, status commands,
 * the change log, status review, partial payment of notes, bank audit and printing. Cards are
 * created through the API by NewCard, and the database is read or altered directly when a state
 * must be forced. The tests share one platform collection, so any company flag a test changes is
 * reset in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class ChequeCardTests(Platform platform)
{
    static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// Saves a new type-1 card for customer 1 in the given mode and returns its new Id. The due
    /// date is today plus days, so a negative value creates an overdue card.
    /// </summary>
    static async Task<int> NewCard(HttpClient client, string mode, string no, decimal amount, int days = 20) =>
        (await Call(client, $"/api/cheque-cards/{mode}/save", new { id = 0, type = 1, no, dueDate = Today.AddDays(days), amount, customerId = 1 })).Body.GetProperty("Id").GetInt32();
    /// <summary>
    /// Uses the lowest bank account id as the target for bank commands.
    /// </summary>
    async Task<int> Bank() => Convert.ToInt32((await platform.Sql("FIRMA1", "SELECT MIN(ID) Id FROM dbo.BankaHesaplari"))[0]["Id"]);

    [Fact]
    public async Task Cards_are_listed_opened_saved_commanded_and_logged()
    {
        var client = await platform.SignedIn(1);
        // The suggested next number must equal the number prefilled on a blank card opened with id
        // 0.
        var number = (await Call(client, "/api/cheque-cards/cheques/numbers?type=1")).Body.GetProperty("no").GetString();
        Assert.Equal(number, (await Call(client, "/api/cheque-cards/cheques/0?type=1")).Body.GetProperty("No").GetString());
        var id = await NewCard(client, "cheques", "K-1", 500);
        var (_, list) = await Call(client, $"/api/cheque-cards/cheques?cardId={id}");
        // Filtering by card id yields exactly the new card, and the admin's permissions include
        // delete.
        Assert.Equal(("K-1", true), (Assert.Single(list.GetProperty("documents").EnumerateArray()).GetProperty("No").GetString(), list.GetProperty("permissions").GetProperty("delete").GetBoolean()));
        // A copy comes back with Id 0, so saving it would create a new card, but it keeps the
        // amount of 500.
        var copy = (await Call(client, $"/api/cheque-cards/cheques/{id}?copy=true")).Body;
        Assert.Equal((0, 500m), (copy.GetProperty("Id").GetInt32(), copy.GetProperty("Tutar").GetDecimal()));
        Assert.Contains("C001", (await Call(client, "/api/cheque-cards/cheques/customers?search=C00")).Body.EnumerateArray().Select(c => c.GetProperty("code").GetString()));
        // Each command returns the updated card. to-bank needs a bank id and sets status 1;
        // portfolio below sets it back to 0.
        Assert.Equal(1, (await Call(client, "/api/cheque-cards/cheques/command", new { id, action = "to-bank", bankId = await Bank() })).Body.GetProperty("Durumu").GetInt32());
        Assert.Equal(0, (await Call(client, "/api/cheque-cards/cheques/command", new { id, action = "portfolio" })).Body.GetProperty("Durumu").GetInt32());
        // Searching the log for the text durum finds two entries, one for each status command
        // above.
        var (_, log) = await Call(client, $"/api/cheque-cards/cheques/{id}/record-info?search=durum");
        Assert.Equal(2, log.GetProperty("total").GetInt32());
        // Opening the first log entry by its Id returns its operation name.
        Assert.Equal("Durum", (await Call(client, $"/api/cheque-cards/cheques/{id}/record-info/{log.GetProperty("items")[0].GetProperty("Id").GetInt32()}")).Body.GetProperty("Islem").GetString());
        Assert.Equal(0, (await Call(client, $"/api/cheque-cards/cheques/{id}/related/documents")).Body.GetArrayLength());
        // An unknown related-record kind is rejected rather than returning an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, $"/api/cheque-cards/cheques/{id}/related/other")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/cheque-cards/cheques/command", new { id, action = "delete" })).Status);
        // bonds is not an accepted mode for either cards or tracking options.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/cheque-cards/bonds/1")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/cheque-tracking/bonds/options")).Status);
    }

    [Fact]
    public async Task Non_admins_need_the_programs_right_and_the_companys_leave_to_change_a_status()
    {
        // Gives user 2 every right on program 4-2-1 and sets the company flag that blocks status
        // changes from cards for non-admins.
        await platform.Sql("SystemDb", "INSERT dbo.KullaniciYetkileri(KullaniciId,ProgramKodu,Oku,Ekle,Duzenle,Cikar) VALUES(2,N'4-2-1',1,1,1,1); UPDATE dbo.Sirketler SET CekVeSenetKartlarindaKartlardanDurumDegistirilemesin=1 WHERE ID=1");
        try
        {
            var user = await platform.SignedIn(2);
            // The rights cover cheques only, so the notes list is forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(user, "/api/cheque-cards/notes?type=1")).Status);
            var id = await NewCard(user, "cheques", "K-2", 250);
            // The user may save a card, but the company flag turns the collect command into a
            // Conflict. The admin below is exempt and gets status 6.
            Assert.Equal(HttpStatusCode.Conflict, (await Call(user, "/api/cheque-cards/cheques/command", new { id, action = "collect" })).Status);
            Assert.Equal(6, (await Call(await platform.SignedIn(1), "/api/cheque-cards/cheques/command", new { id, action = "collect" })).Body.GetProperty("Durumu").GetInt32());
        }
        finally { await platform.Sql("SystemDb", "UPDATE dbo.Sirketler SET CekVeSenetKartlarindaKartlardanDurumDegistirilemesin=0 WHERE ID=1"); }
    }

    [Fact]
    public async Task A_status_review_leaves_out_the_cards_of_customers_the_user_may_not_see()
    {
        // Limits user 2 to program 4-2-2 before the admin creates a note for customer 2, whom this
        // user may not see.
        await platform.LimitedUser("4-2-2", true);
        var admin = await platform.SignedIn(1); var user = await platform.SignedIn(2);
        var hidden = (await Call(admin, "/api/cheque-cards/notes/save", new { id = 0, type = 1, no = "GZ-N", dueDate = Today, amount = 90, customerId = 2 })).Body.GetProperty("Id").GetInt32();
        // Forces status 3 directly in the database so that the note qualifies for status review.
        await platform.Sql("FIRMA1", "UPDATE dbo.Senetler SET Durumu=3 WHERE Id=@id", ("@id", hidden));
        // The review response lists cards as objects with an id, while repaired ids are plain
        // numbers. This helper reads both shapes.
        static IEnumerable<int> Ids(JsonElement body, string name) => body.GetProperty(name).EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetInt32() : x.GetProperty("id").GetInt32());
        Assert.DoesNotContain(hidden, Ids((await Call(user, "/api/cheque-cards/notes/status-review", new { ids = new[] { hidden } })).Body, "cards"));
        Assert.Equal(3, Convert.ToInt32((await platform.Sql("FIRMA1", "SELECT Durumu FROM dbo.Senetler WHERE Id=@id", ("@id", hidden)))[0]["Durumu"]));
        // The admin's review of the same id repairs it.
        Assert.Equal([hidden], Ids((await Call(admin, "/api/cheque-cards/notes/status-review", new { ids = new[] { hidden } })).Body, "repaired"));
    }

    [Fact]
    public async Task Notes_are_tracked_paid_in_parts_reviewed_audited_and_printed()
    {
        var client = await platform.SignedIn(1);
        // The note starts at 1000, so the tracking list shows a remaining balance of 1000.
        var note = await NewCard(client, "notes", "PN-1", 1000);
        Assert.NotEmpty((await Call(client, "/api/cheque-tracking/partial-notes/options")).Body.GetProperty("advanced").GetProperty("statuses").EnumerateArray());
        var tracked = (await Call(client, "/api/cheque-tracking/partial-notes", new { search = "PN-1" })).Body.GetProperty("cards");
        Assert.Equal(1000m, Assert.Single(tracked.EnumerateArray()).GetProperty("Kalan").GetDecimal());
        // Paying 400 of 1000 leaves 600. A second payment of 700 then exceeds the remaining amount
        // and is refused.
        Assert.Equal(600m, (await Call(client, "/api/cheque-tracking/partial-notes/command", new { noteId = note, amount = 400, date = Today })).Body.GetProperty("remaining").GetDecimal());
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/cheque-tracking/partial-notes/command", new { noteId = note, amount = 700, date = Today })).Status);
        // Paying exactly the remaining 600 settles the note.
        await Call(client, "/api/cheque-tracking/partial-notes/command", new { noteId = note, amount = 600, date = Today });
        var (_, parts) = await Call(client, $"/api/cheque-tracking/partial-notes/{note}/parts");
        // The note now has two parts and status 6.
        Assert.Equal((2, 6), (parts.GetProperty("parts").GetArrayLength(), parts.GetProperty("note").GetProperty("Durumu").GetInt32()));
        // The second note is due five days ago and is forced to status 3, so that review picks it
        // up.
        var broken = await NewCard(client, "notes", "PN-2", 300, -5);
        await platform.Sql("FIRMA1", "UPDATE dbo.Senetler SET Durumu=3 WHERE Id=@id", ("@id", broken));
        // Posting with no body lists every card needing review, and the overdue note must be among
        // them.
        Assert.Contains(broken, (await (await client.PostAsync("/api/cheque-cards/notes/status-review", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cards").EnumerateArray().Select(c => c.GetProperty("id").GetInt32()));
        Assert.Equal([broken], (await Call(client, "/api/cheque-cards/notes/status-review", new { ids = new[] { broken } })).Body.GetProperty("repaired").EnumerateArray().Select(x => x.GetInt32()));
        var bank = await Bank();
        // Giving the overdue note to the bank as collateral makes the bank audit report it under
        // overdue.
        await Call(client, "/api/cheque-cards/notes/command", new { id = broken, action = "collateral", bankId = bank });
        Assert.Contains(broken, (await Call(client, "/api/cheque-cards/notes/bank-audit", new { bankId = bank })).Body.GetProperty("overdue").EnumerateArray().Select(x => x.GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/cheque-tracking/cheque-tracking", new { status = 0 })).Status);
        var (_, report) = await Call(client, "/api/report-data", new { module = 6, type = 11, documentId = broken });
        // Printing the note turns its amount of 300 into Turkish words.
        Assert.Equal("üç yüz Türk Lirası", report.GetProperty("tables")[0].GetProperty("rows")[0].GetProperty("TutarYaziile").GetString());
    }
}
