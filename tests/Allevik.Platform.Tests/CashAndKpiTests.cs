/*
 * Exercises the cash-movement and KPI-settings endpoints end to end. Each test seeds rows with raw
 * SQL through the shared platform fixture, signs in as user 1 (admin) or user 2, and calls the API
 * through the static Call helper. The cash test compares the generated movement descriptions for a
 * full-rights user with those for a user limited by program right, department scope and authority
 * codes. The KPI test reads settings first and then saves them with the version returned by that
 * read, so the order of calls matters.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using static Allevik.Platform.Tests.Platform;

namespace Allevik.Platform.Tests;

[Collection("platform")]
public class CashAndKpiTests(Platform platform)
{

    [Fact]
    public async Task Cash_movements_describe_themselves_by_type_and_detail_within_the_users_codes()
    {
        // Seeds three cash boxes in one batch, with authority codes none, Y1 and KS. It also adds
        // one bank account, one card, one cheque, one note and one account-plan row, then reads
        // back the highest id of each table.
        var ids = (await platform.Sql("FIRMA1", """
            INSERT dbo.KasaKartlari(SirketKodu,KasaKodu,Adi,YetkiKodu) VALUES(N'FIRMA1',N'K1',N'Merkez Kasa',NULL),(N'FIRMA1',N'K2',N'Şube Kasa',N'Y1'),(N'FIRMA1',N'K3',N'Yedek Kasa',N'KS');
            INSERT dbo.BankaHesaplari(SirketKodu,HesapKodu,HesapAdi,BolumKodu) VALUES(N'FIRMA1',N'BH1',N'Ziraat TL',N'MRK');
            INSERT dbo.KrediKartlari(SirketKodu,KartAdi,BankaHesapId,YetkiKodu) VALUES(N'FIRMA1',N'Firma Kartı',(SELECT MAX(ID) FROM dbo.BankaHesaplari),N'KK');
            INSERT dbo.Cekler(SirketKodu,No,BorcluAdi,Tur) VALUES(N'FIRMA1',N'C-1',N'Ahmet',1); INSERT dbo.Senetler(SirketKodu,No,BorcluAdi,Tur) VALUES(N'FIRMA1',N'S-1',N'Ayşe',1);
            INSERT dbo.MuhasebeHesapPlani(SirketKodu,Kod,Adi) VALUES(N'FIRMA1',N'100.01',N'Kasa');
            SELECT (SELECT MAX(ID) FROM dbo.KasaKartlari) K3,(SELECT MAX(ID) FROM dbo.BankaHesaplari) B,(SELECT MAX(Id) FROM dbo.KrediKartlari) KK,(SELECT MAX(Id) FROM dbo.Cekler) C,(SELECT MAX(Id) FROM dbo.Senetler) S,(SELECT MAX(Id) FROM dbo.MuhasebeHesapPlani) M
            """))[0];
        // Derives the first cash box from the last one, assuming the three rows got consecutive
        // identities. For example, K3=12 gives k1=10, which makes k1+1 the box coded Y1.
        var k1 = Convert.ToInt32(ids["K3"]) - 2;
        // Inserts nine movements, one per type, on consecutive days. Each links exactly the record
        // its type describes. One row has a blank description and the last one sits in department
        // DIS instead of MRK.
        await platform.Sql("FIRMA1", """
            INSERT dbo.KasaHareketleri(SirketKodu,KasaId,Turu,Tarih,Giris,BolumKodu,Aciklama,BankaHesapId,KrediKartId,CekSenId,IslemFisiMuhasebeHesapId,KarsiKasaId) VALUES
            (N'FIRMA1',@k1,1,'2026-03-01',10,N'MRK',N'Elden tahsilat',NULL,NULL,NULL,NULL,NULL),(N'FIRMA1',@k1,10,'2026-03-02',10,N'MRK',NULL,NULL,NULL,NULL,NULL,NULL),
            (N'FIRMA1',@k1,70,'2026-03-03',10,N'MRK',N'bankaya yatırılan',@b,NULL,NULL,NULL,NULL),(N'FIRMA1',@k1,72,'2026-03-04',10,N'MRK',NULL,NULL,@kk,NULL,NULL,NULL),
            (N'FIRMA1',@k1,30,'2026-03-05',10,N'MRK',N' ',NULL,NULL,@c,NULL,NULL),(N'FIRMA1',@k1,32,'2026-03-06',10,N'MRK',NULL,NULL,NULL,@s,NULL,NULL),
            (N'FIRMA1',@k1,91,'2026-03-07',10,N'MRK',NULL,NULL,NULL,NULL,NULL,@k3),(N'FIRMA1',@k1,80,'2026-03-08',10,N'MRK',NULL,NULL,NULL,NULL,@m,NULL),(N'FIRMA1',@k1,1,'2026-03-09',10,N'DIS',NULL,NULL,NULL,NULL,NULL,NULL)
            """, ("@k1", k1), ("@b", ids["B"]), ("@kk", ids["KK"]), ("@c", ids["C"]), ("@s", ids["S"]), ("@m", ids["M"]), ("@k3", ids["K3"]));
        // Gives user 2 read access on program 4-3-1 and limits it to department MRK for FIRMA1.
        // Both limits shape the second half of this test.
        await platform.Sql("SystemDb", "INSERT dbo.KullaniciYetkileri(KullaniciId,ProgramKodu,Oku) VALUES(2,N'4-3-1',1); INSERT dbo.KullaniciCariKapsami(KullaniciId,SirketKodu,Tur,Deger) VALUES(2,N'FIRMA1',N'BolumKodu',N'MRK')");
        string[] Descriptions(JsonElement body) => body.GetProperty("movements").EnumerateArray().Select(m => m.GetProperty("Aciklamasi").GetString()!).ToArray();
        // The admin sees all nine movements in date order. A stored description is used as it is
        // unless it is blank; the single space falls back to generated text. Details are joined
        // with middle dots.
        Assert.Equal(["Elden tahsilat", "Cari Hesap Ödemesi", "Bankaya Yatırılan · BH1 / Ziraat TL", "Kredi Kartı Borç Ödemesi · Firma Kartı · BH1 / Ziraat TL", "Çek Tahsilatı · Çek No: C-1 · Borçlu: Ahmet",
            "Senet Tahsilatı · Senet No: S-1 · Borçlu: Ayşe", "Kasa'lar Arası Virman · Karşı Kasa: K3 / Yedek Kasa", "Muhasebe Hesabı Fişi · 100.01 / Kasa", "Cari Hesap Tahsilatı"],
            Descriptions((await Call(await platform.SignedIn(1), $"/api/cash/{k1}/movements")).Body));
        var user = await platform.SignedIn(2);
        // The range starts on the fourth day. The DIS movement falls inside the range yet is
        // absent from the result, which matches the MRK department scope.
        var (_, limited) = await Call(user, $"/api/cash/{k1}/movements?from=2026-03-04&to=2026-03-09");
        // The card and counter-cash details disappear for this user, because those rows carry
        // authority codes KK and KS. The cheque, note and account-plan details, whose rows carry
        // no code, stay.
        Assert.Equal(["Kredi Kartı Borç Ödemesi", "Çek Tahsilatı · Çek No: C-1 · Borçlu: Ahmet", "Senet Tahsilatı · Senet No: S-1 · Borçlu: Ayşe", "Kasa'lar Arası Virman", "Muhasebe Hesabı Fişi · 100.01 / Kasa"], Descriptions(limited));
        // Box k1+1 carries authority code Y1, so even opening its movements is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(user, $"/api/cash/{k1 + 1}/movements")).Status);
    }

    [Fact]
    public async Task Kpi_settings_read_with_fallbacks_and_save_under_their_version()
    {
        // Sets two columns on user 2 and deletes its per-screen rows, so the read below has to
        // rely on fallback values.
        await platform.Sql("SystemDb", "UPDATE dbo.Kullanicilar SET Yeni2025AnaMenuTahsilatTuruAktif=1,Yeni2025AnaMenuTahsilatTuruSira=3 WHERE ID=2; DELETE FROM dbo.KullaniciKpiEkranAyar WHERE KullaniciId=2");
        var admin = await platform.SignedIn(1);
        var (_, read) = await Call(admin, "/api/users/2/kpi");
        var widgets = read.GetProperty("widgets");
        // Expected values come from those fallbacks: the gauge widget active at order 4, the
        // reminder widget inactive, the vertical favourites at order 1.
        Assert.Equal((true, 4, false, 1), (widgets.GetProperty("GostergelerYeni").GetProperty("aktif").GetBoolean(), widgets.GetProperty("GostergelerYeni").GetProperty("sira").GetInt32(),
            widgets.GetProperty("HatirlatmaKpiYeni").GetProperty("aktif").GetBoolean(), widgets.GetProperty("SikkullanilanlarDikeyYeni").GetProperty("sira").GetInt32()));
        // Marks every widget returned by the read active, with the order sent as the string "7".
        // This checks that the server parses a string order.
        var values = widgets.EnumerateObject().ToDictionary(w => w.Name, w => new { aktif = true, sira = "7" });
        var version = read.GetProperty("version").GetString();
        // The version from the read acts as the concurrency token. Columns are also sent as a
        // string.
        var save = new { id = 2, scope = "1:1", version, widgets = values, hideHome = true, columns = "3" };
        // Leaving out one widget is refused with Conflict, so a save must name every widget the
        // read returned.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(admin, "/api/users/kpi", save with { widgets = values.Skip(1).ToDictionary() })).Status);
        // A column count of 9 is rejected as a bad request, while 3 below is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(admin, "/api/users/kpi", save with { columns = "9" })).Status);
        var (status, saved) = await Call(admin, "/api/users/kpi", save);
        // The saved response echoes columns 3, hideHome true and order 7, parsed from the strings
        // that were sent.
        Assert.Equal((HttpStatusCode.OK, 3, true, 7), (status, saved.GetProperty("columns").GetInt32(), saved.GetProperty("hideHome").GetBoolean(), saved.GetProperty("widgets").GetProperty("GostergelerYeni").GetProperty("sira").GetInt32()));
        // Repeating the same body fails because the successful save replaced the version it
        // carries.
        Assert.Equal(HttpStatusCode.Conflict, (await Call(admin, "/api/users/kpi", save)).Status);
        // User 2 may not read even its own KPI settings without admin rights.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(await platform.SignedIn(2), "/api/users/2/kpi")).Status);
    }
}
