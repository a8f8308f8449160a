-- Sample for the start command (stand-in data, not product data): an admin with a PNG picture,
-- a user without one, and one company whose database FIRMA1 the company script makes.
INSERT dbo.Kullanicilar(AdiSoyadi, Email, AdminYetki, Resim) VALUES(N'Ayşe Yönetici', N'ayse@example.com', 1, 0x89504E470D0A1A0A0000000D4948445200000001000000010802000000907753DE0000000C49444154789C633821A0070002AA010782259AEE0000000049454E44AE426082);
INSERT dbo.Kullanicilar(AdiSoyadi, Email, AdminYetki) VALUES(N'Mehmet Kullanıcı', N'mehmet@example.com', 0);
INSERT dbo.Sirketler(SirketKodu, Adi, Yil) VALUES(N'FIRMA1', N'Örnek Ticaret A.Ş.', 2026);
