/*
 * Reads customer account vouchers for one company, either as a filtered, sorted page with totals
 * and per-month counts or as a single voucher with its detail rows. Both List and Open first call
 * Scope, which adds the company and access-rule predicates and their parameters to the command
 * they are building. List validates the query, adds status, date, grid-filter and search
 * conditions, then runs one batch that stages rows in temporary tables and returns three result
 * sets. Open reads the header and the detail rows inside one serializable transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;
sealed class CustomerVoucherReadStore
{
 /// <summary>
 /// The connection is shared by every command the store builds, context supplies the company and
 /// access rules, and timeout is applied to each command.
 /// </summary>
 SqlConnection connection;BankContext context;int timeout;
 /// <summary>
 /// Columns shared by the list and the header query, including text labels for status and type, the
 /// department name with the lowest ID, and the first customer found by the OUTER APPLY in
 /// FirstCustomer.
 /// </summary>
 const string Projection="h.ID,h.Durumu DurumKodu,h.Muhasebelesti,h.GizliBelge,h.Tarih,h.No,h.Ozelkod,h.BelgeNo,h.Turu,h.Tutar,h.Aciklama,h.GizliAciklama,\r\nh.BolumKodu,h.MakbuzNo,h.MobilBanka,h.EkleyenKullaniciAdiSoyadi,h.EklemeZamani,h.DuzeltenKullaniciAdiSoyadi,h.DuzeltmeZamani,\r\nCASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi,\r\nCASE h.Turu WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devir Fişi' WHEN 91 THEN N'Virman Fişi' END TurAdi,\r\n(SELECT TOP(1) b.Adi FROM dbo.Bolumler b WHERE b.SirketKodu=h.SirketKodu AND b.BolumKodu=h.BolumKodu ORDER BY b.ID) Bolum,\r\nfirstCustomer.Kodu CariKoduIlk,firstCustomer.Adi CariAdiIlk";
 /// <summary>
 /// Takes the customer of each voucher's movement row with the lowest ID among module-2 rows in the
 /// same company, so a voucher with no rows gets nulls.
 /// </summary>
 const string FirstCustomer="OUTER APPLY(SELECT TOP(1) c.Kodu,c.Adi FROM dbo.CariHareketleri a JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=h.SirketKodu WHERE a.HareketModul=2 AND a.HareketBelgeId=h.ID AND a.SirketKodu=h.SirketKodu ORDER BY a.ID) firstCustomer";
 public CustomerVoucherReadStore(SqlConnection connection,BankContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}
 /// <summary>
 /// Rejects bad input before any SQL is built, because Sort is later pasted into the ORDER BY in
 /// brackets and only keys of Fields pass.
 /// </summary>
 internal static void Validate(CustomerVoucherQuery q)
 {
  if(q.Page<1||q.Page>100000||q.PageSize<1||q.PageSize>100||!Fields.ContainsKey(q.Sort)||q.Search?.Length>100||q.Status<0||q.Status>3||q.Period<0||q.Period>3)throw new ArgumentException("Cari hesap fişi sorgusu geçersiz.");
  Allevik.Platform.Application.GridFilters.Parse(q.Filters,Fields);
  var from=q.From?.Date;var to=q.To?.Date;
  // From and To must be given together and in order, and To must be before year 9999, because
  // Range adds a day to it.
  if(q.From.HasValue!=q.To.HasValue||from>to||q.To?.Year>=9999)throw new ArgumentException("Tarih aralığı geçersiz.");
 }
 /// <summary>
 /// Returns a half-open range [from, to); an explicit To is moved to the next midnight so its whole
 /// day is included.
 /// </summary>
 internal static (DateTime?,DateTime?) Range(CustomerVoucherQuery q,DateTime today)
 {
  if(!q.From.HasValue)return Period(q.Period,today);
  return (q.From.Value.Date,q.To.Value.Date.AddDays(1));
 }
 /// <summary>
 /// If today falls mid-month, period 1 gives the first of this month up to the first of next month,
 /// 2 gives today only, 3 gives the previous month, and 0 means no date limit.
 /// </summary>
 internal static (DateTime?,DateTime?) Period(int period,DateTime today)
 {
  var month=new DateTime(today.Year,today.Month,1);
  return period switch
  {
   0=>(null,null),
   1=>(month,month.AddMonths(1)),
   2=>(today.Date,today.Date.AddDays(1)),
   3=>(month.AddMonths(-1),month),
   _=>throw new ArgumentException("Tarih seçimi geçersiz.")
  };
 }
 /// <summary>
 /// Users with unrestricted access are limited only by company, type and department; everyone else
 /// also loses any voucher with a movement row they may not see.
 /// </summary>
 internal static string Scope(SqlCommand command,BankContext context)
 {
  command.Parameters.AddWithValue("@company",context.Company);
  string r="h.SirketKodu=@company AND h.Turu IN(2,6,11,16,85,90,91)";
  r+=CustomerFinancialReader.DepartmentScope(command,context.Access.Unrestricted?null:context.Access.Departments);
  if(context.Access.Unrestricted)return r;
  // With more than 500 codes or hidden types, access is refused rather than building a very long
  // IN list.
  if(context.Access.Codes.Count>500||context.Access.HiddenTypes.Count>500)throw new ErpAccessDeniedException();
  // Each value gets its own numbered parameter; codes A and B become @code0 and @code1.
  var codes=context.Access.Codes.Select((v,i)=>{var n="@code"+i;command.Parameters.AddWithValue(n,v);return n;}).ToArray();
  var types=context.Access.HiddenTypes.Select((v,i)=>{var n="@type"+i;command.Parameters.AddWithValue(n,v);return n;}).ToArray();
  string hidden="c.CariId IS NULL";
  // With no codes granted, any customer that has a non-empty authorization code hides the voucher.
  hidden+=codes.Length==0?" OR NULLIF(c.YetkiKodu,N'') IS NOT NULL":" OR (NULLIF(c.YetkiKodu,N'') IS NOT NULL AND c.YetkiKodu NOT IN("+string.Join(',',codes)+"))";
  if(types.Length!=0)hidden+=" OR COALESCE(c.Turu,0) IN("+string.Join(',',types)+")";
  // A voucher is hidden if any of its movement rows is in another company, has no company, has no
  // matching customer, or matches a hidden rule.
  return r+" AND NOT EXISTS(SELECT 1 FROM dbo.CariHareketleri a LEFT JOIN dbo.Cariler c ON c.CariId=a.CariId AND c.SirketKodu=@company WHERE a.HareketModul=2 AND a.HareketBelgeId=h.ID AND (a.SirketKodu<>@company OR a.SirketKodu IS NULL OR "+hidden+"))";
 }
 internal async Task<Object> List(CustomerVoucherQuery q,CancellationToken ct,Object permissions=null)
 {
  Validate(q);
  using var x=new SqlCommand{Connection=connection,CommandTimeout=timeout};
  var w=Scope(x,context);
  // Status 1 means valid and not yet posted, 2 posted, 3 cancelled, and 0 adds no condition.
  w+=q.Status switch
  {
   1=>" AND COALESCE(h.Muhasebelesti,0)=0 AND h.Durumu=0",
   2=>" AND h.Muhasebelesti=1",
   3=>" AND h.Durumu=1",
   _=>""
  };
  // "Today" for the period presets is taken in Turkey time, not server time.
  var range=Range(q,TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time"));
  var dates="";
  if(range.Item1.HasValue)
  {
   dates=" AND Tarih>=@from AND Tarih<@to";
   x.Parameters.AddWithValue("@from",range.Item1);
   x.Parameters.AddWithValue("@to",range.Item2);
  }
  var filter=GridSqlFilters.Build(q.Filters,x,Fields);
  if(!string.IsNullOrWhiteSpace(q.Search))
  {
   x.Parameters.AddWithValue("@search",q.Search.Trim());
   // Search matches a substring in any Fields column, converted to text, with nulls treated as
   // empty.
   filter+=" AND ("+string.Join(" OR ",Fields.Keys.Select(f=>"CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),["+f+"]),N''))>0"))+")";
  }
  // Every sort other than ID adds ID as a tiebreaker, so rows with equal sort values keep a stable
  // order across pages.
  var order="["+q.Sort+"] "+(q.Descending?"DESC":"ASC")+(q.Sort=="ID"?"":",ID");
  // Page 3 with size 20 skips 40 rows.
  x.Parameters.AddWithValue("@skip",(q.Page-1)*q.PageSize);
  x.Parameters.AddWithValue("@take",q.PageSize);
  // The month counts read #base with the grid filter but without the date range, so they cover all
  // periods. The count and sum cover the whole filtered set, not just the page.
  x.CommandText=$"SELECT {Projection} INTO #base FROM dbo.CariHareketFisleri h {FirstCustomer} WHERE {w}; SELECT * INTO #filtered FROM #base WHERE {filter}{dates}; SELECT COUNT(*),COALESCE(SUM(Tutar),0) FROM #filtered; SELECT * FROM #filtered ORDER BY {order} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY; SELECT YEAR(Tarih),MONTH(Tarih),COUNT(*) FROM #base WHERE {filter} GROUP BY YEAR(Tarih),MONTH(Tarih);";
  using var r=await x.ExecuteReaderAsync(ct);
  await r.ReadAsync(ct);
  int total=r.GetInt32(0);
  decimal amount=Convert.ToDecimal(r.GetValue(1));
  await r.NextResultAsync(ct);
  var items=new List<Dictionary<string,Object>>();
  while(await r.ReadAsync(ct))items.Add(Row(r));
  await r.NextResultAsync(ct);
  var periodCounts=new List<Object>();
  while(await r.ReadAsync(ct))
  {
   // Rows with a null Tarih group under a null year and are skipped.
   if(!r.IsDBNull(0))periodCounts.Add(new CustomerVoucherPeriodCount<int,int,int>(r.GetInt32(0),r.GetInt32(1),r.GetInt32(2)));
  }
  return new CustomerVoucherPage<List<Dictionary<string,Object>>,int,decimal,List<Object>,bool,Object,string>(items,total,amount,periodCounts,false,permissions,"Cari hesap fişleri · Kayıt ve mali işlemler şirket/kullanıcı yetkileri ile denetlenir.");
 }
 internal async Task<Object> Open(int id,CancellationToken ct)
 {
  // The serializable transaction keeps the header and detail rows consistent with each other while
  // both are read.
  using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  using var x=new SqlCommand{Connection=connection,Transaction=transaction,CommandTimeout=timeout};
  var w=Scope(x,context);
  x.Parameters.AddWithValue("@id",id);
  x.CommandText=$"SELECT {Projection},h.Durumu,h.PlasiyerId,h.MuhasebeFisId,(SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu) PlasiyerAdi FROM dbo.CariHareketFisleri h {FirstCustomer} WHERE h.ID=@id AND {w}";
  Dictionary<string,Object> header;
  using(var r=await x.ExecuteReaderAsync(ct))
  {
   // A voucher that does not exist and one outside the user's scope both raise the same
   // access-denied error.
   if(!await r.ReadAsync(ct))throw new ErpAccessDeniedException();
   header=Row(r);
  }
  // Reuses the command and its @company and @id parameters. For foreign-currency lines other than
  // type 85, with a positive rate, the currency debit and credit are the local amounts divided by
  // the rate.
  x.CommandText="SELECT d.ID,c.Kodu,c.Adi,d.CariId,d.Borc,d.Alacak,d.Tutar,d.Aciklama,d.PosId,p.Adi PosAdi,d.PosOnayKodu,\r\n    d.KrediKartId,k.KartAdi,d.KrediKartHarcamaId,d.PlasiyerId,s.Adi PlasiyerAdi,d.ProjeId,j.Kodu ProjeKodu,j.Adi ProjeAdi,\r\n    d.DovizTuru,dv.[MerkezBankasıKodu] DovizTuruYazi,d.DovizKuru,d.DovizTutar,d.Vade,\r\n    DATEDIFF(day,CONVERT(date,d.Tarih),CONVERT(date,d.Vade)) VadeGunu,d.BelgeNo,\r\n    d.IslemFisiMuhasebeHesapId,m.Kod MuhasebeKodu,m.Adi MuhasebeAdi,\r\n    CASE WHEN d.DovizTuru>1 AND d.Turu<>85 AND d.DovizKuru>0 THEN d.Borc/d.DovizKuru ELSE d.Borc END DovizBorc,\r\n    CASE WHEN d.DovizTuru>1 AND d.Turu<>85 AND d.DovizKuru>0 THEN d.Alacak/d.DovizKuru ELSE d.Alacak END DovizAlacak\r\nFROM dbo.CariHareketleri d\r\nLEFT JOIN dbo.Cariler c ON c.CariId=d.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.VisaPoslar p ON p.PosId=d.PosId AND p.SirketKodu=@company\r\nLEFT JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=d.PlasiyerId AND s.SirketKodu=@company\r\nLEFT JOIN dbo.ProjeKodlari j ON j.Id=d.ProjeId AND j.SirketKodu=@company\r\nLEFT JOIN dbo.Dovizturleri dv ON dv.DovizTuru=d.DovizTuru\r\nLEFT JOIN dbo.MuhasebeHesapPlani m ON m.Id=d.IslemFisiMuhasebeHesapId AND m.SirketKodu=@company\r\nWHERE d.HareketModul=2 AND d.HareketBelgeId=@id AND d.SirketKodu=@company ORDER BY d.ID";
  var details=new List<Dictionary<string,Object>>();
  using(var r=await x.ExecuteReaderAsync(ct))
  {
   while(await r.ReadAsync(ct))
   {
    // Reading stops with a 409 error once a voucher has more than 5,000 detail rows.
    if(details.Count>=5000)throw new Allevik.Platform.Application.CardRuleException("Fiş 5.000 satır inceleme sınırını aşıyor.",409,null);
    details.Add(Row(r));
   }
  }
  await transaction.CommitAsync(ct);
  return new CustomerVoucherDocument<Dictionary<string,Object>,List<Dictionary<string,Object>>,bool>(header,details,true);
 }
 /// <summary>
 /// Maps each column name to its value, with DBNull turned into null. A later column with the same
 /// name would overwrite an earlier one.
 /// </summary>
 static Dictionary<string,Object> Row(SqlDataReader r)
 {
  var d=new Dictionary<string,Object>();
  for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);
  return d;
 }
/// <summary>
/// Maps each listable column to its filter kind. The keys are the allowed sort columns, the columns
/// GridFilters accepts, and the columns the search checks.
/// </summary>
internal static readonly IReadOnlyDictionary<string,string>Fields=new Dictionary<string,string>{["ID"]="number",["DurumKodu"]="number",["Muhasebelesti"]="text",["GizliBelge"]="text",["Tarih"]="text",["No"]="text",["Ozelkod"]="text",["BelgeNo"]="text",["TurAdi"]="text",["Turu"]="number",["Tutar"]="number",["Aciklama"]="text",["GizliAciklama"]="text",["DurumuYazi"]="text",["Bolum"]="text",["BolumKodu"]="text",["MakbuzNo"]="text",["MobilBanka"]="text",["CariKoduIlk"]="text",["CariAdiIlk"]="text",["EkleyenKullaniciAdiSoyadi"]="text",["EklemeZamani"]="text",["DuzeltenKullaniciAdiSoyadi"]="text",["DuzeltmeZamani"]="text"};
}
