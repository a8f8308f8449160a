/*
 * Handles cheque and note receipts for one company: opening and numbering them, finding customers
 * and portfolio cards, working out line values and totals, saving, deleting, marking them posted,
 * serving attachments and reports, and taking notes back from a bank. ChequeReceiptStore runs
 * every query through Read on one connection. Read always adds @company and passes the tx field,
 * so the writing methods set tx right after BeginTransaction and clear it after commit. Customer
 * and Document are the access gates, and they run before anything is returned or changed. When a
 * receipt is edited, Write calls Release first and then rebuilds its cards and movements.
 * QuickReturnSave checks the hash that QuickReturnNotes handed out.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A card of a receipt: a new cheque or note, or for a receipt that gives cards, a portfolio card.
/// </summary>
internal sealed record ChequeReceiptLine(int CardId, string? No, DateTime DueDate, decimal Amount, int CurrencyId = 1, decimal Rate = 1, decimal ForeignAmount = 0, string? Bank = null, string? Debtor = null);
/// <summary>
/// A cheque/note receipt. Type 1 takes cheques from the customer, 2 gives it portfolio cheques, 3
/// and 4 the same with notes; 5 is a note return.
/// </summary>
internal sealed record ChequeReceiptInput(int Id, int Type, DateTime Date, int CustomerId, ChequeReceiptLine[] Lines, string? No = null, string? Department = null, int SalespersonId = 0, int ProjectId = 0, string? Description = null, bool Secret = false, int Operation = 0);
internal sealed record ChequeReceiptLineEdit(ChequeReceiptLine Line, string Action, DateTime Date);
internal sealed record ChequeReceiptCommand(int Id);
/// <summary>
/// The content and name of one stored attachment, as AttachmentFile returns them.
/// </summary>
internal sealed record ChequeAttachmentFile(byte[] Bytes, string Name);

internal static class ChequeAccessOrigin
{
    internal const string Header = "X-Erp-Program", Receipts = "4-2-4";
    /// <summary>
    /// The program that made the request, from its X-Erp-Program header; the receipts program when
    /// it names none.
    /// </summary>
    internal static string Program(HttpContext? context) => context?.Request.Headers[Header].FirstOrDefault() is { Length: > 0 } program ? program : Receipts;
    /// <summary>
    /// The note card and note tracking programs work on notes only.
    /// </summary>
    internal static bool NoteOnly(string program) => program == ChequeWorkspaceRules.Notes || program == ChequeTrackingRules.Program("note-tracking") || program == ChequeTrackingRules.Program("partial-notes");
}

/// <summary>
/// Write, Cards and Release use this test to choose between creating new cards (types 1 and 3) and
/// moving existing portfolio cards (types 2 and 4).
/// </summary>
internal static class ChequeOperationMode
{
    /// <summary>
    /// Receipts that give portfolio cards work on existing cards.
    /// </summary>
    internal static bool Supported(int type) => type is 2 or 4;
}

/// <summary>
/// Column types come only from the first row. A null value there gives a string column, and an
/// empty row list gives a table with no columns.
/// </summary>
internal static class ReportTables
{
    /// <summary>
    /// A report table whose columns take their types from the first row's values.
    /// </summary>
    internal static ReportDataTable From(string name, List<Dictionary<string, object?>> rows) =>
        new(name, rows.FirstOrDefault()?.Select(p => new ReportDataColumn(p.Key, CustomerReceiptReader.XmlType(p.Value?.GetType() ?? typeof(string)))).ToList() ?? [], rows);
}

/// <summary>
/// Holds the current transaction in tx between calls, so one instance serves one sequence of calls
/// on its connection.
/// </summary>
internal sealed class ChequeReceiptStore(SqlConnection connection, ChequeReceiptContext context, int timeout, Action verify)
{
    /// <summary>
    /// Indexed by a card's Durumu: 0 is the portfolio, Write sets 3 when endorsing a card, and
    /// QuickReturnSave sets 8.
    /// </summary>
    internal static readonly string[] Statuses = ["Portföyde", "Tahsile Verildi", "Teminata Verildi", "Ciro Edildi", "Karşılıksız", "Protestolu", "Tahsil Edildi", "Ödendi", "İade Edildi"];
    /// <summary>
    /// Null outside Write, Delete and QuickReturnSave. While a transaction is open, SqlClient
    /// rejects commands on the connection that do not carry it, so every Read passes tx.
    /// </summary>
    SqlTransaction? tx;
    string Company => context.Bank.Company;
    /// <summary>
    /// The user id and company id joined by a colon, for example "7:2". QuickReturnCatalog hands it
    /// out, and QuickReturnSave refuses a request whose scope no longer matches.
    /// </summary>
    string Scope => $"{context.Bank.UserId}:{context.Bank.CompanyId}";
    /// <summary>
    /// Types 3, 4 and 5 use the note table through Table; types 1 and 2 use the cheque table.
    /// </summary>
    internal static bool Note(int type) => type is 3 or 4 or 5;
    internal static string Table(bool note) => note ? "dbo.Senetler" : "dbo.Cekler";
    Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, [("@company", Company), .. args]);
    /// <summary>
    /// Rounds to the company's total scale with Math.Round's default to-even rule; at scale 2,
    /// 10.125 becomes 10.12.
    /// </summary>
    decimal Round(decimal amount) => Math.Round(amount, context.TotalScale);
    /// <summary>
    /// Amount × monthly rate ÷ 100 × days ÷ 30. Negative days count as 0, and a missing rate gives
    /// 0. For example, 1000 at a 3% monthly rate over 45 days gives 45.
    /// </summary>
    decimal Valor(decimal amount, int days) => Round(amount * (context.MonthlyValorRate ?? 0) / 100m * Math.Max(days, 0) / 30m);
    static QuickNoteReturnLine Line(ChequeReceiptLine l) => new(l.CurrencyId, l.Amount, l.ForeignAmount, l.Rate, l.DueDate);
    /// <summary>
    /// Changes the dictionary in place and returns it. A null Durumu converts to 0, and a value
    /// outside the array gives an empty text.
    /// </summary>
    internal static Dictionary<string, object?> Describe(Dictionary<string, object?> card) { card["DurumuYazi"] = Statuses.ElementAtOrDefault(Convert.ToInt32(card["Durumu"])) ?? ""; return card; }
    /// <summary>
    /// Only types 1–4 pass, so a note return (type 5) cannot be opened, priced or saved through
    /// these paths. In a note-only context, the cheque types 1 and 2 are denied.
    /// </summary>
    void Kind(int type)
    {
        if (type is not (1 or 2 or 3 or 4)) throw new ArgumentException("Bordro türü geçersiz.");
        if (context.NoteOnly == true && !Note(type)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Whether the access lets a user see a customer of this authority code and type.
    /// </summary>
    internal static bool Visible(CustomerAccess access, object? code, object? type) => CashAccountScope.Allows(access.Unrestricted, access.Codes, code) && (access.Unrestricted || !access.HiddenTypes.Contains(Convert.ToInt16(type ?? 0)));
    /// <summary>
    /// Any query passed to this overload must select YetkiKodu and Turu, as Lookup, Cards and
    /// CardInfo do.
    /// </summary>
    bool Visible(Dictionary<string, object?> customer) => Visible(context.Bank.Access, customer["YetkiKodu"], customer["Turu"]);
    /// <summary>
    /// The number after the highest of those that carry the prefix: prefix and six digits.
    /// </summary>
    internal static string NextNumber(IEnumerable<object?> numbers, string prefix) =>
        prefix + (numbers.Select(n => Convert.ToString(n) ?? "").Where(n => n.StartsWith(prefix)).Select(n => long.TryParse(n[prefix.Length..], out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1).ToString("000000");
    /// <summary>
    /// A customer of the company that the user's customer access lets it see.
    /// </summary>
    async Task<Dictionary<string, object?>> Customer(int id, CancellationToken ct) =>
        (await Read("SELECT CariId,Kodu,Adi,YetkiKodu,Turu FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() is { } row && Visible(row) ? row : throw new ErpAccessDeniedException();
    /// <summary>
    /// A stored receipt of the company whose customer the user sees; a secret one needs the secret right.
    /// </summary>
    async Task<Dictionary<string, object?>> Document(int id, CancellationToken ct)
    {
        var doc = (await Read("SELECT b.*,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.CekSenetBordrolari b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId WHERE b.Id=@id AND b.SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Since && binds tighter than ||, the receipt is denied either when a note-only context
        // meets a cheque receipt or when a secret receipt meets a user without the secret right.
        if (context.NoteOnly == true && !Note(Convert.ToInt32(doc["Turu"])) || doc["GizliBelge"] is true && !context.Secret) throw new ErpAccessDeniedException();
        // The returned row is discarded; the call is made only to deny access when the receipt's
        // customer is not visible.
        await Customer(Convert.ToInt32(doc["CariId"]), ct);
        return doc;
    }
    /// <summary>
    /// Returns the full card rows in the order their link rows were inserted, from the cheque or
    /// note table chosen by note.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Lines(int id, bool note, CancellationToken ct) => Read($"SELECT k.* FROM dbo.CekSenetBordroSatirlari l JOIN {Table(note)} k ON k.Id=l.KartId WHERE l.BordroId=@id ORDER BY l.Id", ct, ("@id", id));
    /// <summary>
    /// The next number of a type within a department (CG000001 for the first cheque entry).
    /// </summary>
    async Task<string> Number(int type, string? department, CancellationToken ct) =>
        NextNumber((await Read("SELECT No FROM dbo.CekSenetBordrolari WHERE SirketKodu=@company AND Turu=@type AND (@department IS NULL OR BolumKodu=@department)", ct, ("@type", type), ("@department", department))).Select(r => r["No"]),
            type switch { 1 => "CG", 2 => "CC", 3 => "SG", 4 => "SC", _ => "SI" });
    /// <summary>
    /// Every movement carries module 6 and the receipt id, and Release deletes by exactly that
    /// pair. The debit flag chooses between the Borc and Alacak columns; a salesperson or project
    /// of zero or less is stored as NULL.
    /// </summary>
    Task Movement(int doc, int kind, int customer, DateTime date, DateTime due, bool debit, decimal amount, int currency, decimal rate, decimal foreign, string no, int person, int? project, string? text, CancellationToken ct) =>
        Read($"INSERT dbo.CariHareketleri(SirketKodu,CariId,HareketModul,HareketBelgeId,Turu,Tarih,Vade,{(debit ? "Borc" : "Alacak")},Tutar,DovizTuru,DovizKuru,DovizTutar,BelgeNo,PlasiyerId,ProjeId,Aciklama) VALUES(@company,@customer,6,@doc,@kind,@date,@due,@amount,@amount,@currency,@rate,@foreign,@no,@person,@project,@text)", ct,
            ("@customer", customer), ("@doc", doc), ("@kind", kind), ("@date", date.Date), ("@due", due.Date), ("@amount", amount), ("@currency", currency), ("@rate", rate), ("@foreign", foreign), ("@no", no), ("@person", person > 0 ? person : null), ("@project", project > 0 ? project : null), ("@text", text));

    internal async Task<object> Open(int id, int type, int customer, CancellationToken ct, int operation)
    {
        // For a stored receipt, type, customer and operation are ignored. Attachments are listed
        // by id and name only, without their content.
        if (id > 0) { var doc = await Document(id, ct); return new { document = doc, lines = (await Lines(id, Note(Convert.ToInt32(doc["Turu"])), ct)).Select(Describe), files = await Read("SELECT Id,Adi FROM dbo.CekSenetBordroDosyalari WHERE BordroId=@id ORDER BY Id", ct, ("@id", id)) }; }
        // A new receipt only gets a proposed number here; nothing is written, so another save can
        // take the same number first.
        Kind(type);
        var row = customer > 0 ? await Customer(customer, ct) : null;
        return new { document = new { id = 0, type, operation, date = DateTime.Today, customerId = customer, customerCode = row?["Kodu"], customerName = row?["Adi"], no = await Number(type, context.Department, ct), department = context.Department, secret = context.SecretDefault }, lines = Array.Empty<object>(), files = Array.Empty<object>() };
    }
    /// <summary>
    /// An empty search matches every customer. TOP(200) is applied before the visibility filter, so
    /// fewer than 200 rows can come back even when more visible customers match.
    /// </summary>
    internal async Task<object> Lookup(string search, CancellationToken ct) =>
        (await Read("SELECT TOP(200) CariId,Kodu,Adi,YetkiKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu", ct, ("@search", search.Trim())))
            .Where(Visible).Select(r => new { id = r["CariId"], code = r["Kodu"], name = r["Adi"] }).ToList();
    /// <summary>
    /// The cards a giving receipt can pick: the portfolio (operation 1: the cards at a bank), of the
    /// customers the user sees.
    /// </summary>
    internal async Task<object> Cards(string search, int type, CancellationToken ct, int operation)
    {
        Kind(type);
        // Receipts that create new cards have nothing to pick, so they get an empty list without a
        // query.
        if (!ChequeOperationMode.Supported(type)) return Array.Empty<object>();
        // Operation 1 lists cards with status 1; any other operation lists cards with status 0.
        // YetkiKodu and Turu come from the card's giving customer, and they feed the visibility
        // filter.
        return (await Read($"SELECT TOP(200) k.Id,k.No,k.BorcluAdi,k.Vade,k.Tutar,k.DovizTuru,k.DovizTutari,k.Durumu,c.Adi VerenCariAdi,c.YetkiKodu,c.Turu FROM {Table(Note(type))} k LEFT JOIN dbo.Cariler c ON c.CariId=k.VerenCariId WHERE k.SirketKodu=@company AND k.Tur=1 AND k.Durumu=@status AND (@search=N'' OR CHARINDEX(@search,k.No)>0 OR CHARINDEX(@search,COALESCE(k.BorcluAdi,N''))>0) ORDER BY k.Vade,k.Id",
            ct, ("@status", operation == 1 ? 1 : 0), ("@search", search.Trim()))).Where(Visible).Select(Describe).ToList();
    }
    /// <summary>
    /// A card of a customer the user sees, as of a date: the days left to its due date and the valor
    /// at the monthly rate.
    /// </summary>
    internal async Task<object> CardInfo(int id, DateTime date, int type, CancellationToken ct)
    {
        Kind(type);
        var card = (await Read($"SELECT k.*,c.Adi VerenCariAdi,c.YetkiKodu,c.Turu FROM {Table(Note(type))} k LEFT JOIN dbo.Cariler c ON c.CariId=k.VerenCariId WHERE k.Id=@id AND k.SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() is { } row && Visible(row) ? row : throw new ErpAccessDeniedException();
        // Days go negative once the due date has passed, and Valor then treats them as 0. A card
        // without a due date counts as 0 days. For example, 500 due in 20 days at 1.5% monthly
        // gives 5.
        var days = card["Vade"] is DateTime due ? (due.Date - date.Date).Days : 0;
        return new { card = Describe(card), days, valor = Valor(Convert.ToDecimal(card["Tutar"] ?? 0), days) };
    }
    /// <summary>
    /// This is a preview only; Write computes its own number just when the input brings none.
    /// </summary>
    internal async Task<object> Numbers(int type, string? department, CancellationToken ct) { Kind(type); return new { no = await Number(type, department, ct) }; }
    /// <summary>
    /// The count, the total in the company's scale, the foreign sums by currency and the amount-weighted
    /// average due date.
    /// </summary>
    internal Task<object> Calculate(ChequeReceiptInput input, CancellationToken ct)
    {
        // Nothing is read from the database, and null lines count as none.
        Kind(input.Type); var lines = input.Lines ?? [];
        var due = QuickNoteReturnRules.AverageDue(input.Date, lines.Select(Line)).Date;
        // Foreign sums cover only currency ids above 1, grouped by currency, and they are not
        // rounded. The average days are counted from the receipt date.
        return Task.FromResult<object>(new { count = lines.Length, total = Round(lines.Sum(l => l.Amount)), foreign = lines.Where(l => l.CurrencyId > 1).GroupBy(l => l.CurrencyId).Select(g => new { currencyId = g.Key, amount = g.Sum(l => l.ForeignAmount) }), averageDue = due, averageDays = (due - input.Date.Date).Days });
    }
    /// <summary>
    /// A line after an edit: "foreign" (foreign amount or rate) gives the local amount, "amount" the
    /// foreign one, "due" only the days and the valor, which every action gives.
    /// </summary>
    internal Task<object> LineValues(ChequeReceiptLine line, string action, DateTime date, CancellationToken ct)
    {
        // Under "foreign", a foreign amount of 100 at rate 32.5 gives an amount of 3250 at the
        // company scale. Under "amount", the foreign amount is rounded to a fixed 2 places, and a
        // rate of zero gives 0.
        line = action switch
        {
            "foreign" => line with { Amount = Round(line.ForeignAmount * line.Rate) },
            "amount" => line with { ForeignAmount = line.Rate > 0 ? Math.Round(line.Amount / line.Rate, 2) : 0 },
            "due" => line,
            _ => throw new ArgumentException("Satır işlemi geçersiz.")
        };
        var days = (line.DueDate.Date - date.Date).Days;
        return Task.FromResult<object>(new { line, days, valor = Valor(line.Amount, days) });
    }
    /// <summary>
    /// Creates new cards from the lines.
    /// </summary>
    internal Task<object> Save(ChequeReceiptInput input, CancellationToken ct) => Write(input, false, ct);
    /// <summary>
    /// Endorses the existing portfolio cards named by CardId.
    /// </summary>
    internal Task<object> SaveOperation(ChequeReceiptInput input, CancellationToken ct) => Write(input, true, ct);
    /// <summary>
    /// Inserts or updates a receipt with its cards (new ones, or portfolio ones endorsed to the
    /// customer) and the customer's movements, in one serializable transaction.
    /// </summary>
    async Task<object> Write(ChequeReceiptInput input, bool operation, CancellationToken ct)
    {
        Kind(input.Type);
        // In operation mode, every line needs a positive CardId and the ids must be unique.
        // Otherwise, every line needs a positive Amount and a non-blank No, and the numbers must
        // be unique, so two lines numbered A1 are rejected.
        if (input.Lines is not { Length: > 0 } || input.Lines.Any(l => operation ? l.CardId <= 0 : l.Amount <= 0 || string.IsNullOrWhiteSpace(l.No)) || input.Lines.DistinctBy(l => operation ? l.CardId.ToString() : l.No).Count() != input.Lines.Length)
            throw new ArgumentException("Bordroya en az bir geçerli kart girin.");
        var giving = ChequeOperationMode.Supported(input.Type); var department = input.Department ?? context.Department;
        // Giving receipts check the purchase salesperson flag; the other types check the general
        // one.
        if ((giving ? context.PurchaseSalespersonRequired : context.SalespersonRequired) && input.SalespersonId <= 0) throw new CardRuleException("Bu bordro için Satış Tems(Plasiyer) seçimi zorunludur.", 409);
        if (giving && context.PurchaseProjectRequired && input.ProjectId <= 0) throw new CardRuleException("Bu bordro için proje kodu seçimi zorunludur.", 409);
        // The department, whether sent or defaulted from the context, must be one of the user's
        // departments unless the access is unrestricted. This is checked before anything is
        // written.
        if (!context.Bank.Access.Unrestricted && !context.Bank.Access.Departments.Contains(department)) throw new CardRuleException("Yetkili olduğunuz bir bölüm seçin.", 409);
        if (input.Secret && !context.Secret) throw new ErpAccessDeniedException();
        // The customer check runs before the transaction begins, and it only denies or passes.
        await Customer(input.CustomerId, ct);
        var table = Table(Note(input.Type));
        // Setting tx here makes every later Read join the transaction. If an exception escapes
        // before the commit, disposing the transaction rolls back all writes.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct); tx = transaction;
        await CustomerSalespersonAuthority.Demand(connection, transaction, Company, context.AuthorizedSalesperson, input.CustomerId, input.SalespersonId, timeout, ct);
        var (id, no) = (input.Id, input.No ?? "");
        // The receipt is read again inside the transaction, and its type must stay the same. Its
        // stored number wins over input.No, and Release clears the old cards, links and movements
        // before the lines are written again.
        if (id > 0) { var old = await Document(id, ct); if (Convert.ToInt32(old["Turu"]) != input.Type) throw new ArgumentException("Bordro türü değiştirilemez."); await Release(old, ct); no = Convert.ToString(old["No"])!; }
        else
        {
            if (no.Length == 0) no = await Number(input.Type, department, ct);
            // Only the header's identity fields go in here. The UPDATE after the lines fills the
            // remaining columns, for new and edited receipts alike.
            id = Convert.ToInt32((await Read("INSERT dbo.CekSenetBordrolari(SirketKodu,Turu,No,Tarih,CariId,EkleyenKullaniciAdiSoyadi,EklemeZamani) VALUES(@company,@type,@no,@date,@customer,@user,SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS int) Id", ct,
                ("@type", input.Type), ("@no", no), ("@date", input.Date.Date), ("@customer", input.CustomerId), ("@user", context.Bank.UserName))).Single()["Id"]);
        }
        // Collects the cards as they are stored, so that in operation mode the total, average due
        // date and movements come from the cards and not from the client's amounts.
        List<ChequeReceiptLine> lines = [];
        foreach (var line in input.Lines)
        {
            if (operation)
            {
                // UPDLOCK,HOLDLOCK keeps the card row locked until commit. A card that is not in
                // the portfolio with status 0 stops the whole save.
                var card = (await Read($"SELECT Id,No,Vade,Tutar,DovizTuru,DovizKuru,DovizTutari FROM {table} WITH(UPDLOCK,HOLDLOCK) WHERE Id=@card AND SirketKodu=@company AND Tur=1 AND Durumu=0", ct, ("@card", line.CardId))).SingleOrDefault() ?? throw new CardRuleException("Seçilen kart portföyde değil.", 409);
                // Release reverses exactly these three columns for giving receipts.
                await Read($"UPDATE {table} SET Durumu=3,Ciro=1,CariId=@customer WHERE Id=@card", ct, ("@card", line.CardId), ("@customer", input.CustomerId));
                // A missing currency becomes 1, a missing rate 1, and a missing foreign amount 0.
                lines.Add(new(line.CardId, Convert.ToString(card["No"]), (DateTime)card["Vade"]!, Convert.ToDecimal(card["Tutar"]), Convert.ToInt32(card["DovizTuru"] ?? 1), Convert.ToDecimal(card["DovizKuru"] ?? 1), Convert.ToDecimal(card["DovizTutari"] ?? 0)));
            }
            else lines.Add(line with
            {
                CardId = Convert.ToInt32((await Read($"INSERT {table}(SirketKodu,No,BorcluAdi,BankaAdi,Tur,Durumu,VerenCariId,Tutar,DovizTuru,DovizKuru,DovizTutari,Vade,Tarih,BordroId,ProjeId) VALUES(@company,@no,@debtor,@bank,1,0,@customer,@amount,@currency,@rate,@foreign,@due,@date,@doc,@project); SELECT CAST(SCOPE_IDENTITY() AS int) Id", ct,
                    ("@no", line.No), ("@debtor", line.Debtor), ("@bank", line.Bank), ("@customer", input.CustomerId), ("@amount", line.Amount), ("@currency", line.CurrencyId), ("@rate", line.Rate), ("@foreign", line.ForeignAmount), ("@due", line.DueDate.Date), ("@date", input.Date.Date), ("@doc", id), ("@project", input.ProjectId > 0 ? input.ProjectId : null))).Single()["Id"])
            });
            // lines[^1] is the card added in this pass, so its stored id is used for the link.
            await Read("INSERT dbo.CekSenetBordroSatirlari(BordroId,KartId) VALUES(@doc,@card)", ct, ("@doc", id), ("@card", lines[^1].CardId));
        }
        var due = QuickNoteReturnRules.AverageDue(input.Date, lines.Select(Line)).Date; var total = Round(lines.Sum(l => l.Amount));
        // The editing user and time are written on the first save too.
        await Read("UPDATE dbo.CekSenetBordrolari SET Tarih=@date,CariId=@customer,BolumKodu=@department,PlasiyerId=@person,ProjeId=@project,Aciklama=@text,Tutar=@total,OrtalamaVade=@due,GizliBelge=@secret,Islem=@operation,DuzeltenKullaniciAdiSoyadi=@user,DuzeltmeZamani=SYSUTCDATETIME() WHERE Id=@doc", ct,
            ("@date", input.Date.Date), ("@customer", input.CustomerId), ("@department", department), ("@person", input.SalespersonId > 0 ? input.SalespersonId : null), ("@project", input.ProjectId > 0 ? input.ProjectId : null), ("@text", input.Description),
            ("@total", total), ("@due", due), ("@secret", input.Secret), ("@operation", input.Operation), ("@user", context.Bank.UserName), ("@doc", id));
        // Entries credit the customer and giving receipts debit it: one movement a card where the
        // company asks for detail, otherwise one for the total at the average due date.
        var kind = input.Type switch { 1 => 3, 2 => 12, 3 => 4, _ => 13 };
        // Without detail, a single summary line carries the receipt number, average due date and
        // total, with the default currency 1, rate 1 and foreign amount 0.
        foreach (var l in context.DetailedCustomerMovements ? lines : [new(0, no, due, total)])
            await Movement(id, kind, input.CustomerId, input.Date, l.DueDate, giving, l.Amount, l.CurrencyId, l.Rate, l.ForeignAmount, no, input.SalespersonId, input.ProjectId, input.Description, ct);
        // Open runs after the commit and without a transaction, so it returns the receipt exactly
        // as it was stored.
        await transaction.CommitAsync(ct); tx = null;
        return await Open(id, input.Type, 0, ct, 0);
    }
    /// <summary>
    /// Undoes a receipt's cards and movements: its new cards go while nothing has happened to them,
    /// the cards it gave come back to the portfolio. A posted receipt stays.
    /// </summary>
    async Task Release(Dictionary<string, object?> doc, CancellationToken ct)
    {
        var type = Convert.ToInt32(doc["Turu"]); var table = Table(Note(type));
        // A receipt that is posted, or that is a note return, blocks both editing and deleting.
        if (doc["Muhasebelesti"] is true || type == 5) throw new CardRuleException("Muhasebeleşmiş veya iade bordrosu değiştirilemez.", 409);
        // The cards a giving receipt endorsed go back to status 0, with no endorsement and no
        // customer. This has to run while the link rows still exist, because the subquery finds
        // the cards through them.
        if (ChequeOperationMode.Supported(type)) await Read($"UPDATE {table} SET Durumu=0,Ciro=0,CariId=NULL WHERE Id IN(SELECT KartId FROM dbo.CekSenetBordroSatirlari WHERE BordroId=@doc)", ct, ("@doc", doc["Id"]));
        else if ((await Read($"SELECT Id FROM {table} WHERE BordroId=@doc AND Durumu<>0", ct, ("@doc", doc["Id"]))).Count > 0) throw new CardRuleException("Bordronun işlem görmüş kartları var.", 409);
        else await Read($"DELETE FROM {table} WHERE BordroId=@doc", ct, ("@doc", doc["Id"]));
        // Only movements with module 6 for this receipt and company are removed, which is the pair
        // Movement writes.
        await Read("DELETE FROM dbo.CekSenetBordroSatirlari WHERE BordroId=@doc; DELETE FROM dbo.CariHareketleri WHERE HareketModul=6 AND HareketBelgeId=@doc AND SirketKodu=@company", ct, ("@doc", doc["Id"]));
    }
    internal async Task<object> Delete(ChequeReceiptCommand input, CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct); tx = transaction;
        // The access check and Release run inside the serializable transaction, so a failed check
        // rolls everything back.
        await Release(await Document(input.Id, ct), ct);
        // Attachments and the header go last, after Release has emptied the cards, links and
        // movements.
        await Read("DELETE FROM dbo.CekSenetBordroDosyalari WHERE BordroId=@doc; DELETE FROM dbo.CekSenetBordrolari WHERE Id=@doc", ct, ("@doc", input.Id));
        await transaction.CommitAsync(ct); tx = null;
        return new { success = true };
    }
    internal async Task<object> MarkPosted(ChequeReceiptCommand input, CancellationToken ct)
    {
        await Document(input.Id, ct);
        // No transaction is used and the current flag is not checked. Once the flag is set,
        // Release refuses any later edit or delete.
        await Read("UPDATE dbo.CekSenetBordrolari SET Muhasebelesti=1 WHERE Id=@doc", ct, ("@doc", input.Id));
        return new { success = true };
    }
    /// <summary>
    /// Returns the card ids in the order of the link rows, after the access check.
    /// </summary>
    internal async Task<object> PrintCardIds(int id, CancellationToken ct) { await Document(id, ct); return (await Read("SELECT KartId FROM dbo.CekSenetBordroSatirlari WHERE BordroId=@doc ORDER BY Id", ct, ("@doc", id))).Select(r => r["KartId"]).ToList(); }
    internal async Task<object> AttachmentFile(int id, int fileId, CancellationToken ct)
    {
        await Document(id, ct);
        // The file must belong to this receipt, so a file id from another receipt gives 404.
        var file = (await Read("SELECT Adi,Icerik FROM dbo.CekSenetBordroDosyalari WHERE Id=@file AND BordroId=@doc", ct, ("@file", fileId), ("@doc", id))).SingleOrDefault() ?? throw new CardRuleException("Dosya bulunamadı.", 404);
        return new ChequeAttachmentFile((byte[])file["Icerik"]!, Convert.ToString(file["Adi"])!);
    }
    /// <summary>
    /// The receipt and its cards, with its total in words.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(int documentId, bool note, ReportDataCatalog catalog, Func<decimal, string> words, CancellationToken ct)
    {
        var doc = await Document(documentId, ct);
        // The caller's note flag must match the stored type, which decides which card table is
        // read.
        if (Note(Convert.ToInt32(doc["Turu"])) != note) throw new ArgumentException("Rapor türü bordronun türüne uymuyor.");
        // The total in words is added to the header dictionary and appears as the TutarYaziile
        // column of the Bordro table.
        doc["TutarYaziile"] = words(Convert.ToDecimal(doc["Tutar"] ?? 0));
        return new([ReportTables.From("Bordro", [doc]), ReportTables.From("Kartlar", (await Lines(documentId, note, ct)).Select(Describe).ToList())]);
    }

    /// <summary>
    /// Along with the lists for the form, it hands out the scope that QuickReturnSave checks later.
    /// </summary>
    internal async Task<object> QuickReturnCatalog(CancellationToken ct) => new
    {
        scope = Scope, date = DateTime.Today, department = context.Department,
        banks = await Read("SELECT ID,HesapKodu,HesapAdi FROM dbo.BankaHesaplari WHERE SirketKodu=@company ORDER BY HesapKodu", ct),
        salespeople = await Read("SELECT PlasiyerId,Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", ct),
        services = await Read("SELECT Id,Kodu,Adi FROM dbo.Hizmetler WHERE SirketKodu=@company ORDER BY Kodu", ct),
        warehouses = await Read("SELECT Id,Kodu,Adi FROM dbo.Ambarlar WHERE SirketKodu=@company ORDER BY Kodu", ct)
    };
    /// <summary>
    /// The customer's notes that the bank holds, for collection or as collateral.
    /// </summary>
    Task<List<Dictionary<string, object?>>> BankNotes(int bank, int customer, CancellationToken ct, string hint = "") =>
        Read($"SELECT Id,No,BorcluAdi,Vade,Tutar,DovizTuru,DovizKuru,DovizTutari,ProjeId,Durumu FROM dbo.Senetler {hint} WHERE SirketKodu=@company AND Tur=1 AND Durumu IN(1,2) AND BankaHesapId=@bank AND VerenCariId=@customer ORDER BY Vade,Id", ct, ("@bank", bank), ("@customer", customer));
    /// <summary>
    /// A SHA-256 hash over the id, status and amount of each note in query order. Adding or
    /// removing a note, or changing its status or amount, changes the hex string.
    /// </summary>
    static string Version(List<Dictionary<string, object?>> notes) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(notes.Select(n => new[] { n["Id"], n["Durumu"], n["Tutar"] }))));
    /// <summary>
    /// The customer is checked before any note is read.
    /// </summary>
    internal async Task<object> QuickReturnNotes(int bank, int customer, CancellationToken ct) { await Customer(customer, ct); var notes = await BankNotes(bank, customer, ct); return new { notes, version = Version(notes) }; }
    /// <summary>
    /// Takes the chosen notes back from the bank and returns them to the customer: a return receipt,
    /// the customer debited per QuickNoteReturnRules.Postings, and the expense through the callback,
    /// all in one transaction. A request id already saved answers that receipt again.
    /// </summary>
    internal async Task<object> QuickReturnSave(QuickNoteReturn input, CancellationToken ct, Func<SqlTransaction, string, Task> expense)
    {
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        // An expense needs both a service and a positive amount.
        if (input.NoteIds is not { Length: > 0 } || input.Expense && (input.ServiceId <= 0 || input.ExpenseAmount <= 0)) throw new ArgumentException("İade edilecek senetleri ve masraf bilgisini kontrol edin.");
        if (context.SalespersonRequired && input.SalespersonId <= 0) throw new CardRuleException("Bu bordro için Satış Tems(Plasiyer) seçimi zorunludur.", 409);
        await Customer(input.CustomerId, ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct); tx = transaction;
        // When a receipt already carries this request id, it is returned with repeated set to
        // true. The transaction is then disposed without a commit, so nothing is written. An empty
        // Guid skips this lookup.
        if (input.RequestId != Guid.Empty && (await Read("SELECT Id,No FROM dbo.CekSenetBordrolari WHERE SirketKodu=@company AND IstekId=@request", ct, ("@request", input.RequestId))).SingleOrDefault() is { } saved)
            return new { id = saved["Id"], no = saved["No"], repeated = true };
        await CustomerSalespersonAuthority.Demand(connection, transaction, Company, context.AuthorizedSalesperson, input.CustomerId, input.SalespersonId, timeout, ct);
        // The notes are read again under UPDLOCK,HOLDLOCK, so they stay as checked until commit.
        var held = await BankNotes(input.BankId, input.CustomerId, ct, "WITH(UPDLOCK,HOLDLOCK)");
        // Any change since the client's list rejects the return, even for notes that were not
        // chosen.
        if (Version(held) != input.Version) throw new CardRuleException("Senetlerin durumu değişti. Listeyi yenileyin.", 409);
        var notes = held.Where(n => input.NoteIds.Contains(Convert.ToInt32(n["Id"]))).ToList();
        // An id that is not among the customer's bank-held notes makes the counts differ. A
        // repeated id counts once.
        if (notes.Count != input.NoteIds.Distinct().Count()) throw new ArgumentException("Seçilen senet bankada değil.");
        // Returns are numbered as type 5, so they take the SI prefix within the input's
        // department.
        var no = await Number(5, input.Department, ct);
        // The header total is the plain sum of the notes' Tutar, and IstekId stores the request id
        // so a repeat finds this receipt.
        var id = Convert.ToInt32((await Read("INSERT dbo.CekSenetBordrolari(SirketKodu,Turu,No,Tarih,CariId,BolumKodu,PlasiyerId,Tutar,IstekId,EkleyenKullaniciAdiSoyadi,EklemeZamani) VALUES(@company,5,@no,@date,@customer,@department,@person,@total,@request,@user,SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS int) Id", ct,
            ("@no", no), ("@date", input.Date.Date), ("@customer", input.CustomerId), ("@department", input.Department), ("@person", input.SalespersonId > 0 ? input.SalespersonId : null), ("@total", notes.Sum(n => Convert.ToDecimal(n["Tutar"]))), ("@request", input.RequestId == Guid.Empty ? null : input.RequestId), ("@user", context.Bank.UserName))).Single()["Id"]);
        // Each note gets status 8, leaves the bank and is assigned to the customer, and a link row
        // is written for it.
        foreach (var n in notes) await Read("UPDATE dbo.Senetler SET Durumu=8,BankaHesapId=NULL,CariId=@customer WHERE Id=@card; INSERT dbo.CekSenetBordroSatirlari(BordroId,KartId) VALUES(@doc,@card)", ct, ("@card", n["Id"]), ("@customer", input.CustomerId), ("@doc", id));
        var currencies = await Read("SELECT DovizTuru,[MerkezBankasıKodu] Kod,Kur FROM dbo.Dovizturleri", ct);
        // Each note's currency, amounts, due date and project go to Postings, together with the
        // detail flag and the currency codes and rates read above.
        var postings = QuickNoteReturnRules.Postings(input.Date, notes.Select(n => new QuickNoteReturnLine(Convert.ToInt32(n["DovizTuru"] ?? 1), Convert.ToDecimal(n["Tutar"]), Convert.ToDecimal(n["DovizTutari"] ?? 0m), Convert.ToDecimal(n["DovizKuru"] ?? 0m), n["Vade"] as DateTime?, n["ProjeId"] as int?)).ToList(),
            context.DetailedCustomerMovements, currencies.ToDictionary(r => Convert.ToInt32(r["DovizTuru"]), r => Convert.ToString(r["Kod"]) ?? ""), currencies.ToDictionary(r => Convert.ToInt32(r["DovizTuru"]), r => Convert.ToDecimal(r["Kur"] ?? 0m)));
        // Each posting debits the customer with movement kind 14 and an amount rounded to the
        // company scale. A posting without a due date uses the return date.
        foreach (var p in postings) await Movement(id, 14, input.CustomerId, input.Date, p.DueDate ?? input.Date, true, Round(p.Amount), p.CurrencyId, p.Rate, p.ForeignAmount, no, input.SalespersonId, p.ProjectId, "Senet iadesi", ct);
        // The callback gets the open transaction and the receipt number, so an expense failure
        // rolls back the whole return.
        if (input.Expense) await expense(transaction, no);
        await transaction.CommitAsync(ct); tx = null;
        return new { id, no, postings, repeated = false };
    }
}

/// <summary>
/// The expense invoice of a note return: the service charged to the customer, with its customer
/// movement, written inside the caller's transaction.
/// </summary>
internal sealed class InvoiceEditorService(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task NoteReturnExpense(SqlConnection connection, SqlTransaction transaction, QuickNoteReturn input, CancellationToken ct)
    {
        // Every query gets the company, customer, amount, date and salesperson parameters, plus
        // any extras given.
        Task<List<Dictionary<string, object?>>> Run(string sql, params (string, object?)[] args) => SqlRowReader.Read(connection, transaction, sql, settings.CommandTimeoutSeconds, ct, [("@company", menu.SirketNo), ("@customer", input.CustomerId), ("@amount", input.ExpenseAmount), ("@date", input.Date.Date), ("@person", input.SalespersonId > 0 ? input.SalespersonId : null), .. args]);
        // The service must exist in this company, otherwise no invoice is written.
        if ((await Run("SELECT Id FROM dbo.Hizmetler WHERE Id=@service AND SirketKodu=@company", ("@service", input.ServiceId))).Count != 1) throw new ArgumentException("Masraf hizmeti bulunamadı.");
        // The invoice is written with type 29, status 0 and the expense amount as its total. A
        // warehouse of zero or less is stored as NULL.
        var invoice = (await Run("INSERT dbo.Belgeler(SirketKodu,CariId,Turu,Durumu,Tarih,GenelToplam,HizmetId,AmbarId,PlasiyerId,BolumKodu,Aciklama) VALUES(@company,@customer,29,0,@date,@amount,@service,@warehouse,@person,@department,N'Senet iade masrafı'); SELECT CAST(SCOPE_IDENTITY() AS int) Id",
            ("@service", input.ServiceId), ("@warehouse", input.WarehouseId > 0 ? input.WarehouseId : null), ("@department", input.Department))).Single()["Id"];
        // The movement debits the customer under module 3, tied to the new invoice id, with the
        // due date equal to the invoice date.
        await Run("INSERT dbo.CariHareketleri(SirketKodu,CariId,HareketModul,HareketBelgeId,Turu,Tarih,Vade,Borc,Tutar,PlasiyerId,Aciklama) VALUES(@company,@customer,3,@invoice,29,@date,@date,@amount,@amount,@person,N'Senet iade masrafı')", ("@invoice", invoice));
    }
}

/// <summary>
/// The report layouts that report data is prepared for; the renderer is not part of this code.
/// </summary>
internal sealed class ReportDataCatalog;
