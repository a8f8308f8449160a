/*
 * Loads one customer account movement as a single-row report table and fills its three
 * amount-in-words fields. Read runs the movement query filtered by both id and company, derives
 * column metadata from the reader schema through XmlType, requires exactly one row, and appends
 * three empty string columns. AmountWords then overwrites those placeholders on the same table,
 * using an ErpAmountWords built from configuration.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerReceiptReader
{
    /// <summary>
    /// Takes the table's only row, since Single throws on zero or several rows. A null Tutar or
    /// DovizTutar is treated as 0, so a row without amounts still gets words for zero.
    /// </summary>
    internal static void AmountWords(ReportDataTable table, IConfiguration configuration)
    {
        var row = table.Rows.Single();
        var words = new ErpAmountWords(configuration);
        var total = Convert.ToDecimal(row.GetValueOrDefault("Tutar") ?? 0);
        var foreignTotal = Convert.ToDecimal(row.GetValueOrDefault("DovizTutar") ?? 0);
        var currency = Convert.ToString(row.GetValueOrDefault("DovizTuruYazi")) ?? "";
        row["TutarYaziile"] = words.Turkish(total);
        row["TutarYaziileDoviz"] = words.Foreign(foreignTotal, currency);
        // Built by concatenation: the first invoked routine's text, a space, the currency code,
        // the second routine's text with no separator before it, and a fixed " Cnt" suffix.
        row["TutarYaziileDovizTurkce"] = words.Invoke("YaziyaCevirYeniVirguldenOnce", foreignTotal)
            + " " + currency + words.Invoke("YaziyaCevirYeniVirguldenSonra", foreignTotal) + " Cnt";
    }

    internal static async Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction? transaction, string company, int id, int timeout, CancellationToken ct)
    {
        // The LEFT JOINs keep the movement even when no customer, salesperson or currency row
        // matches, and each joined text is COALESCEd to an empty string. BNakit and BKart are bit
        // flags for Turu 1 and 2. The CASE labels are empty for unlisted codes.
        const string sql = """
            SELECT h.*,COALESCE(p.Kodu,N'') PKodu,COALESCE(p.Adi,N'') PAdi,COALESCE(c.Kodu,N'') CKodu,COALESCE(c.Adi,N'') CAdi,
            COALESCE(c.Adres,N'') CAdres,COALESCE(c.Ilce,N'') CIlce,COALESCE(c.Il,N'') CariIl,COALESCE(c.VergiDaire,N'') CVergiDairesi,COALESCE(c.VergiNo,N'') CVergiNo,
            COALESCE(d.[MerkezBankasıKodu],N'') DovizTuruYazi,
            CAST(CASE WHEN h.Turu=1 THEN 1 ELSE 0 END AS bit) BNakit,CAST(CASE WHEN h.Turu=2 THEN 1 ELSE 0 END AS bit) BKart,CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 3 THEN N'Çek Tahsilat Bordrosu' WHEN 4 THEN N'Senet Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 13 THEN N'Senet İle Ödeme' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' ELSE N'' END TuruSozel,CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' ELSE N'' END HareketModulSozel FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.ID=@id AND h.SirketKodu=@company
            """;
        await using var q = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", company);
        await using var reader = await q.ExecuteReaderAsync(ct);
        // Column types come from the provider's field types, mapped through XmlType. They are read
        // before any row, so the columns exist even when no row comes back.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), XmlType(reader.GetFieldType(i)))).ToList();
        var rows = new List<Dictionary<string, object?>>();
        // Database nulls are stored as C# null rather than DBNull, which is what the ?? fallbacks
        // in AmountWords depend on.
        while (await reader.ReadAsync(ct)) { var row = new Dictionary<string, object?>(); for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(row); }
        // No matching movement in this company and more than one match both end in the same
        // access-denied exception.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // Adds the three amount-in-words columns with empty values, so the schema already holds
        // them when AmountWords writes their text.
        foreach (var name in new[] { "TutarYaziile", "TutarYaziileDoviz", "TutarYaziileDovizTurkce" }) { columns.Add(new ReportDataColumn(name, "string")); rows[0][name] = ""; }
        return new ReportDataTable("Table1", columns, rows);
    }
    /// <summary>
    /// Maps a CLR type to an XML Schema type name. For example, DateTime becomes "dateTime" and
    /// byte[] becomes "base64Binary", while any unlisted type, such as Guid, falls back to
    /// "string".
    /// </summary>
    internal static string XmlType(Type t) => t == typeof(decimal) ? "decimal" : t == typeof(int) ? "int" : t == typeof(short) ? "short" : t == typeof(long) ? "long" : t == typeof(DateTime) ? "dateTime" : t == typeof(bool) ? "boolean" : t == typeof(byte[]) ? "base64Binary" : t == typeof(double) ? "double" : t == typeof(float) ? "float" : "string";
}
