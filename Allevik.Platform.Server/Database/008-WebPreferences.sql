-- Web preferences of a user in a company, with their audit.
CREATE TABLE dbo.WebPreferences(KullaniciId int NOT NULL, SirketId int NOT NULL, PreferencesJson nvarchar(max) NOT NULL, Revision bigint NOT NULL, Kaynak nvarchar(50) NOT NULL,
 DuzeltenKullaniciAdiSoyadi nvarchar(250) NOT NULL, GuncellenmeZamaniUtc datetime2 NOT NULL, PRIMARY KEY(KullaniciId, SirketId));
CREATE TABLE dbo.WebPreferencesAudit(Id int IDENTITY(1,1) PRIMARY KEY, KullaniciId int NOT NULL, SirketId int NOT NULL, Revision bigint NOT NULL, Kaynak nvarchar(50) NOT NULL, KullaniciAdiSoyadi nvarchar(250) NOT NULL, TarihUtc datetime2 NOT NULL);
