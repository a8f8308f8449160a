-- System database: users, companies, permissions and the web tables.
CREATE TABLE dbo.Kullanicilar(ID int IDENTITY(1,1) PRIMARY KEY, AdiSoyadi nvarchar(250) NOT NULL, Email nvarchar(500) NULL, AdminYetki bit NOT NULL DEFAULT (0), Aktif bit NOT NULL DEFAULT (1), Resim varbinary(max) NULL,
 GizliBelgeKullanimi bit NOT NULL DEFAULT (0), GizliBelgeOndeger bit NOT NULL DEFAULT (0), AktifBolum nvarchar(50) NULL,
 Yeni2025AnaMenuSikKullanilanAktif bit NULL, Yeni2025AnaMenuSikKullanilanSira int NULL, Yeni2025AnaMenuLogAkisAktif bit NULL, Yeni2025AnaMenuLogAkisSira int NULL, Yeni2025AnaMenuDurumGostergeAktif bit NULL, Yeni2025AnaMenuDurumGostergeSira int NULL, Yeni2025AnaMenuSatisGostergeAktif bit NULL, Yeni2025AnaMenuSatisGostergeSira int NULL, Yeni2025AnaMenuAlimGostergeAktif bit NULL, Yeni2025AnaMenuAlimGostergeSira int NULL, Yeni2025AnaMenuFinansalHaberAktif bit NULL, Yeni2025AnaMenuFinansalHaberSira int NULL, Yeni2025AnaMenuTemsilciRaporuAktif bit NULL, Yeni2025AnaMenuTemsilciRaporSira int NULL, Yeni2025AnaMenuTop10MalzemeAktif bit NULL, Yeni2025AnaMenuTop10MalzemeSira int NULL, Yeni2025AnaMenuTop10CariAktif bit NULL, Yeni2025AnaMenuTop10CariSira int NULL, Yeni2025AnaMenuKategoriPay bit NULL, Yeni2025AnaMenuKategoriSira int NULL, Yeni2025AnaMenuSatisAlimDengeAktif bit NULL, Yeni2025AnaMenuSatisAlimSira int NULL, Yeni2025AnaMenuTahsilatTuruAktif bit NULL, Yeni2025AnaMenuTahsilatTuruSira int NULL, Yeni2025AnaMenuDashboardAktif bit NULL, Yeni2025AnaMenuDashboardSira int NULL, Yeni2025AnaMenuGelenEfaturaBilgisiYetkisi bit NULL, Yeni2025AnaMenuGelenEfaturaBilgisiSira int NULL, Yeni2025AnaMenuSonKullanilanYetkisi bit NULL, Yeni2025AnaMenuSonKullanilanSira int NULL, Yeni2025AnaMenuSutunSayisi int NULL);
CREATE TABLE dbo.Sirketler(ID int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NULL, Adi nvarchar(250) NOT NULL, Yil int NULL,
 CekVeSenetlerCariHareketlereDetayliAktarilsin bit NOT NULL DEFAULT (0), BelgelerdePlasiyerSecimiZorunlu bit NOT NULL DEFAULT (0), AlisBelgelerindePlasiyerZorunlu bit NOT NULL DEFAULT (0),
 GizliBelgeYapisiFiiliGercekSeklindeOlsun bit NOT NULL DEFAULT (0), AylikValorFaizOrani decimal(18,4) NULL, MuhasebelestirmeAnlikYapilsin bit NOT NULL DEFAULT (0),
 CariHesapIslemlerindeSadeceYetkiliTemsilciKullanilsin bit NOT NULL DEFAULT (0), AlislardaProjeKoduZorunlu bit NOT NULL DEFAULT (0), CekVeSenetKartlarindaKartlardanDurumDegistirilemesin bit NOT NULL DEFAULT (0));
-- What a non-admin may do in a program (Oku, Ekle, Duzenle, Cikar), and which customers it sees in a company:
-- Tur 'YetkiKodu' (authority codes), 'BolumKodu' (departments) or 'CariTuru' (hidden customer types).
CREATE TABLE dbo.KullaniciYetkileri(Id int IDENTITY(1,1) PRIMARY KEY, KullaniciId int NOT NULL, ProgramKodu nvarchar(20) NOT NULL, Oku bit NOT NULL DEFAULT (0), Ekle bit NOT NULL DEFAULT (0), Duzenle bit NOT NULL DEFAULT (0), Cikar bit NOT NULL DEFAULT (0));
CREATE TABLE dbo.KullaniciCariKapsami(Id int IDENTITY(1,1) PRIMARY KEY, KullaniciId int NOT NULL, SirketKodu nvarchar(50) NOT NULL, Tur nvarchar(20) NOT NULL, Deger nvarchar(50) NOT NULL);
CREATE TABLE dbo.WebUpdatePolicy(Id int NOT NULL PRIMARY KEY, Enabled bit NOT NULL DEFAULT (0), ManifestUrl nvarchar(1000) NOT NULL DEFAULT (N''), PublicKeyPem nvarchar(max) NOT NULL DEFAULT (N''),
 Calendars nvarchar(max) NOT NULL DEFAULT (N'[]'), NotificationCompanyId int NULL, AuthorizedBy int NOT NULL DEFAULT (0), UpdatedAt datetime2 NULL, ConfigVersion uniqueidentifier NOT NULL DEFAULT (NEWID()),
 NextCheckAt datetime2 NULL, LastCheckedAt datetime2 NULL, LastAgentAt datetime2 NULL, LastAgentError nvarchar(max) NULL, AgentProtocol int NOT NULL DEFAULT (0));
INSERT dbo.WebUpdatePolicy(Id) VALUES(1);
CREATE TABLE dbo.WebUpdateRun(Id uniqueidentifier NOT NULL PRIMARY KEY, Version nvarchar(50) NOT NULL, Mode nvarchar(20) NOT NULL DEFAULT (N'Automatic'), Status nvarchar(30) NOT NULL,
 StartedAt datetime2 NOT NULL, UpdatedAt datetime2 NOT NULL, FinishedAt datetime2 NULL, AuthorizedBy int NOT NULL DEFAULT (0), Message nvarchar(max) NULL, PolicySnapshot nvarchar(max) NULL,
 StepLog nvarchar(max) NOT NULL DEFAULT (N'[]'), BackupInfo nvarchar(max) NULL, AdminAcknowledgements nvarchar(max) NOT NULL DEFAULT (N'[]'));
CREATE TABLE dbo.WebUpdateMail(Id int IDENTITY(1,1) PRIMARY KEY, RunId uniqueidentifier NOT NULL, Recipient nvarchar(320) NOT NULL, Subject nvarchar(500) NOT NULL, Body nvarchar(max) NOT NULL,
 Status nvarchar(20) NOT NULL DEFAULT (N'Pending'), Attempts int NOT NULL DEFAULT (0), NextAttemptAt datetime2 NOT NULL DEFAULT (SYSUTCDATETIME()), SentAt datetime2 NULL, LastError nvarchar(max) NULL);
CREATE TABLE dbo.WebLicenseSession(Id int IDENTITY(1,1) PRIMARY KEY, KullaniciId int NOT NULL, ExpiresAt datetime2 NOT NULL);
CREATE TABLE dbo.WebLicenseCustomer(LicenseId nvarchar(100) NOT NULL PRIMARY KEY, CustomerName nvarchar(250) NULL);
-- The ERP's business log.
CREATE TABLE dbo.IslemLoglari(Id int IDENTITY(1,1) PRIMARY KEY, SirketKodu nvarchar(50) NOT NULL, KullaniciId int NOT NULL, KullaniciAdiSoyadi nvarchar(250) NOT NULL, Modul int NOT NULL, Form int NOT NULL, Islem int NOT NULL,
 Baslik nvarchar(250) NOT NULL, GizliBelge bit NOT NULL, Mobil bit NOT NULL, BelgeId int NULL, Detay nvarchar(max) NULL, Tarih datetime2 NOT NULL);
-- The KPI part of the user form: the widget settings as JSON (the legacy widget columns are in Kullanicilar).
CREATE TABLE dbo.KullaniciKpiEkranAyar(KullaniciId int NOT NULL PRIMARY KEY, WidgetAyar nvarchar(max) NULL, AnaSayfaKpiGizle bit NOT NULL DEFAULT (0), GuncellemeTarihi datetime2 NULL);
