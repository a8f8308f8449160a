-- Sample customers of company FIRMA1 for the start command.
INSERT dbo.Plasiyer(SirketKodu, Kodu, Adi) VALUES(N'FIRMA1', N'P01', N'Ali Satış');
INSERT dbo.Cariler(SirketKodu, Kodu, Adi, Turu, YetkiKodu, PlasiyerId, Risklimit, Il, Ilce) VALUES(N'FIRMA1', N'C001', N'Anadolu Gıda Ltd.', 1, NULL, 1, 50000, N'Ankara', N'Çankaya'),
 (N'FIRMA1', N'C002', N'Ege Tekstil A.Ş.', 1, N'Y1', 1, 25000, N'İzmir', N'Bornova'), (N'FIRMA1', N'S001', N'Marmara Lojistik', 2, NULL, NULL, 0, N'İstanbul', N'Tuzla');
INSERT dbo.IsletmeCalismaTakvimi(SirketKodu, Kod, Ad, Aktif, GecerlilikBaslangici) VALUES(N'FIRMA1', N'T1', N'Merkez', 1, '2020-01-01');
INSERT dbo.IsletmeCalismaTakvimiSaat(TakvimId, Gun, Baslangic, Bitis) VALUES(1, 1, '08:30', '18:00'), (1, 2, '08:30', '18:00'), (1, 3, '08:30', '18:00'), (1, 4, '08:30', '18:00'), (1, 5, '08:30', '18:00'), (1, 6, '09:00', '14:00'), (1, 7, '10:00', '12:00');
INSERT dbo.BankaHesaplari(SirketKodu, HesapKodu, HesapAdi, BolumKodu) VALUES(N'FIRMA1', N'B-TL', N'Örnek Bankası TL', NULL);
INSERT dbo.Hizmetler(SirketKodu, Kodu, Adi) VALUES(N'FIRMA1', N'MASRAF', N'Senet iade masrafı');
INSERT dbo.Ambarlar(SirketKodu, Kodu, Adi) VALUES(N'FIRMA1', N'ANA', N'Ana Ambar');
INSERT dbo.KasaKartlari(SirketKodu, KasaKodu, Adi, YetkiKodu) VALUES(N'FIRMA1', N'K1', N'Merkez Kasa', NULL);
INSERT dbo.KasaHareketleri(SirketKodu, KasaId, Turu, Tarih, Giris, Cikis, BolumKodu, Aciklama, BankaHesapId) VALUES(N'FIRMA1', 1, 1, '2026-01-05', 1500, 0, N'', N'Anadolu Gıda tahsilatı', NULL), (N'FIRMA1', 1, 70, '2026-01-06', 0, 1000, N'', NULL, 1);
