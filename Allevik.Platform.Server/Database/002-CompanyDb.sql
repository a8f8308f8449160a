-- A company database; every row carries the company code in SirketKodu.
CREATE TABLE dbo.Cariler(CariId int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL, Turu smallint NULL, YetkiKodu nvarchar(50) NULL,
 PlasiyerId int NULL, Risklimit decimal(18,2) NULL, Adres nvarchar(500) NULL, Il nvarchar(50) NULL, Ilce nvarchar(50) NULL, VergiDaire nvarchar(100) NULL, VergiNo nvarchar(20) NULL,
 Adi2 nvarchar(250) NULL, TckNo nvarchar(11) NULL, CepTel nvarchar(20) NULL, Tel nvarchar(20) NULL, Email nvarchar(250) NULL, Aktif bit NOT NULL DEFAULT (1), DovizTuru int NULL, KullanimTuru nvarchar(50) NULL,
 Sektor nvarchar(50) NULL, BlokeliBelge nvarchar(50) NULL, Ozelkod nvarchar(50) NULL, GrupKodu nvarchar(50) NULL, VadeGunu int NULL);
CREATE TABLE dbo.Plasiyer(PlasiyerId int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.CariPlasiyerYetkisi(Id int IDENTITY(1,1) PRIMARY KEY, CariId int NOT NULL, PlasiyerId int NOT NULL);
CREATE TABLE dbo.CariHareketFisleri(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Durumu int NOT NULL DEFAULT (0), Muhasebelesti bit NULL, GizliBelge bit NULL, Tarih datetime2 NULL, No nvarchar(50) NULL,
 Ozelkod nvarchar(50) NULL, BelgeNo nvarchar(50) NULL, Turu int NOT NULL, Tutar decimal(18,2) NULL, Aciklama nvarchar(500) NULL, GizliAciklama nvarchar(500) NULL, BolumKodu nvarchar(50) NULL, MakbuzNo nvarchar(50) NULL,
 MobilBanka bit NULL, PlasiyerId int NULL, MuhasebeFisId int NULL, EkleyenKullaniciAdiSoyadi nvarchar(250) NULL, EklemeZamani datetime2 NULL, DuzeltenKullaniciAdiSoyadi nvarchar(250) NULL, DuzeltmeZamani datetime2 NULL);
CREATE TABLE dbo.CariHareketleri(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NULL, CariId int NULL, HareketModul int NULL, HareketBelgeId int NULL, Turu int NULL, Tarih datetime2 NULL, Vade datetime2 NULL,
 Borc decimal(18,2) NULL, Alacak decimal(18,2) NULL, Tutar decimal(18,2) NULL, Aciklama nvarchar(500) NULL, BelgeNo nvarchar(50) NULL, DovizTuru int NULL, DovizKuru decimal(18,4) NULL, DovizTutar decimal(18,2) NULL,
 PosId int NULL, PosOnayKodu nvarchar(50) NULL, KrediKartId int NULL, KrediKartHarcamaId int NULL, PlasiyerId int NULL, ProjeId int NULL, IslemFisiMuhasebeHesapId int NULL);
CREATE TABLE dbo.Bolumler(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, BolumKodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.Dovizturleri(DovizTuru int NOT NULL PRIMARY KEY, [MerkezBankasıKodu] nvarchar(10) NOT NULL, Kur decimal(18,4) NULL);
CREATE TABLE dbo.VisaPoslar(PosId int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.BankaHesaplari(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, HesapKodu nvarchar(50) NOT NULL, HesapAdi nvarchar(250) NOT NULL, BolumKodu nvarchar(50) NULL);
CREATE TABLE dbo.KrediKartlari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, KartAdi nvarchar(250) NOT NULL, BankaHesapId int NULL, YetkiKodu nvarchar(50) NULL);
CREATE TABLE dbo.KasaKartlari(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, KasaKodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL, YetkiKodu nvarchar(50) NULL);
CREATE TABLE dbo.MuhasebeHesapPlani(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kod nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.ProjeKodlari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
-- Cheque and note cards: Tur 1 a customer's, taken into the portfolio. Durumu 0 portfolio, 1 at a bank for collection, 2 at a bank as
-- collateral, 3 endorsed, 4 bounced, 5 protested, 6 collected, 7 paid, 8 returned. CariId is the customer holding it now.
CREATE TABLE dbo.Cekler(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, No nvarchar(50) NULL, BorcluAdi nvarchar(250) NULL, BankaAdi nvarchar(100) NULL, Tur int NOT NULL, Durumu int NOT NULL DEFAULT (0), Ciro bit NULL,
 VerenCariId int NULL, CariId int NULL, BankaHesapId int NULL, Tutar decimal(18,2) NULL, DovizTuru int NOT NULL DEFAULT (1), DovizKuru decimal(18,4) NOT NULL DEFAULT (1), DovizTutari decimal(18,2) NULL, Vade date NULL, Tarih date NULL,
 BordroId int NULL, ProjeId int NULL, Aciklama nvarchar(500) NULL);
CREATE TABLE dbo.Senetler(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, No nvarchar(50) NULL, BorcluAdi nvarchar(250) NULL, BankaAdi nvarchar(100) NULL, Tur int NOT NULL, Durumu int NOT NULL DEFAULT (0), Ciro bit NULL,
 VerenCariId int NULL, CariId int NULL, BankaHesapId int NULL, Tutar decimal(18,2) NULL, DovizTuru int NOT NULL DEFAULT (1), DovizKuru decimal(18,4) NOT NULL DEFAULT (1), DovizTutari decimal(18,2) NULL, Vade date NULL, Tarih date NULL,
 BordroId int NULL, ProjeId int NULL, Aciklama nvarchar(500) NULL);
-- Cheque/note receipts (Turu 1 cheques taken, 2 cheques given, 3 notes taken, 4 notes given, 5 notes returned), their cards and files.
CREATE TABLE dbo.CekSenetBordrolari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Turu int NOT NULL, Islem int NOT NULL DEFAULT (0), No nvarchar(50) NOT NULL, Tarih date NOT NULL, CariId int NOT NULL,
 BolumKodu nvarchar(50) NULL, PlasiyerId int NULL, ProjeId int NULL, Aciklama nvarchar(500) NULL, Tutar decimal(18,2) NOT NULL DEFAULT (0), OrtalamaVade date NULL, GizliBelge bit NOT NULL DEFAULT (0),
 Muhasebelesti bit NOT NULL DEFAULT (0), IstekId uniqueidentifier NULL, EkleyenKullaniciAdiSoyadi nvarchar(250) NULL, EklemeZamani datetime2 NULL, DuzeltenKullaniciAdiSoyadi nvarchar(250) NULL, DuzeltmeZamani datetime2 NULL);
CREATE TABLE dbo.CekSenetBordroSatirlari(Id int IDENTITY(1,1) PRIMARY KEY, BordroId int NOT NULL, KartId int NOT NULL);
CREATE TABLE dbo.CekSenetBordroDosyalari(Id int IDENTITY(1,1) PRIMARY KEY, BordroId int NOT NULL, Adi nvarchar(250) NOT NULL, Icerik varbinary(max) NOT NULL);
-- A card's change log (Senet: a note's), and the partial payments against notes.
CREATE TABLE dbo.CekSenetKartLoglari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Senet bit NOT NULL, KartId int NOT NULL, Tarih datetime2 NOT NULL, KullaniciAdiSoyadi nvarchar(250) NOT NULL, Islem nvarchar(50) NOT NULL, Detay nvarchar(max) NULL);
CREATE TABLE dbo.SenetParcaOdemeleri(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, SenetId int NOT NULL, Tarih date NOT NULL, Tutar decimal(18,2) NOT NULL, Aciklama nvarchar(500) NULL);
CREATE TABLE dbo.Hizmetler(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.Ambarlar(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kodu nvarchar(50) NOT NULL, Adi nvarchar(250) NOT NULL);
CREATE TABLE dbo.MalzemeFisleri(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, CariId int NULL, Turu int NOT NULL, Durumu int NOT NULL DEFAULT (0), FaturaId int NULL, GenelToplam decimal(18,2) NULL, DovizGenelToplam decimal(18,2) NULL);
CREATE TABLE dbo.Siparisler(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, CariId int NULL, Turu int NOT NULL, GerceklesmeDurumu int NOT NULL DEFAULT (0), GenelToplam decimal(18,2) NULL);
CREATE TABLE dbo.Belgeler(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, CariId int NULL, Turu int NOT NULL, Durumu int NOT NULL DEFAULT (0), Tarih date NULL, GenelToplam decimal(18,2) NULL,
 HizmetId int NULL, AmbarId int NULL, PlasiyerId int NULL, BolumKodu nvarchar(50) NULL, Aciklama nvarchar(500) NULL);
CREATE TABLE dbo.Teminatlar(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, VerenCariId int NULL, VerilenCariId int NULL, TeminatSekli int NOT NULL, Durumu int NOT NULL DEFAULT (1), Tutar decimal(18,2) NULL, Baslangic date NULL, Bitis date NULL);
CREATE TABLE dbo.BankaDbsTanimlari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, CariId int NOT NULL, LimitTutari decimal(18,2) NULL, Aktif bit NOT NULL DEFAULT (1));
CREATE TABLE dbo.BankaDbsKayitlari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, CariId int NOT NULL, DovizTutar decimal(18,2) NULL, Kapandi bit NULL);
CREATE TABLE dbo.IsletmeCalismaTakvimi(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, Kod nvarchar(50) NOT NULL, Ad nvarchar(250) NOT NULL, Aktif bit NOT NULL DEFAULT (1), GecerlilikBaslangici date NOT NULL, GecerlilikBitisi date NULL);
-- Weekly hours by day (1 Monday … 7 Sunday), and the exceptions of single dates.
CREATE TABLE dbo.IsletmeCalismaTakvimiSaat(Id int IDENTITY(1,1) PRIMARY KEY, TakvimId int NOT NULL, Gun int NOT NULL, Baslangic time NOT NULL, Bitis time NOT NULL);
CREATE TABLE dbo.IsletmeCalismaTakvimiIstisna(Id int IDENTITY(1,1) PRIMARY KEY, TakvimId int NOT NULL, Tarih date NOT NULL, Kapali bit NOT NULL DEFAULT (0));
CREATE TABLE dbo.IsletmeCalismaTakvimiIstisnaSaat(Id int IDENTITY(1,1) PRIMARY KEY, IstisnaId int NOT NULL, Baslangic time NOT NULL, Bitis time NOT NULL);
INSERT dbo.Dovizturleri VALUES(1, N'TL', 1), (2, N'USD', NULL), (3, N'EUR', NULL), (5, N'GBP', NULL);
-- Cash movements: a cash box's entries (Giris) and exits (Cikis), with what each type refers to.
CREATE TABLE dbo.KasaHareketleri(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, KasaId int NOT NULL, Turu int NOT NULL, Tarih datetime2 NOT NULL, Giris decimal(18,2) NOT NULL DEFAULT (0),
 Cikis decimal(18,2) NOT NULL DEFAULT (0), BolumKodu nvarchar(50) NULL, Aciklama nvarchar(500) NULL, CariId int NULL, BankaHesapId int NULL, KrediKartId int NULL, CekSenId int NULL, IslemFisiMuhasebeHesapId int NULL, KarsiKasaId int NULL);
GO
-- The customers list with its computed columns: type name, balance (debit less credit) and foreign balance.
CREATE VIEW dbo.CariListe AS
SELECT c.CariId, c.SirketKodu, c.Kodu, c.Adi, c.Adi2, c.Turu, c.YetkiKodu, CASE c.Turu WHEN 1 THEN N'Müşteri' WHEN 2 THEN N'Satıcı' WHEN 3 THEN N'Müşteri ve Satıcı' ELSE N'' END TurAdi,
 c.BlokeliBelge, c.KullanimTuru KullanimAdi, c.Sektor SektorAdi,
 (SELECT COALESCE(SUM(h.Borc),0)-COALESCE(SUM(h.Alacak),0) FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu) Bakiye,
 (SELECT COALESCE(SUM(CASE WHEN h.Borc>0 THEN h.DovizTutar ELSE -h.DovizTutar END),0) FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu AND h.DovizTuru>1) DovizliBakiye,
 c.Il, c.Ilce, c.TckNo, c.VergiNo, c.VergiDaire, c.CepTel, c.Email, c.Aktif, d.[MerkezBankasıKodu] DovizTuruYazi, c.Adres, c.Ozelkod, c.GrupKodu, c.VadeGunu, c.Tel
FROM dbo.Cariler c LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru;
GO
