/*
 * Enforces an optional company rule that customer operations need an authorised salesperson.
 * Enabled reads the setting, Invoice and Dispatch classify type codes, and Demand checks the
 * customer and salesperson pair in the database.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerSalespersonAuthority
{
    internal const string Setting="CariHesapIslemlerindeSadeceYetkiliTemsilciKullanilsin";
    /// <summary>
    /// Only a stored boolean true enables the rule; a missing key, null or any non-bool value
    /// leaves it off.
    /// </summary>
    internal static bool Enabled(IReadOnlyDictionary<string,object?> company)=>company.GetValueOrDefault(Setting) is bool on && on;
    internal static bool Invoice(int type)=>!(type is 1 or 2 or 6 or 9);
    internal static bool Dispatch(int type)=>type is 12 or 13 or 15 or 17 or 18 or 19;
    internal static async Task Demand(SqlConnection c,SqlTransaction t,string company,bool enabled,int customer,int salesperson,int timeout,CancellationToken ct)
    {
        if(!enabled||customer<=0)return;
        if(salesperson<=0)throw new CardRuleException("Bu cari hesap için Satış Tems(Plasiyer) yetkisi yok. İşlem durduruldu.",409);
        // The salesperson must exist in the customer's company and be its primary PlasiyerId or be
        // listed in CariPlasiyerYetkisi. HOLDLOCK keeps the rows read locked until the transaction
        // ends.
        const string sql="SELECT c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) JOIN dbo.Plasiyer p WITH(HOLDLOCK) ON p.PlasiyerId=@person AND p.SirketKodu=c.SirketKodu WHERE c.CariId=@customer AND c.SirketKodu=@company AND (c.PlasiyerId=@person OR EXISTS(SELECT 1 FROM dbo.CariPlasiyerYetkisi a WITH(HOLDLOCK) WHERE a.CariId=c.CariId AND a.PlasiyerId=@person))";
        var rows=await SqlRowReader.Read(c,t,sql,timeout,ct,("@company",company),("@customer",customer),("@person",salesperson));
        if(rows.Count!=1)throw new CardRuleException("Bu cari hesap için Satış Tems(Plasiyer) yetkisi yok. İşlem durduruldu.",409);
    }
}
