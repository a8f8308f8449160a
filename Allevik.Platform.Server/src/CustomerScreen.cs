/*
 * Declares the customer list screen's key, title, API route and columns.
 */
namespace Allevik.Platform.Server;

using System.Linq;
using Microsoft.Data.SqlClient;
using Contracts = global::Allevik.Platform.Contracts;

/// <summary>
/// Holds only static data; Definition is built once, when the class is initialised.
/// </summary>
internal static class CustomerScreen
{
    /// <summary>
    /// The listed columns go through a with-expression that sets Filterable and Sortable to false
    /// for the blocked column and to true for every other column, whatever their constructor
    /// arguments gave. CustomerExtraColumns.All is appended after that projection, so its columns
    /// keep their own Filterable and Sortable values.
    /// </summary>
    internal static readonly Contracts.ScreenDefinition Definition = new(
        "customers",
        "Cari Hesaplar (Müşteriler ve Satıcı Firmalar)",
        "/api/customers",
        new Contracts.ScreenColumn[]{
        new Contracts.ScreenColumn("typeName","Türü",85,"TurAdi","text",false,true,true),
        new Contracts.ScreenColumn("code","Kodu",90,"Kodu","text",true,true,true),
        new Contracts.ScreenColumn("name","Adı (Resmi Ünvan)",510,"Adi","text",true,true,true),
        new Contracts.ScreenColumn("blocked","Blokeli Belge",110,"BlokeliBelge","text",false,false,true),
        new Contracts.ScreenColumn("usage","Kullanım Türü",140,"KullanimAdi","text",false,true,true),
        new Contracts.ScreenColumn("sector","Sektör",160,"SektorAdi","text",false,true,true),
        new Contracts.ScreenColumn("balance","Bakiye B/A",130,"Bakiye","balance",false,false,true),
        new Contracts.ScreenColumn("city","İl",90,"Il","text",true,true,true),
        new Contracts.ScreenColumn("district","İlçe",95,"Ilce","text",false,false,true),
        new Contracts.ScreenColumn("currencyBalance","Dövizli Bakiye",120,"DovizliBakiye","money",false,false,true),
        new Contracts.ScreenColumn("alias","Adı 2 (Bilinen Ad)",160,"Adi2","text",false,false,true),
        new Contracts.ScreenColumn("taxId","Tck No",120,"TckNo","text",false,false,true),
        new Contracts.ScreenColumn("taxNumber","Vergi No",120,"VergiNo","text",false,false,true),
        new Contracts.ScreenColumn("taxOffice","Vergi Dairesi",130,"VergiDaire","text",false,false,true),
        new Contracts.ScreenColumn("phone","CepTel",120,"CepTel","text",false,false,true),
        new Contracts.ScreenColumn("email","E-mail",180,"Email","text",false,false,true),
        new Contracts.ScreenColumn("id","CariId",90,"CariId","number",true,true,false),
        new Contracts.ScreenColumn("active","Durumu",90,"Aktif","boolean",true,true,false),
        new Contracts.ScreenColumn("currencyCode","Döviz Türü",90,"DovizTuruYazi","text",true,true,false),
        new Contracts.ScreenColumn("address","Adres",250,"Adres","text",false,false,true)
        }.Select(c=>c with{Filterable=c.Field!="blocked",Sortable=c.Field!="blocked"})
        .Concat(Contracts.CustomerExtraColumns.All).ToArray()
        );
}
