/*
 * Builds a T-SQL expression that returns a readable description for each cash movement row aliased
 * h. When the stored text is blank or only repeats the movement's type name, the expression adds a
 * detail line drawn from a related table. Every related lookup is filtered by the context's
 * department and authority lists, which are bound as parameters on the given command. The command
 * must run the returned text and must already carry @company.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
// Amaç: kasa hareket açıklamasında türüne özel bölüm ve ilişkili dizileri bırakan eski kaydı SQL tarafında açıklayıcı biçime dönüştürür.
// Bağımlılıklar: kasa belge kuralları, authority kapsamları ve mevcut SQL parametreleri.
namespace Allevik.Platform.Server;
internal static class CashDescriptionSql
{
    internal static string Build(SqlCommand command, CashWriteContext context, string counterId)
    {
        // Returns "1=1" for admins without adding parameters. Otherwise it binds each value as
        // @description{prefix}{index}. For Codes ["A","B"], prefix "Cash" and empty true, the
        // result is "(k.YetkiKodu IS NULL OR k.YetkiKodu=N'' OR k.YetkiKodu IN
        // (@descriptionCash0,@descriptionCash1))". An empty list yields "1=0", so only blank
        // fields, or nothing at all, match.
        string ScopeFilter(string field, IReadOnlyList<string> values, string prefix, bool empty)
        {
            if (context.Admin) return "1=1";
            if (values.Count > 500) throw new ErpAccessDeniedException();
            string[] tokens = values.Select((value, index) =>
            {
                string name = "@description" + prefix + index;
                command.Parameters.AddWithValue(name, value);
                return name;
            }).ToArray();
            string clause = tokens.Length == 0 ? "1=0" : field + " IN (" + string.Join(',', tokens) + ")";
            return "(" + (empty ? field + " IS NULL OR " + field + "=N'' OR " : "") + clause + ")";
        }
        string banknote = ScopeFilter("b.BolumKodu", context.Departments, "Bank", false);
        // Codes is bound twice, but the distinct prefixes keep the parameter names apart.
        string cardAccount = ScopeFilter("cc.YetkiKodu", context.Codes, "Card", true);
        string expectedCounterAccount = ScopeFilter("k.YetkiKodu", context.Codes, "Cash", true);
        // Doubling single quotes keeps each type name a valid N'' literal inside the generated
        // CASE.
        string falsePrefixes = string.Join(' ', CashDocumentRules.Types.Select(type =>
            $"WHEN {type} THEN N'{CashRules.TypeName(type).Replace("'", "''")}'"));
        // Types missing from CashDocumentRules.Types fall to ELSE and get an empty prefix.
        string prefixCase = "CASE h.Turu " + falsePrefixes + " ELSE N'' END";
        string smartDetail = $@"CASE
WHEN h.Turu IN(70,71) THEN (SELECT CONCAT(b.HesapKodu,N' / ',b.HesapAdi) FROM dbo.BankaHesaplari b WHERE b.ID=h.BankaHesapId AND b.SirketKodu=@company AND {banknote})
WHEN h.Turu=72 THEN (SELECT CONCAT(cc.KartAdi,N' · ',b.HesapKodu,N' / ',b.HesapAdi) FROM dbo.KrediKartlari cc JOIN dbo.BankaHesaplari b ON b.ID=cc.BankaHesapId AND b.SirketKodu=@company WHERE cc.Id=h.KrediKartId AND cc.SirketKodu=@company AND {cardAccount} AND {banknote})
WHEN h.Turu IN(30,31) THEN (SELECT CONCAT(N'Çek No: ',s.No,N' · Borçlu: ',s.BorcluAdi) FROM dbo.Cekler s WHERE s.Id=h.CekSenId AND s.SirketKodu=@company)
WHEN h.Turu IN(32,34,35) THEN (SELECT CONCAT(N'Senet No: ',s.No,N' · Borçlu: ',s.BorcluAdi) FROM dbo.Senetler s WHERE s.Id=h.CekSenId AND s.SirketKodu=@company)
WHEN h.Turu=91 THEN (SELECT CONCAT(N'Karşı Kasa: ',k.KasaKodu,N' / ',k.Adi) FROM dbo.KasaKartlari k WHERE k.ID={counterId} AND k.SirketKodu=@company AND {expectedCounterAccount})
WHEN h.Turu=80 THEN (SELECT CONCAT(a.Kod,N' / ',a.Adi) FROM dbo.MuhasebeHesapPlani a WHERE a.Id=h.IslemFisiMuhasebeHesapId AND a.SirketKodu=@company)
END";
        // With type name "X" and detail "K1 / Main", the result is "X · K1 / Main". A NULL detail
        // makes N' · '+NULL NULL, so COALESCE leaves just "X". A detail also comes back NULL when
        // a scope filter rejects the row or the type has no WHEN.
        return $"CASE WHEN NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(max),h.Aciklama))),N'') IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(max),h.Aciklama)))={prefixCase} THEN CONCAT({prefixCase},COALESCE(N' · '+NULLIF(({smartDetail}),N''),N'')) ELSE CONVERT(nvarchar(max),h.Aciklama) END";
    }
}
