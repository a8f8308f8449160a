/*
 * Reads, fingerprints and replaces the salespeople linked to a customer in CariPlasiyerYetkisi.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerSalespersonList
{
    internal static async Task<int[]> Read(SqlConnection c,SqlTransaction? t,string company,int customer,int timeout,CancellationToken ct)
    {
        if(customer<=0)return [];
        // Ordering by PlasiyerId, then Id, keeps the array, and so its Version hash, stable across
        // reads.
        var rows=await SqlRowReader.Read(c,t,"SELECT a.PlasiyerId FROM dbo.CariPlasiyerYetkisi a WITH(HOLDLOCK) JOIN dbo.Cariler c WITH(HOLDLOCK) ON c.CariId=a.CariId WHERE c.SirketKodu=@company AND c.CariId=@customer ORDER BY a.PlasiyerId,a.Id",timeout,ct,("@company",company),("@customer",customer));
        return rows.Select(r=>Convert.ToInt32(r["PlasiyerId"]??0)).ToArray();
    }
    /// <summary>
    /// A hex SHA-256 of the JSON array, so it depends on order: [3,5] and [5,3] give different
    /// versions.
    /// </summary>
    internal static string Version(int[] people)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(people)));
    internal static async Task Save(SqlConnection c,SqlTransaction t,string company,int customer,int primary,int[] people,int timeout,CancellationToken ct)
    {
        // Merges in the primary, drops ids of zero or below and removes duplicates, so people
        // [4,4,0] with primary 7 becomes [4,7].
        var ids=people.Append(primary).Where(id=>id>0).Distinct().ToArray();
        // Every id is checked before anything is deleted, so one unknown id throws with the
        // existing links still in place.
        foreach(var id in ids)
        {
            var rows=await SqlRowReader.Read(c,t,"SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company));
            if(rows.Count!=1)throw new ErpAccessDeniedException();
        }
        // The links are replaced wholesale: a delete, then one insert per id on the same command,
        // which keeps the @customer parameter.
        await using var q=new SqlCommand("DELETE a FROM dbo.CariPlasiyerYetkisi a JOIN dbo.Cariler c ON c.CariId=a.CariId WHERE c.CariId=@customer AND c.SirketKodu=@company",c,t){CommandTimeout=timeout};
        q.Parameters.AddWithValue("@customer",customer);q.Parameters.AddWithValue("@company",company);await q.ExecuteNonQueryAsync(ct);
        q.CommandText="INSERT dbo.CariPlasiyerYetkisi(CariId,PlasiyerId) VALUES(@customer,@person)";
        q.Parameters.Add("@person",System.Data.SqlDbType.Int);
        foreach(var id in ids)
        {
            q.Parameters["@person"].Value=id;await q.ExecuteNonQueryAsync(ct);
        }
    }
}
