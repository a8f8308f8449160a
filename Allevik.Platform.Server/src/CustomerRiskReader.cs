/*
 * Computes customer risk amounts from account movements, checks, notes, unbilled dispatches,
 * orders, collateral and bank DBS data for one company and customer. PlannedPaymentRisk and
 * OrderControl each return a single total from one query. Read passes the raw amounts from
 * Breakdown to CustomerMapRules.Risk. Every query goes through SqlRowReader with company and
 * customer as parameters and takes a single result row.
 */
using System.Linq;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerRiskReader
{
    /// <summary>
    /// Returns debit minus credit plus open checks, notes and unbilled dispatches. With foreign
    /// set, every term switches to foreign-currency columns, and debit and credit then sum
    /// DovizTutar only on rows whose Borc or Alacak is positive. Example: debit 1000, credit 400,
    /// checks 200, notes 0 and dispatches 50 give 1000 - 400 + 200 + 0 + 50 = 850.
    /// </summary>
    internal static async Task<decimal> PlannedPaymentRisk(SqlConnection c, SqlTransaction? t, string company, int customer, int timeout, CancellationToken ct, bool foreign = false)
    {
        var debit = foreign ? "CASE WHEN Borc>0 THEN ISNULL(DovizTutar,0) ELSE 0 END" : "Borc";
        var credit = foreign ? "CASE WHEN Alacak>0 THEN ISNULL(DovizTutar,0) ELSE 0 END" : "Alacak";
        var amount = foreign ? "DovizTutari" : "Tutar";
        var documentAmount = foreign ? "DovizGenelToplam" : "GenelToplam";
        // Only one of two fixed column expressions is interpolated into the SQL, and company and
        // customer still go in as parameters. Checks and notes here count only Tur=1 rows with the
        // listed Durumu codes.
        var row = (await SqlRowReader.Read(c, t, $"""
            SELECT (SELECT COALESCE(SUM({debit}),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) debit,
            (SELECT COALESCE(SUM({credit}),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) credit,
            (SELECT COALESCE(SUM({amount}),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5)) checks,
            (SELECT COALESCE(SUM({amount}),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5,6,7)) notes,
            (SELECT COALESCE(SUM({documentAmount}),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND ISNULL(FaturaId,0)=0 AND Turu IN(16,17,18)) dispatches
            """, timeout, ct, ("@company", company), ("@id", customer))).Single();
        return Convert.ToDecimal(row["debit"]) - Convert.ToDecimal(row["credit"]) + Convert.ToDecimal(row["checks"]) + Convert.ToDecimal(row["notes"]) + Convert.ToDecimal(row["dispatches"]);
    }
    /// <summary>
    /// Gives the same local-currency total as PlannedPaymentRisk without foreign, plus the
    /// GenelToplam of Siparisler rows with GerceklesmeDurumu=0 and Turu=2. It is all added inside
    /// SQL into the single risk column.
    /// </summary>
    internal static async Task<decimal> OrderControl(SqlConnection c, SqlTransaction? t, string company, int customer, int timeout, CancellationToken ct)
    {
        const string sql = "SELECT (SELECT COALESCE(SUM(Borc),0)-COALESCE(SUM(Alacak),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id)\r\n+(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5))\r\n+(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5,6,7))\r\n+(SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND ISNULL(FaturaId,0)=0 AND Turu IN(16,17,18))\r\n+(SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND GerceklesmeDurumu=0 AND Turu=2) risk";
        var row = (await SqlRowReader.Read(c, t, sql, timeout, ct, ("@company", company), ("@id", customer))).Single();
        return Convert.ToDecimal(row["risk"]);
    }
    internal static async Task<Dictionary<string, decimal>> Read(SqlConnection connection, SqlTransaction? tx, string company, int customer, int timeout, CancellationToken ct)
    {
        var r = await Breakdown(connection, tx, company, customer, timeout, ct);
        // Convert.ToDecimal turns null into 0, so a missing Cariler row, whose riskLimit subquery
        // yields NULL, counts as a zero limit.
        decimal Amount(string k) => Convert.ToDecimal(r[k]);
        // The argument order must match the parameters of CustomerMapRules.Risk. movementCount,
        // analysisAccount, checkCiro, noteCiro and turnover from Breakdown are not passed on.
        return CustomerMapRules.Risk(Amount("account"), Amount("checks"), Amount("notes"), Amount("dispatches"), Amount("orders"), Amount("received"), Amount("given"), Amount("riskLimit"), Amount("dbsLimit"), Amount("dbsOpen"));
    }

    internal static async Task<Dictionary<string, object?>> Breakdown(SqlConnection connection, SqlTransaction? tx, string company, int customer, int timeout, CancellationToken ct, DateTime? today = null)
    {
        // Unlike PlannedPaymentRisk, checks and notes are signed here: Tur=1 amounts add and any
        // other Tur subtracts, so 300 of Tur=1 and 100 of another Tur net to 200. analysisAccount
        // has no COALESCE and stays NULL for a customer without movements, while account is then
        // 0. Collateral counts only when its Baslangic to Bitis range includes @today, or the
        // server date when @today is NULL.
        const string sql = """
            SELECT
             (SELECT COUNT(*) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) movementCount,
             (SELECT SUM(Borc)-SUM(Alacak) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) analysisAccount,
             (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5) AND Ciro=1) checkCiro,
             (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7) AND Ciro=1) noteCiro,
             (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Belgeler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND Turu IN(7,8,9)) turnover,
             (SELECT COALESCE(SUM(Borc),0)-COALESCE(SUM(Alacak),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) account,
             (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5)) checks,
             (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7)) notes,
             (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND COALESCE(FaturaId,0)=0 AND Turu IN(16,17,18)) dispatches,
             (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND GerceklesmeDurumu=0 AND Turu=2) orders,
             (SELECT COALESCE(SUM(Tutar),0) FROM dbo.Teminatlar WHERE SirketKodu=@company AND VerenCariId=@id AND TeminatSekli=1 AND Durumu=1 AND Baslangic<=COALESCE(@today,CONVERT(date,GETDATE())) AND Bitis>=COALESCE(@today,CONVERT(date,GETDATE()))) received,
             (SELECT COALESCE(SUM(Tutar),0) FROM dbo.Teminatlar WHERE SirketKodu=@company AND VerilenCariId=@id AND TeminatSekli=2 AND Durumu=1 AND Baslangic<=COALESCE(@today,CONVERT(date,GETDATE())) AND Bitis>=COALESCE(@today,CONVERT(date,GETDATE()))) given,
             (SELECT COALESCE(Risklimit,0) FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) riskLimit,
             (SELECT COALESCE(SUM(LimitTutari),0) FROM dbo.BankaDbsTanimlari WHERE SirketKodu=@company AND CariId=@id AND Aktif=1) dbsLimit,
             (SELECT COALESCE(SUM(DovizTutar),0) FROM dbo.BankaDbsKayitlari WHERE SirketKodu=@company AND CariId=@id AND (Kapandi<>1 OR Kapandi IS NULL)) dbsOpen
            """;
        // The outer SELECT has no FROM, so it returns one row and Single succeeds even for an
        // unknown customer.
        var rows = await SqlRowReader.Read(connection, tx, sql, timeout, ct, ("@company", company), ("@id", customer), ("@today", today));
        return rows.Single();
    }
}
