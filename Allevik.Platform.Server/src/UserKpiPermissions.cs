/*
 * Keeps a user's home-screen KPI widget settings in two places. The fifteen widgets that have
 * their own columns store a flag and an order on the Kullanicilar row. All twenty-eight widgets
 * are also stored in a JSON object in KullaniciKpiEkranAyar. Fallback works out a widget's enabled
 * state and order from the Kullanicilar row, and some extras borrow another widget's columns. Save
 * merges the submitted values into the stored JSON and then writes the columns, the column count
 * and the JSON, all in the caller's transaction.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using System.Linq;
namespace Allevik.Platform.Server;
// KPI/widget yetkileri kullanici formuna dahil, tek veritabani islemi ve eski ayarlari koruyan dar JSON kurali.
using Dictionary=System.Collections.Generic.Dictionary<string,object>;
using JsonObject=System.Text.Json.Nodes.JsonObject;
using List=System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>;
using Task=System.Threading.Tasks.Task;
/// <summary>
/// Sira is kept as text and parsed with Order, so a blank or non-numeric value falls back to the
/// field's default order instead of failing.
/// </summary>
sealed record UserKpiValue(bool Aktif,string Sira);
sealed record UserKpiSave(int Id,string Scope,string Version,Dictionary<string,UserKpiValue>? Widgets,bool HideHome,string Columns)
{
    /// <summary>
    /// A record's default ToString lists every member, including the widget dictionary, so this
    /// override keeps those values out of logs.
    /// </summary>
    public override string ToString()=>"UserKpiSave (values hidden)";
}
static class UserKpiPermissions
{
    /// <summary>
    /// Save writes the fifteen entries with column names to Kullanicilar. The thirteen entries with
    /// null columns and a true last argument live only in the JSON. Merge requires the submitted
    /// widgets to match this table exactly, so adding an entry rejects forms built from the old
    /// list.
    /// </summary>
    internal static readonly UserKpiField[] Fields={
        new("SikkullanilanlarDikeyYeni","Sık Kullanılanlar","Yeni2025AnaMenuSikKullanilanAktif","Yeni2025AnaMenuSikKullanilanSira",1),
        new("KullaniciAkisYeni","Kullanıcı Akışı","Yeni2025AnaMenuLogAkisAktif","Yeni2025AnaMenuLogAkisSira",2),
        new("DurumGostergesiYeni","Durum Göstergesi","Yeni2025AnaMenuDurumGostergeAktif","Yeni2025AnaMenuDurumGostergeSira",2),
        new("SatisRaporuAylikYeni","Satış Raporu","Yeni2025AnaMenuSatisGostergeAktif","Yeni2025AnaMenuSatisGostergeSira",2),
        new("AlimRaporuAylikYeni","Alım Raporu","Yeni2025AnaMenuAlimGostergeAktif","Yeni2025AnaMenuAlimGostergeSira",2),
        new("FinansalHaberlerYeni","Finansal Haberler","Yeni2025AnaMenuFinansalHaberAktif","Yeni2025AnaMenuFinansalHaberSira",2),
        new("TemsilciSatislariYeni","Satış Tems(Plasiyer) Ciroları","Yeni2025AnaMenuTemsilciRaporuAktif","Yeni2025AnaMenuTemsilciRaporSira",2),
        new("Top10Yeni2","Top 10 Malzeme","Yeni2025AnaMenuTop10MalzemeAktif","Yeni2025AnaMenuTop10MalzemeSira",2),
        new("Top10Yeni1","Top 10 Cari","Yeni2025AnaMenuTop10CariAktif","Yeni2025AnaMenuTop10CariSira",2),
        new("KategoriBazindaSatislarYeni","Kategori Bazında Satış / Alış","Yeni2025AnaMenuKategoriPay","Yeni2025AnaMenuKategoriSira",2),
        new("SatisAlimTahsilatOdemeDenge","Satış / Tahsilat Dengesi","Yeni2025AnaMenuSatisAlimDengeAktif","Yeni2025AnaMenuSatisAlimSira",2),
        new("TahsilatTuruneGorePaylar","Tahsilat Türleri","Yeni2025AnaMenuTahsilatTuruAktif","Yeni2025AnaMenuTahsilatTuruSira",2),
        new("DashboardRaporKisayollari","Dashboard Raporlar","Yeni2025AnaMenuDashboardAktif","Yeni2025AnaMenuDashboardSira",2),
        new("GelenEfaturalarBilgisi","Gelen E-Faturalar","Yeni2025AnaMenuGelenEfaturaBilgisiYetkisi","Yeni2025AnaMenuGelenEfaturaBilgisiSira",2),
        new("SonKullanilanlarDikeyYeni","Son Kullanılanlar","Yeni2025AnaMenuSonKullanilanYetkisi","Yeni2025AnaMenuSonKullanilanSira",1),
        new("SiparisKarsilamaAylikYeni","Sipariş / Karşılama",null,null,1,true),
        new("GostergelerYeni","Göstergeler",null,null,1,true),
        new("BorsaVerileri","Borsa Verileri",null,null,1,true),
        new("KdvDurumu","KDV Durumu",null,null,1,true),
        new("HatirlatmaKpiYeni","Hatırlatıcı KPI",null,null,1,true),
        new("HatirlatmaListeYeni","Hatırlatıcılar",null,null,1,true),
        new("CariYaslandirmaKpiYeni","Cari Yaşlandırma",null,null,1,true),
        new("BrutKarKpiYeni","Brüt Kâr / Marj",null,null,1,true),
        new("StokDurumuKpiYeni","Stok Durumu",null,null,1,true),
        new("SatisTemsilcisiKpiYeni","Satış Tems(Plasiyer)",null,null,1,true),
        new("UretilenMalzemelerKpiYeni","Üretilen Malzemeler",null,null,1,true),
        new("BekleyenSiparisMalzemeKpiYeni","Bekleyen Sipariş Malzeme",null,null,1,true),
        new("YeniGirenStoklarKpiYeni","Yeni Giren Stoklar",null,null,1,true)};
    // Eski KPI/global kok setlerinin ayrimi Kullanicilar satirinda korunur.
    internal static(bool,int)Fallback(UserKpiField f,Dictionary row)
    {
        // Extras mapped here reuse another widget's columns and add extra to the order, while
        // every other field uses its own columns with no shift. Example: BorsaVerileri reads
        // FinansalHaberSira, so a stored 3 gives order 4, and a missing value gives 9+1=10.
        var(flag,order,defaultOrder,extra)=f.Tag switch {"SiparisKarsilamaAylikYeni"=>(null,"Yeni2025AnaMenuSatisGostergeSira",1,1),"GostergelerYeni"=>("Yeni2025AnaMenuTahsilatTuruAktif","Yeni2025AnaMenuTahsilatTuruSira",4,1),"BorsaVerileri"=>("Yeni2025AnaMenuFinansalHaberAktif","Yeni2025AnaMenuFinansalHaberSira",9,1),"KdvDurumu"=>("Yeni2025AnaMenuGelenEfaturaBilgisiYetkisi","Yeni2025AnaMenuGelenEfaturaBilgisiSira",10,1),"SatisTemsilcisiKpiYeni"=>("Yeni2025AnaMenuTemsilciRaporuAktif","Yeni2025AnaMenuTemsilciRaporSira",5,0),"BekleyenSiparisMalzemeKpiYeni"=>("Yeni2025AnaMenuSatisGostergeAktif","Yeni2025AnaMenuSatisGostergeSira",1,2),_=>(f.Flag,f.Order,f.DefaultOrder,0)};
        // Extras with no borrowed order column always come back disabled with a fixed order; for
        // example, BrutKarKpiYeni gives (false, 4).
        if(f.Extra&&order is null)return(false,f.Tag switch{"HatirlatmaKpiYeni"=>0,"HatirlatmaListeYeni"=>1,"CariYaslandirmaKpiYeni"=>2,"BrutKarKpiYeni"=>4,"StokDurumuKpiYeni"=>8,"UretilenMalzemelerKpiYeni"=>9,"YeniGirenStoklarKpiYeni"=>10,_=>f.DefaultOrder});
        // A widget is enabled only when it has a flag column and the row holds a boolean true
        // there; a missing key or any other value reads as disabled.
        return(flag is not null&&row.GetValueOrDefault(flag)is bool enabled&&enabled,(order is null?defaultOrder:Convert.ToInt32(row.GetValueOrDefault(order)??defaultOrder))+extra);
    }
    // Ham metin ayristirilir; hata ham ayristirici mesaji dondurmez.
    internal static JsonObject Parse(string?text)
    {
        // Blank stored text becomes an empty object, so a user with no saved JSON starts from
        // nothing.
        if(string.IsNullOrWhiteSpace(text))return new();
        // Valid JSON that is not an object, such as an array or a literal null, is rejected just
        // like malformed text, and the parser's own message is not passed on.
        try{return JsonNode.Parse(text)as JsonObject??throw new JsonException();}catch(JsonException){throw new CardRuleException("ERP KPI ayarları okunamadı. Mevcut ayar korunmuştur.",409);}
    }
    internal static T Value<T>(JsonObject?node,string key,T fallback)
    {
        // A null node, a missing key or a JSON null all return the fallback.
        if(node?[key]==null)return fallback;
        // A value of the wrong type, or an object or array under the key, throws the same 409
        // instead of falling back.
        if(node[key]is JsonValue value&&value.TryGetValue(out T result))return result;
        throw new CardRuleException("ERP KPI ayarları okunamadı. Mevcut ayar korunmuştur.",409);
    }
    /// <summary>
    /// Matches keys case-insensitively; when no key matches, the default pair's null value is
    /// returned.
    /// </summary>
    internal static JsonNode?Find(JsonObject json,string tag)=>json.FirstOrDefault(p=>p.Key.Equals(tag,StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// Surrounding whitespace and a leading sign are accepted, so " -2 " gives -2, while null,
    /// empty or "1.5" give the fallback.
    /// </summary>
    internal static int Order(string?text,int fallback)=>int.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out var value)?value:fallback;
    // Yeni KPI eklendiginde listede eksik kalmaz.
    internal static JsonObject Merge(JsonObject json,Dictionary<string,UserKpiValue>?widgets)
    {
        // The submitted widgets must contain one non-null value for each table tag, and because
        // this runs first, a stale form fails before anything is written.
        if(widgets==null||widgets.Count!=Fields.Length||Fields.Any(f=>!widgets.ContainsKey(f.Tag))||widgets.Values.Any(v=>v==null))throw new CardRuleException("KPI yetki listesi değişmiş veya geçersiz. Formu yeniden açın.",409);
        // An existing key keeps its stored spelling, and only Aktif and Sira are overwritten, so
        // any other properties survive. A node taken from json already has a parent and cannot be
        // assigned again, so it is deep-cloned, and a non-object value is replaced by a new
        // object.
        foreach(var f in Fields){var value=widgets[f.Tag];var key=json.Select(p=>p.Key).FirstOrDefault(k=>k.Equals(f.Tag,StringComparison.OrdinalIgnoreCase))??f.Tag;var node=json[key]as JsonObject??new JsonObject();node["Aktif"]=value.Aktif;node["Sira"]=Order(value.Sira,f.DefaultOrder);json[key]=node.Parent==null?node:node.DeepClone();}
        // The argument is modified in place and the same instance is returned.
        return json;
    }
}
sealed class UserKpiPermissionStore
{
    private UserManagementStore Store;
    public UserKpiPermissionStore(UserManagementStore store)=>Store=store;
    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the settings row, or the empty range, locked until the
    /// transaction ends. This stops two saves for one user from both reading the old JSON. A
    /// missing user fails with 404 before the settings are read.
    /// </summary>
    internal async Task<Dictionary>State(SqlConnection c,SqlTransaction?t,int id,CancellationToken ct){var user=await Store.Row(c,t,id,ct)??throw new CardRuleException("Kullanıcı bulunamadı.",404);var kpi=await Store.Read(c,t,"SELECT * FROM dbo.KullaniciKpiEkranAyar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user",ct,("@user",id));return new Dictionary{["user"]=user,["kpi"]=kpi};}
    /// <summary>
    /// SingleOrDefault throws if a user has more than one settings row.
    /// </summary>
    internal static Dictionary Settings(Dictionary state)=>((List)state["kpi"]!).SingleOrDefault()??new();
    internal async Task Save(SqlConnection c,SqlTransaction t,int id,UserKpiSave input,Dictionary old,Dictionary user,CancellationToken ct)
    {
        // A missing WidgetAyar becomes an empty string, which Parse turns into an empty object.
        // Merge validates the widgets here, before any UPDATE runs.
        var json=UserKpiPermissions.Merge(UserKpiPermissions.Parse(Convert.ToString(old.GetValueOrDefault("WidgetAyar"))),input.Widgets);
        var columns=UserKpiPermissions.Order(input.Columns,0);
        // The uint cast turns negative numbers into large ones, so values outside 0–6 are
        // rejected, except a value equal to the stored count. Example: stored 8, submitted "8"
        // passes, while "7" fails with 400.
        if((uint)columns>6&&columns!=Convert.ToInt32(user.GetValueOrDefault("Yeni2025AnaMenuSutunSayisi")??0))throw new CardRuleException("Ana menü sütun sayısı 0 ile 6 arasında olmalıdır.",400);
        // Column names come from the static table rather than from input, and one UPDATE runs per
        // non-extra field. Widgets is non-null here because Merge has already checked it.
        foreach(var f in UserKpiPermissions.Fields.Where(f=>!f.Extra))await Store.Execute(c,t,$"UPDATE dbo.Kullanicilar SET [{f.Flag}]=@active,[{f.Order}]=@order WHERE ID=@user",ct,("@user",id),("@active",input.Widgets![f.Tag].Aktif),("@order",UserKpiPermissions.Order(input.Widgets[f.Tag].Sira,f.DefaultOrder)));
        // A count of 0, including one from unparsable text, is stored as NULL.
        await Store.Execute(c,t,"UPDATE dbo.Kullanicilar SET Yeni2025AnaMenuSutunSayisi=@columns WHERE ID=@user",ct,("@user",id),("@columns",columns==0?null:(object)columns));
        // The update-then-insert keeps one row per user, and the lock taken in State stops a
        // concurrent insert between the two statements. DateTime.Now records the server's local
        // time.
        await Store.Execute(c,t,"UPDATE dbo.KullaniciKpiEkranAyar SET WidgetAyar=@json,AnaSayfaKpiGizle=@hide,GuncellemeTarihi=@date WHERE KullaniciId=@user; IF @@ROWCOUNT=0 INSERT dbo.KullaniciKpiEkranAyar(KullaniciId,WidgetAyar,AnaSayfaKpiGizle,GuncellemeTarihi) VALUES(@user,@json,@hide,@date)",ct,("@user",id),("@json",json.ToJsonString()),("@hide",input.HideHome),("@date",DateTime.Now));
    }
}
