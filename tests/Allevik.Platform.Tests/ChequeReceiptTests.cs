/*
 * Covers cheque receipts (bordros) from opening to deletion. It includes totals and average due
 * days, foreign-currency lines, customer movements, giving received cards on, attached files,
 * printed reports, rights and company rules, and quick return of notes held at a bank. Movements
 * reads the customer movement rows booked for a receipt, so a test can compare API results with
 * what was posted. Tests that change company flags restore them in finally blocks, because the
 * collection shares one database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class ChequeReceiptTests(Platform platform)
{
    static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// A card id of 0 asks the save to create a new card from the number, due date and amount.
    /// </summary>
    static object Line(string no, int days, decimal amount) => new { cardId = 0, no, dueDate = Today.AddDays(days), amount };
    /// <summary>
    /// Returns the customer movement rows posted under module 6 for a receipt id.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Movements(int doc) => await platform.Sql("FIRMA1", "SELECT CariId,Borc,Alacak,Vade FROM dbo.CariHareketleri WHERE HareketModul=6 AND HareketBelgeId=@doc", ("@doc", doc));

    [Fact]
    public async Task A_receipt_is_opened_calculated_saved_edited_given_printed_and_deleted()
    {
        var client = await platform.SignedIn(1);
        // Both the blank receipt and the number endpoint suggest numbers starting with CG for type
        // 1.
        Assert.StartsWith("CG", (await Call(client, "/api/cheque-receipts/0?type=1&customerId=1")).Body.GetProperty("document").GetProperty("no").GetString());
        Assert.StartsWith("CG", (await Call(client, "/api/cheque-receipts/numbers?type=1")).Body.GetProperty("no").GetString());
        var input = new { id = 0, type = 1, date = Today, customerId = 1, lines = new[] { Line("A1", 10, 100), Line("A2", 30, 300) } };
        var (_, totals) = await Call(client, "/api/cheque-receipts/calculate", input);
        // The average due date is weighted by amount. Line A1 gives 100 × 10 and line A2 gives 300
        // × 30, so (1000 + 9000) / 400 = 25 days on a total of 400.
        Assert.Equal((400m, 25), (totals.GetProperty("total").GetDecimal(), totals.GetProperty("averageDays").GetInt32()));
        // The foreign action recomputes the local amount from the rate: 30 × 10 = 300. The line is
        // due in 30 days.
        var (_, edited) = await Call(client, "/api/cheque-receipts/line-values", new { line = new { cardId = 0, no = "A3", dueDate = Today.AddDays(30), amount = 0, currencyId = 2, rate = 30, foreignAmount = 10 }, action = "foreign", date = Today });
        Assert.Equal((300m, 30), (edited.GetProperty("line").GetProperty("amount").GetDecimal(), edited.GetProperty("days").GetInt32()));
        var (status, saved) = await Call(client, "/api/cheque-receipts/save", input);
        Assert.Equal(HttpStatusCode.OK, status);
        var doc = saved.GetProperty("document").GetProperty("Id").GetInt32();
        // Saving posts one credit movement of 400 for the customer, due at the 25-day average.
        Assert.Equal((400m, Today.AddDays(25)), (Convert.ToDecimal(Assert.Single(await Movements(doc))["Alacak"]), (DateTime)(await Movements(doc))[0]["Vade"]!));
        (status, saved) = await Call(client, "/api/cheque-receipts/save", input with { id = doc, lines = new[] { Line("A1", 10, 150) } });
        Assert.Equal((HttpStatusCode.OK, 1, 150m), (status, saved.GetProperty("lines").GetArrayLength(), Convert.ToDecimal(Assert.Single(await Movements(doc))["Alacak"])));
        var card = saved.GetProperty("lines")[0].GetProperty("Id").GetInt32();
        Assert.Equal(150m, (await Call(client, $"/api/cheque-receipts/{doc}?inspect=true")).Body.GetProperty("document").GetProperty("Tutar").GetDecimal());
        Assert.Contains(card, (await Call(client, "/api/cheque-receipts/cards?type=2&search=A1")).Body.EnumerateArray().Select(c => c.GetProperty("Id").GetInt32()));
        Assert.Equal(10, (await Call(client, $"/api/cheque-receipts/card/{card}?date={Today:yyyy-MM-dd}&type=2")).Body.GetProperty("days").GetInt32());
        (status, saved) = await Call(client, "/api/cheque-receipts/save", new { id = 0, type = 2, date = Today, customerId = 2, lines = new[] { new { cardId = card, dueDate = Today, amount = 0 } } });
        var given = saved.GetProperty("document").GetProperty("Id").GetInt32();
        Assert.Equal((3, 150m), (saved.GetProperty("lines")[0].GetProperty("Durumu").GetInt32(), Convert.ToDecimal(Assert.Single(await Movements(given))["Borc"])));
        Assert.Equal([card], (await Call(client, $"/api/cheque-receipts/{given}/print-cards")).Body.EnumerateArray().Select(x => x.GetInt32()));
        // Attaches a file row directly. The download must return its stored name in the content
        // disposition and its bytes as the body.
        var file = (await platform.Sql("FIRMA1", "INSERT dbo.CekSenetBordroDosyalari(BordroId,Adi,Icerik) VALUES(@doc,N'dekont.pdf',0x255044462D); SELECT MAX(Id) Id FROM dbo.CekSenetBordroDosyalari", ("@doc", doc)))[0]["Id"];
        var download = await client.GetAsync($"/api/cheque-receipts/{doc}/files/{file}");
        Assert.Equal(("dekont.pdf", "%PDF-"), (download.Content.Headers.ContentDisposition?.FileName, await download.Content.ReadAsStringAsync()));
        var (_, report) = await Call(client, "/api/report-data", new { module = 6, type = 3, documentId = doc, visibility = "all" });
        Assert.Equal("yüz elli Türk Lirası", report.GetProperty("tables")[0].GetProperty("rows")[0].GetProperty("TutarYaziile").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/report-data", new { module = 6, type = 13, documentId = doc, visibility = "all" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(client, "/api/report-data", new { module = 6, type = 3, documentId = doc, cashIds = new[] { 1 }, visibility = "all" })).Status);
        // Once marked posted, the receipt can no longer be deleted.
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/cheque-receipts/mark-posted", new { id = doc })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Call(client, "/api/cheque-receipts/delete", new { id = doc })).Status);
        // Calling with program code 4-2-1 is forbidden from deleting, while the plain call below
        // succeeds.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(client, "/api/cheque-receipts/delete", new { id = given }, "4-2-1")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Call(client, "/api/cheque-receipts/delete", new { id = given })).Status);
        // Deleting the giving receipt returns the card to status 0.
        Assert.Equal(0, Convert.ToInt32((await platform.Sql("FIRMA1", "SELECT Durumu FROM dbo.Cekler WHERE Id=@id", ("@id", card)))[0]["Durumu"]));
    }

    [Fact]
    public async Task Receipts_keep_to_the_users_rights_and_the_companys_rules()
    {
        await platform.LimitedUser("4-2-4");
        var user = await platform.SignedIn(2);
        // The limited user's customer list contains C001 but not C002.
        var codes = (await Call(user, "/api/cheque-receipts/customers")).Body.EnumerateArray().Select(c => c.GetProperty("code").GetString()).ToArray();
        Assert.Contains("C001", codes); Assert.DoesNotContain("C002", codes);
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(user, "/api/cheque-receipts/0?type=1")).Status);
        // With salesperson selection made mandatory, even the admin's save without a salesperson
        // is refused. The finally block clears the flag again.
        await platform.Sql("SystemDb", "UPDATE dbo.Sirketler SET BelgelerdePlasiyerSecimiZorunlu=1 WHERE ID=1");
        try { Assert.Equal(HttpStatusCode.Conflict, (await Call(await platform.SignedIn(1), "/api/cheque-receipts/save", new { id = 0, type = 1, date = Today, customerId = 1, lines = new[] { Line("P1", 5, 10) } })).Status); }
        finally { await platform.Sql("SystemDb", "UPDATE dbo.Sirketler SET BelgelerdePlasiyerSecimiZorunlu=0 WHERE ID=1"); }
    }

    [Fact]
    public async Task Receipt_cards_of_customers_the_user_may_not_see_stay_hidden()
    {
        await platform.LimitedUser("4-2-4");
        var admin = await platform.SignedIn(1);
        var cards = new List<int>();
        // Saves one receipt per customer, each with a card numbered GZ plus the customer id, and
        // collects the card ids in customer order.
        foreach (var customerId in new[] { 1, 2 }) cards.Add((await Call(admin, "/api/cheque-receipts/save", new { id = 0, type = 1, date = Today, customerId, lines = new[] { Line($"GZ{customerId}", 10, 70) } })).Body.GetProperty("lines")[0].GetProperty("Id").GetInt32());
        var user = await platform.SignedIn(2);
        // The limited user finds only customer 1's card. Opening customer 2's card directly is
        // forbidden as well.
        Assert.Equal([cards[0]], (await Call(user, "/api/cheque-receipts/cards?type=2&search=GZ")).Body.EnumerateArray().Select(c => c.GetProperty("Id").GetInt32()));
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.Forbidden), ((await Call(user, $"/api/cheque-receipts/card/{cards[0]}?date={Today:yyyy-MM-dd}&type=1")).Status, (await Call(user, $"/api/cheque-receipts/card/{cards[1]}?date={Today:yyyy-MM-dd}&type=1")).Status));
        // The admin sees both cards in the order they were created.
        Assert.Equal(cards, (await Call(admin, "/api/cheque-receipts/cards?type=2&search=GZ")).Body.EnumerateArray().Select(c => c.GetProperty("Id").GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await Call(admin, $"/api/cheque-receipts/card/{cards[1]}?date={Today:yyyy-MM-dd}&type=1")).Status);
    }

    [Fact]
    public async Task A_customer_receipt_prints_its_amounts_in_words()
    {
        var id = (await platform.Sql("FIRMA1", "INSERT dbo.CariHareketleri(SirketKodu,CariId,HareketModul,Turu,Tarih,Alacak,Tutar,DovizTuru,DovizTutar) VALUES(N'FIRMA1',1,2,6,@d,1250.5,1250.5,2,100.25); SELECT MAX(ID) Id FROM dbo.CariHareketleri", ("@d", Today)))[0]["Id"];
        var row = (await Call(await platform.SignedIn(1), "/api/report-data", new { module = 2, type = 1, documentId = id })).Body.GetProperty("tables")[0].GetProperty("rows")[0];
        Assert.Equal(("bin iki yüz elli Türk Lirası elli Kuruş", "yüz USD yirmi beş Cnt"), (row.GetProperty("TutarYaziile").GetString(), row.GetProperty("TutarYaziileDovizTurkce").GetString()));
    }

    [Fact]
    public async Task Notes_at_the_bank_are_returned_to_the_customer_once_per_request()
    {
        // Creates a bank and sets the rate of currency 2 to 32. It then adds two notes at that
        // bank for customer 1: 100 in currency 1, and 3000 in currency 2 for a foreign amount of
        // 100.
        var ids = (await platform.Sql("FIRMA1", """
            INSERT dbo.BankaHesaplari(SirketKodu,HesapKodu,HesapAdi) VALUES(N'FIRMA1',N'B-IADE',N'İade Bankası'); UPDATE dbo.Dovizturleri SET Kur=32 WHERE DovizTuru=2;
            INSERT dbo.Senetler(SirketKodu,No,Tur,Durumu,VerenCariId,BankaHesapId,Tutar,DovizTuru,DovizKuru,DovizTutari,Vade) VALUES(N'FIRMA1',N'N1',1,1,1,(SELECT MAX(ID) FROM dbo.BankaHesaplari),100,1,1,0,@d1),(N'FIRMA1',N'N2',1,1,1,(SELECT MAX(ID) FROM dbo.BankaHesaplari),3000,2,0,100,@d2);
            SELECT (SELECT MAX(ID) FROM dbo.BankaHesaplari) Bank,(SELECT MAX(Id) FROM dbo.Senetler) Note,(SELECT MIN(Id) FROM dbo.Hizmetler) Service
            """, ("@d1", Today.AddDays(10)), ("@d2", Today.AddDays(30))))[0];
        var (bank, note) = (Convert.ToInt32(ids["Bank"]), Convert.ToInt32(ids["Note"]));
        var client = await platform.SignedIn(1);
        Assert.Contains(bank, (await Call(client, "/api/cheque-receipts/quick-return/catalog")).Body.GetProperty("banks").EnumerateArray().Select(b => b.GetProperty("ID").GetInt32()));
        var (_, notes) = await Call(client, $"/api/cheque-receipts/quick-return/notes?bank={bank}&customer=1");
        Assert.Equal(2, notes.GetProperty("notes").GetArrayLength());
        // The version comes from the note list and requestId identifies this request. An expense
        // of 50 on the first service is added.
        var input = new { scope = "1:1", date = Today, department = (string?)null, bankId = bank, customerId = 1, salespersonId = 0, noteIds = new[] { note - 1, note }, version = notes.GetProperty("version").GetString(), expense = true, serviceId = ids["Service"], expenseAmount = 50, warehouseId = 0, requestId = Guid.NewGuid() };
        var (status, saved) = await Call(client, "/api/cheque-receipts/quick-return/save", input);
        Assert.Equal(HttpStatusCode.OK, status);
        var doc = saved.GetProperty("id").GetInt32();
        // Postings follow the current rate rather than the stored amount. The first note stays at
        // 100, and the second becomes 100 × 32 = 3200 instead of 3000.
        Assert.Equal([(1, 100m), (2, 3200m)], saved.GetProperty("postings").EnumerateArray().Select(p => (p.GetProperty("currencyId").GetInt32(), p.GetProperty("amount").GetDecimal())));
        Assert.Equal([100m, 3200m], (await Movements(doc)).Select(m => Convert.ToDecimal(m["Borc"])).Order());
        // The expense creates exactly one type-29 document of 50 for customer 1.
        Assert.Single(await platform.Sql("FIRMA1", "SELECT Id FROM dbo.Belgeler WHERE Turu=29 AND GenelToplam=50 AND CariId=1"));
        // Resending the same requestId is reported as repeated, and the movement count stays at
        // two.
        Assert.True((await Call(client, "/api/cheque-receipts/quick-return/save", input)).Body.GetProperty("repeated").GetBoolean());
        Assert.Equal(2, (await Movements(doc)).Count);
        var report = (await Call(client, "/api/report-data", new { module = 6, type = 13, documentId = doc, visibility = "all" })).Body.GetProperty("tables");
        // The printed report spells out the total 100 + 3000 = 3100 and lists both notes in its
        // second table.
        Assert.Equal(("üç bin yüz Türk Lirası", 2), (report[0].GetProperty("rows")[0].GetProperty("TutarYaziile").GetString(), report[1].GetProperty("rows").GetArrayLength()));
        // The returned note ends in status 8.
        Assert.Equal(8, Convert.ToInt32((await platform.Sql("FIRMA1", "SELECT Durumu FROM dbo.Senetler WHERE Id=@id", ("@id", note)))[0]["Durumu"]));
    }
}
