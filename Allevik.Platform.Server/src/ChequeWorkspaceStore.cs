/*
 * Keeps the cheque and note cards: it lists, opens, saves, deletes and changes the status of
 * single cards, and it serves the tracking lists, the bank audit, the status review and the
 * partial payments on notes. Every query goes through Read, which always adds the company
 * parameter and joins the open transaction when there is one. Card is the gate for nearly every
 * operation: it reads one card through Cards, which drops rows the user may not see, so a hidden
 * card and a missing card both end in access denied. Each change to a card writes a row to the
 * card change log. The tx field is set only while TrackingCommand runs, so every helper called
 * during a payment takes part in its serializable transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The cards whose status a review puts right: all that it finds when Ids is empty.
/// </summary>
internal sealed record ChequeStatusRepair(int[] Ids);
/// <summary>
/// The notes that a bank holds, checked on a date (today without one).
/// </summary>
internal sealed record ChequeBankAudit(int BankId, DateTime? Date = null);

/// <summary>
/// The cheque and note cards and their tracking lists, within the user's customer access; every
/// change of a card goes to its change log.
/// </summary>
internal sealed class ChequeWorkspaceStore(SqlConnection connection, ChequeWorkspaceContext context, int timeout, Action verify)
{
    /// <summary>
    /// Maps command names to the status codes they set. "delete" is handled apart from these, and
    /// codes 3 and 8 have no entry, so a command can never set them.
    /// </summary>
    static readonly Dictionary<string, int> Commands = new() { ["portfolio"] = 0, ["to-bank"] = 1, ["collateral"] = 2, ["bounce"] = 4, ["protest"] = 5, ["collect"] = 6 };
    /// <summary>
    /// The transaction that Read passes to SqlRowReader. TrackingCommand sets it and sets it back
    /// to null after commit; at all other times it is null and each statement runs on its own.
    /// </summary>
    SqlTransaction? tx;
    BankContext Bank => context.Receipt.Bank;
    /// <summary>
    /// Any other mode reads the cheque table.
    /// </summary>
    static bool Note(string mode) => mode is "notes" or "note-tracking" or "partial-notes";
    /// <summary>
    /// Face amount less what partial payments paid, with null counted as 0; for example 1000 with
    /// 250 paid leaves 750. For cheques Odenen is always 0, because the subquery in Cards is
    /// switched off with 1=0.
    /// </summary>
    static decimal Remaining(Dictionary<string, object?> card) => Convert.ToDecimal(card["Tutar"] ?? 0m) - Convert.ToDecimal(card["Odenen"] ?? 0m);
    Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, [("@company", Bank.Company), .. args]);
    /// <summary>
    /// Visibility is judged on the authority code and type of the customer that gave the card,
    /// which are joined from VerenCariId in Cards and StatusReview.
    /// </summary>
    bool Visible(Dictionary<string, object?> row) => ChequeReceiptStore.Visible(Bank.Access, row["YetkiKodu"], row["CariTuru"]);
    /// <summary>
    /// Cards with their customers, bank, status name and what partial payments paid of them.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Cards(bool note, string where, CancellationToken ct, params (string, object?)[] args) =>
        (await Read($"SELECT TOP(500) k.*,c.Kodu VerenCariKodu,c.Adi VerenCariAdi,c.YetkiKodu,c.Turu CariTuru,h.Adi CariAdi,b.HesapAdi BankaHesapAdi,(SELECT COALESCE(SUM(p.Tutar),0) FROM dbo.SenetParcaOdemeleri p WHERE p.SenetId=k.Id AND p.SirketKodu=k.SirketKodu AND {(note ? "1=1" : "1=0")}) Odenen FROM {ChequeReceiptStore.Table(note)} k LEFT JOIN dbo.Cariler c ON c.CariId=k.VerenCariId LEFT JOIN dbo.Cariler h ON h.CariId=k.CariId LEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId WHERE k.SirketKodu=@company AND {where} ORDER BY k.Vade,k.Id", ct, args))
            .Where(Visible).Select(ChequeReceiptStore.Describe).ToList();
    /// <summary>
    /// Throws access denied both when no card has this Id and when its customer is hidden, so
    /// callers can use it purely as an access check.
    /// </summary>
    async Task<Dictionary<string, object?>> Card(bool note, int id, CancellationToken ct) => (await Cards(note, "k.Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    /// <summary>
    /// The time is the database's UTC time and the user is the name held in the bank context; Read
    /// is used here only to run the insert.
    /// </summary>
    Task Log(bool note, int card, string action, string detail, CancellationToken ct) =>
        Read("INSERT dbo.CekSenetKartLoglari(SirketKodu,Senet,KartId,Tarih,KullaniciAdiSoyadi,Islem,Detay) VALUES(@company,@note,@card,SYSUTCDATETIME(),@user,@action,@detail)", ct, ("@note", note), ("@card", card), ("@user", Bank.UserName), ("@action", action), ("@detail", detail));
    /// <summary>
    /// Reads every number of this type in the company and lets NextNumber derive the next one, with
    /// prefix "S" for notes and "C" for cheques.
    /// </summary>
    async Task<string> Number(bool note, int type, CancellationToken ct) =>
        ChequeReceiptStore.NextNumber((await Read($"SELECT No FROM {ChequeReceiptStore.Table(note)} WHERE SirketKodu=@company AND Tur=@type", ct, ("@type", type))).Select(r => r["No"]), note ? "S" : "C");
    /// <summary>
    /// Partial payments come in date order, with Id breaking ties.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Parts(int id, CancellationToken ct) => Read("SELECT Id,Tarih,Tutar,Aciklama FROM dbo.SenetParcaOdemeleri WHERE SenetId=@id AND SirketKodu=@company ORDER BY Tarih,Id", ct, ("@id", id));

    /// <summary>
    /// A positive cardId narrows the list to that card and ignores the type. Both parameters are
    /// always passed.
    /// </summary>
    internal async Task<object> List(string mode, int type, int cardId, CancellationToken ct) => await Cards(Note(mode), cardId > 0 ? "k.Id=@card" : "k.Tur=@type", ct, ("@card", cardId), ("@type", type));
    /// <summary>
    /// A card, a copy of one (a new number, in the portfolio) or a new one of a type.
    /// </summary>
    internal async Task<object> Open(bool note, int id, int type, bool copy, CancellationToken ct)
    {
        // A new card starts with currency 1 at rate 1 and today's date. An existing card is read
        // through Card, so the access check holds for copies too.
        var card = id == 0 ? new() { ["Tur"] = type, ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["Tarih"] = DateTime.Today } : await Card(note, id, ct);
        // A new card or a copy gets Id 0, a fresh number for its own type, status 0 (portfolio)
        // and no receipt, customer, bank account or endorsement flag. The amount, due date and
        // other fields of a copy are kept.
        if (id == 0 || copy) foreach (var (key, value) in new (string, object?)[] { ("Id", 0), ("No", await Number(note, Convert.ToInt32(card["Tur"]), ct)), ("Durumu", 0), ("BordroId", null), ("CariId", null), ("BankaHesapId", null), ("Ciro", false) }) card[key] = value;
        return ChequeReceiptStore.Describe(card);
    }
    internal async Task<object> Save(bool note, ChequeCardInput input, CancellationToken ct)
    {
        // Only types 1 and 2 are accepted, and a card needs a non-blank number and a positive
        // amount.
        if (input.Type is not (1 or 2) || string.IsNullOrWhiteSpace(input.No) || input.Amount <= 0) throw new ArgumentException("Kart bilgileri geçersiz.");
        // The giving customer must exist in this company and be visible to the user. Otherwise the
        // save is refused as access denied, whether the card is new or not.
        if ((await Read("SELECT YetkiKodu,Turu CariTuru FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId))).SingleOrDefault() is not { } customer || !Visible(customer)) throw new ErpAccessDeniedException();
        (string, object?)[] values = [("@no", input.No), ("@type", input.Type), ("@customer", input.CustomerId), ("@debtor", input.Debtor), ("@bank", input.Bank), ("@amount", input.Amount), ("@currency", input.CurrencyId), ("@rate", input.Rate), ("@foreign", input.ForeignAmount), ("@due", input.DueDate.Date), ("@text", input.Description), ("@id", input.Id)];
        var id = input.Id; var table = ChequeReceiptStore.Table(note);
        if (id > 0)
        {
            // Reading the old card first both checks access and supplies the values the receipt
            // rule compares.
            var old = await Card(note, id, ct);
            // A card on a receipt may still have its number, due date and text edited, but a
            // different amount or giving customer is refused with 409.
            if (old["BordroId"] is not null && (Convert.ToDecimal(old["Tutar"]) != input.Amount || Convert.ToInt32(old["VerenCariId"]) != input.CustomerId)) throw new CardRuleException("Bordroya bağlı kartın tutarı ve carisi bordrodan değiştirilir.", 409);
            // Status, receipt, bank account and the card date are left alone, so an edit can never
            // move a card's state.
            await Read($"UPDATE {table} SET No=@no,Tur=@type,VerenCariId=@customer,BorcluAdi=@debtor,BankaAdi=@bank,Tutar=@amount,DovizTuru=@currency,DovizKuru=@rate,DovizTutari=@foreign,Vade=@due,Aciklama=@text WHERE Id=@id", ct, values);
        }
        else id = Convert.ToInt32((await Read($"INSERT {table}(SirketKodu,No,Tur,Durumu,VerenCariId,BorcluAdi,BankaAdi,Tutar,DovizTuru,DovizKuru,DovizTutari,Vade,Tarih,Aciklama) VALUES(@company,@no,@type,0,@customer,@debtor,@bank,@amount,@currency,@rate,@foreign,@due,@date,@text); SELECT CAST(SCOPE_IDENTITY() AS int) Id", ct, [.. values, ("@date", DateTime.Today)])).Single()["Id"]);
        // The log action follows input.Id rather than id, because id has already been replaced by
        // the new Id after an insert.
        await Log(note, id, input.Id > 0 ? "Düzeltme" : "Ekleme", $"No: {input.No} · Tutar: {input.Amount:0.00} · Vade: {input.DueDate:dd.MM.yyyy}", ct);
        // Reading the card again returns it as the database stored it, in the same described shape
        // that Open returns.
        return await Card(note, id, ct);
    }
    /// <summary>
    /// Deletes a card that no receipt holds and nothing has happened to, or changes its status;
    /// endorsed and returned cards change only through receipts, and a company may keep status
    /// changes from the cards to its admins.
    /// </summary>
    internal async Task<object> Command(bool note, ChequeCardCommand input, CancellationToken ct)
    {
        // Card runs first, so a hidden card fails before either branch is taken.
        var card = await Card(note, input.Id, ct); var table = ChequeReceiptStore.Table(note);
        if (input.Action == "delete")
        {
            // Deleting is allowed only for a card in status 0 that is not on a receipt; anything
            // else is refused with 409.
            if (card["BordroId"] is not null || Convert.ToInt32(card["Durumu"]) != 0) throw new CardRuleException("Bordroya bağlı veya işlem görmüş kart silinemez.", 409);
            await Read($"DELETE FROM {table} WHERE Id=@id", ct, ("@id", input.Id));
            // The log keeps the number from the card read before the delete, because the row no
            // longer exists.
            await Log(note, input.Id, "Silme", $"No: {card["No"]}", ct);
            return new { success = true };
        }
        if (!Commands.TryGetValue(input.Action, out var status)) throw new ArgumentException("Kart komutu bilinmiyor.");
        // A company setting can lock status changes made from the cards; admins are the only ones
        // who pass it.
        if (context.CardStatusLocked && !context.Admin) throw new CardRuleException("Şirket ayarı gereği kartlardan durum değiştirilemez.", 409);
        if (Convert.ToInt32(card["Durumu"]) is 3 or 8) throw new CardRuleException("Ciro edilmiş veya iade edilmiş kartın durumu bordro ile değişir.", 409);
        // Statuses 1 and 2 (to bank and collateral) need a bank account of this company, and
        // exactly one matching row must exist.
        if (status is 1 or 2 && (await Read("SELECT ID FROM dbo.BankaHesaplari WHERE ID=@bank AND SirketKodu=@company", ct, ("@bank", input.BankId))).Count != 1) throw new ArgumentException("Banka hesabı seçin.");
        // The bank account is stored only for statuses 1 and 2 and cleared for the others. For
        // example, "to-bank" with bank 7 gives status 1 and bank 7, and a later "bounce" gives
        // status 4 with no bank.
        await Read($"UPDATE {table} SET Durumu=@status,BankaHesapId=@bank WHERE Id=@id", ct, ("@status", status), ("@bank", status is 1 or 2 ? input.BankId : null), ("@id", input.Id));
        // Statuses is indexed by status code, so the log shows the old status name and the new
        // one.
        await Log(note, input.Id, "Durum", $"{card["DurumuYazi"]} → {ChequeReceiptStore.Statuses[status]}", ct);
        return await Card(note, input.Id, ct);
    }
    internal async Task<object> Numbers(bool note, int type, CancellationToken ct) => new { no = await Number(note, type, ct) };
    /// <summary>
    /// Customer search is handed to ChequeReceiptStore with the receipt context, with a null search
    /// passed as empty text.
    /// </summary>
    internal Task<object> Customers(string? search, CancellationToken ct) => new ChequeReceiptStore(connection, context.Receipt, timeout, verify).Lookup(search ?? "", ct);
    /// <summary>
    /// A card's receipts ("documents"), their customer movements ("movements") or its partial payments ("payments").
    /// </summary>
    internal async Task<object> Related(bool note, int id, string kind, CancellationToken ct)
    {
        // The card is read only as an access check, and the result is discarded.
        await Card(note, id, ct);
        // Receipts that hold this card, limited to the receipt types of its kind: 3, 4 and 5 for
        // notes, 1 and 2 for cheques. The company filter is applied by the outer queries.
        var receipts = $"SELECT l.BordroId FROM dbo.CekSenetBordroSatirlari l JOIN dbo.CekSenetBordrolari b ON b.Id=l.BordroId WHERE l.KartId=@id AND b.Turu IN({(note ? "3,4,5" : "1,2")})";
        return kind switch
        {
            "documents" => await Read($"SELECT b.Id,b.Turu,b.No,b.Tarih,b.Tutar,c.Adi CariAdi FROM dbo.CekSenetBordrolari b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId WHERE b.SirketKodu=@company AND b.Id IN({receipts}) ORDER BY b.Tarih,b.Id", ct, ("@id", id)),
            "movements" => await Read($"SELECT h.ID,h.Tarih,h.Vade,h.Turu,h.Borc,h.Alacak,h.BelgeNo,c.Adi CariAdi FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId WHERE h.SirketKodu=@company AND h.HareketModul=6 AND h.HareketBelgeId IN({receipts}) ORDER BY h.Tarih,h.ID", ct, ("@id", id)),
            "payments" => await Parts(id, ct),
            _ => throw new ArgumentException("İlişkili kayıt türü bilinmiyor.")
        };
    }
    /// <summary>
    /// A card's change log, newest first, 20 entries a page, searched in its action, detail and user.
    /// </summary>
    internal async Task<object> RecordInfo(string mode, int id, int page, string? search, CancellationToken ct)
    {
        // The access check on the card comes before the query is validated.
        var note = Note(mode); await Card(note, id, ct);
        // Pages start at 1 and the search can be at most 100 characters.
        if (page < 1 || search?.Length > 100) throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
        // An empty search matches every entry; otherwise CHARINDEX matches it as a substring of
        // the action, the detail (null read as empty) or the user name.
        const string where = "SirketKodu=@company AND Senet=@note AND KartId=@id AND (@search=N'' OR CHARINDEX(@search,Islem)>0 OR CHARINDEX(@search,COALESCE(Detay,N''))>0 OR CHARINDEX(@search,KullaniciAdiSoyadi)>0)";
        (string, object?)[] args = [("@note", note), ("@id", id), ("@search", search?.Trim() ?? ""), ("@skip", (page - 1) * 20)];
        // The count and the page run with the same filter and parameters, so total counts every
        // match and items holds at most 20 of them.
        return new { total = Convert.ToInt32((await Read($"SELECT COUNT(*) Count FROM dbo.CekSenetKartLoglari WHERE {where}", ct, args)).Single()["Count"]), items = await Read($"SELECT Id,Tarih,KullaniciAdiSoyadi,Islem FROM dbo.CekSenetKartLoglari WHERE {where} ORDER BY Tarih DESC,Id DESC OFFSET @skip ROWS FETCH NEXT 20 ROWS ONLY", ct, args) };
    }
    internal async Task<object> RecordInfoDetail(string mode, int id, int logId, CancellationToken ct)
    {
        var note = Note(mode); await Card(note, id, ct);
        // The log entry must belong to this card, kind and company; otherwise the result is 404
        // even if the log Id exists.
        return (await Read("SELECT * FROM dbo.CekSenetKartLoglari WHERE Id=@log AND KartId=@id AND Senet=@note AND SirketKodu=@company", ct, ("@log", logId), ("@id", id), ("@note", note))).SingleOrDefault() ?? throw new CardRuleException("Kayıt bulunamadı.", 404);
    }
    /// <summary>
    /// Each card of a customer the user sees, its status against its latest receipt: after a giving
    /// receipt it is endorsed (3), after a return returned (8), otherwise neither. A repair sets the
    /// listed cards to that status.
    /// </summary>
    internal async Task<object> StatusReview(bool note, ChequeStatusRepair? input, CancellationToken ct)
    {
        // Reads every card of the company, with no row limit, together with the type of its latest
        // receipt of this kind, the latest being taken by date and then Id.
        var rows = await Read($"SELECT k.Id,k.No,k.Durumu,(SELECT TOP(1) b.Turu FROM dbo.CekSenetBordrolari b JOIN dbo.CekSenetBordroSatirlari l ON l.BordroId=b.Id WHERE l.KartId=k.Id AND b.Turu IN({(note ? "3,4,5" : "1,2")}) ORDER BY b.Tarih DESC,b.Id DESC) SonBordro,c.YetkiKodu,c.Turu CariTuru FROM {ChequeReceiptStore.Table(note)} k LEFT JOIN dbo.Cariler c ON c.CariId=k.VerenCariId WHERE k.SirketKodu=@company", ct);
        // Expected status: after a receipt of type 2 or 4 it is 3, after type 5 it is 8. Otherwise
        // a card in 3 or 8 should be back at 0, and any other status stands. For example, a card
        // in status 3 whose latest receipt is type 1 is expected at 0. A card in status 1 with no
        // receipt is expected at 1, so it is not listed.
        var wrong = rows.Where(Visible).Select(r => (Row: r, Status: Convert.ToInt32(r["Durumu"]), Expected: Convert.ToInt32(r["SonBordro"] ?? 0) switch { 2 or 4 => 3, 5 => 8, _ => Convert.ToInt32(r["Durumu"]) is 3 or 8 ? 0 : Convert.ToInt32(r["Durumu"]) }))
            .Where(x => x.Status != x.Expected).ToList();
        // A null input only reviews. Null or empty Ids repair every mismatch, and listed Ids that
        // have no mismatch are ignored.
        var repair = input is null ? [] : wrong.Where(x => input.Ids is not { Length: > 0 } || input.Ids.Contains(Convert.ToInt32(x.Row["Id"]))).ToList();
        // Each repair is written and logged on its own.
        foreach (var (row, status, expected) in repair)
        {
            await Read($"UPDATE {ChequeReceiptStore.Table(note)} SET Durumu=@status WHERE Id=@id", ct, ("@status", expected), ("@id", row["Id"]));
            await Log(note, Convert.ToInt32(row["Id"]), "Durum Onarımı", $"{ChequeReceiptStore.Statuses[status]} → {ChequeReceiptStore.Statuses[expected]}", ct);
        }
        // cards lists every mismatch found, including those not repaired; repaired lists only the
        // Ids changed in this call.
        return new { cards = wrong.Select(x => new { id = x.Row["Id"], no = x.Row["No"], status = x.Status, expected = x.Expected }), repaired = repair.Select(x => x.Row["Id"]) };
    }
    /// <summary>
    /// The notes a bank holds, their totals by status, and those it still holds past their due date.
    /// </summary>
    internal async Task<object> BankAudit(ChequeBankAudit input, CancellationToken ct)
    {
        // Only notes in status 1 or 2 at this bank account count, read through Cards, so
        // visibility and the 500-row limit apply. The audit date has its time cut off.
        var notes = await Cards(true, "k.BankaHesapId=@bank AND k.Durumu IN(1,2)", ct, ("@bank", input.BankId)); var date = (input.Date ?? DateTime.Today).Date;
        // A note is overdue only when its due date is before the audit date. With a date of 10
        // March, a note due on 9 March is overdue and one due on 10 March is not.
        return new { notes, total = notes.Sum(n => Convert.ToDecimal(n["Tutar"] ?? 0m)), byStatus = notes.GroupBy(n => n["DurumuYazi"]).Select(g => new { status = g.Key, count = g.Count(), amount = g.Sum(n => Convert.ToDecimal(n["Tutar"] ?? 0m)) }), overdue = notes.Where(n => n["Vade"] is DateTime due && due.Date < date).Select(n => n["Id"]) };
    }
    /// <summary>
    /// Each status's id is its position in Statuses, which matches the codes used by Commands.
    /// </summary>
    internal async Task<object> TrackingOptions(CancellationToken ct) => new { statuses = ChequeReceiptStore.Statuses.Select((name, id) => new { id, name }), banks = await Read("SELECT ID,HesapKodu,HesapAdi FROM dbo.BankaHesaplari WHERE SirketKodu=@company ORDER BY HesapKodu", ct) };
    /// <summary>
    /// The customers' cheques or notes of a tracking list by due date, status, customer, bank and
    /// text; partial notes are the open notes with what remains of them.
    /// </summary>
    internal async Task<object> Tracking(string mode, ChequeTrackingFilter filter, CancellationToken ct)
    {
        // From after To is rejected. Because a comparison with null is false, either end may be
        // left open.
        if (filter.Search?.Length > 100 || filter.From > filter.To) throw new ArgumentException("Takip filtresi geçersiz.");
        // Only type 1 cards are tracked, and each null filter drops out through its IS NULL test.
        // Partial notes also leave out statuses 3, 6, 7 and 8, the same statuses TrackingCommand
        // refuses.
        var cards = await Cards(Note(mode), "k.Tur=1 AND (@from IS NULL OR k.Vade>=@from) AND (@to IS NULL OR k.Vade<=@to) AND (@status IS NULL OR k.Durumu=@status) AND (@customer IS NULL OR k.VerenCariId=@customer) AND (@bank IS NULL OR k.BankaHesapId=@bank) AND (@search=N'' OR CHARINDEX(@search,COALESCE(k.No,N''))>0 OR CHARINDEX(@search,COALESCE(k.BorcluAdi,N''))>0)" + (mode == "partial-notes" ? " AND k.Durumu IN(0,1,2,4,5)" : ""),
            ct, ("@from", filter.From?.Date), ("@to", filter.To?.Date), ("@status", filter.Status), ("@customer", filter.CustomerId), ("@bank", filter.BankId), ("@search", filter.Search?.Trim() ?? ""));
        // Kalan is added to every card so the list shows what remains next to the amount.
        foreach (var card in cards) card["Kalan"] = Remaining(card);
        return new { cards, total = cards.Sum(c => Convert.ToDecimal(c["Tutar"] ?? 0m)), remaining = cards.Sum(Remaining) };
    }
    /// <summary>
    /// A payment against an open note, at most what remains of it; the payment that clears it
    /// collects the note.
    /// </summary>
    internal async Task<object> TrackingCommand(ChequeTrackingCommand input, CancellationToken ct)
    {
        // Serializable isolation keeps the remaining amount read below from changing before the
        // payment is written.
        await using (var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct))
        {
            // From here on, Card, Read and Log all run inside this transaction.
            tx = transaction;
            var note = await Card(true, input.NoteId, ct); var remaining = Remaining(note);
            // A payment must be positive, no more than what remains, and the note may not be in
            // status 3, 6, 7 or 8. For example, with 1000 due and 400 paid, 600 is the most that
            // can be paid and 700 is refused.
            if (input.Amount <= 0 || input.Amount > remaining || Convert.ToInt32(note["Durumu"]) is 3 or 6 or 7 or 8) throw new CardRuleException("Ödeme senedin kalan tutarını aşamaz.", 409);
            await Read("INSERT dbo.SenetParcaOdemeleri(SirketKodu,SenetId,Tarih,Tutar,Aciklama) VALUES(@company,@note,@date,@amount,@text)", ct, ("@note", input.NoteId), ("@date", input.Date.Date), ("@amount", input.Amount), ("@text", input.Description));
            // Only a payment equal to what remains sets status 6, the code for "collect", so the
            // note closes exactly when it is paid in full.
            if (input.Amount == remaining) await Read("UPDATE dbo.Senetler SET Durumu=6 WHERE Id=@note", ct, ("@note", input.NoteId));
            await Log(true, input.NoteId, "Parçalı Ödeme", $"Tutar: {input.Amount:0.00} · Kalan: {remaining - input.Amount:0.00}", ct);
            // tx is cleared after commit so later reads run outside the finished transaction.
            await transaction.CommitAsync(ct); tx = null;
        }
        // The note, its payments and what remains are read again after commit.
        return await TrackingParts(input.NoteId, ct);
    }
    internal async Task<object> TrackingParts(int id, CancellationToken ct) { var note = await Card(true, id, ct); return new { note, parts = await Parts(id, ct), remaining = Remaining(note) }; }
    /// <summary>
    /// A card (Type 11 a note) with its amount in words.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct)
    {
        // Report type 11 reads a note; every other type reads a cheque. Card applies the same
        // access check as the screens.
        var card = await Card(input.Type == 11, input.DocumentId, ct);
        // The caller's function writes the amount in words, with a null amount passed as 0.
        card["TutarYaziile"] = words(Convert.ToDecimal(card["Tutar"] ?? 0m));
        // The snapshot holds a single table named "Kart" with this one row.
        return new([ReportTables.From("Kart", [card])]);
    }
}
