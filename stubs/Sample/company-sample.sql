-- Sample customers of company FIRMA1 for the start command.
INSERT dbo.Plasiyer(SirketKodu, Kodu, Adi) VALUES(N'FIRMA1', N'P01', N'Ali Satış');
INSERT dbo.Cariler(SirketKodu, Kodu, Adi, Turu, YetkiKodu, PlasiyerId, Risklimit, Il, Ilce) VALUES(N'FIRMA1', N'C001', N'Anadolu Gıda Ltd.', 1, NULL, 1, 50000, N'Ankara', N'Çankaya'),
 (N'FIRMA1', N'C002', N'Ege Tekstil A.Ş.', 1, N'Y1', 1, 25000, N'İzmir', N'Bornova'), (N'FIRMA1', N'S001', N'Marmara Lojistik', 2, NULL, NULL, 0, N'İstanbul', N'Tuzla');
