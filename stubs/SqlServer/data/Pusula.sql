-- Sample Pusula database for the SQL Server stand-in: every table and column that the Pusula
-- connector and the setup helpers read, with a few rows each. Sales fall on 2026-12-10 and 2026-12-11.
CREATE TABLE Grup (grup_Kodu INT PRIMARY KEY, grup_Adi NVARCHAR(50));
CREATE TABLE Firma (firmaKodu INT PRIMARY KEY, firmaTanimi NVARCHAR(100), firmaTipi NVARCHAR(20), Tel1 NVARCHAR(20), Mobil NVARCHAR(20), mail NVARCHAR(100), adres NVARCHAR(200), sehir NVARCHAR(50), Kayit_Tarihi DATETIME);
CREATE TABLE AAStok (Stok_ID INT PRIMARY KEY, barkod NVARCHAR(30), model NVARCHAR(100), grupKodu INT, ayar NVARCHAR(10), miktar DECIMAL(18,4), girisIscilik DECIMAL(18,4), toplamIsc DECIMAL(18,4), maliyet DECIMAL(18,4), girisIscPBr NVARCHAR(10), sFiyati DECIMAL(18,4), adet INT, ozelUrun INT, satilanAdet INT, UreticiF INT, olustarihi DATETIME, CreateDate DATETIME, UpdateDate DATETIME);
CREATE TABLE CarHrk (Carinum INT PRIMARY KEY, CSatnum INT, CariTrh DATETIME, Firkod INT, HrkTip INT, CStokID INT, Fisnum INT, Miktar DECIMAL(18,4), Tutar DECIMAL(18,4), Tutar_Bil DECIMAL(18,4), Dovcinsi NVARCHAR(10), Taksit INT, Aciklama NVARCHAR(200));
CREATE TABLE HanTez (ht_ID INT PRIMARY KEY, ht_Ad NVARCHAR(50), ht_Soyad NVARCHAR(50));
CREATE TABLE SatisD2 (SatisD2_ID INT PRIMARY KEY, SatisD2_Link INT, SatisD2_Hantez INT, satisd_fisno INT);
CREATE TABLE SatisD (satisd_fisno INT PRIMARY KEY, satisD_ParaBr NVARCHAR(10));
CREATE TABLE AltinFiyatlari (AFiyat_Sira INT PRIMARY KEY, aFiyat_Tip NVARCHAR(30), aFiyat_Fiyat DECIMAL(18,4), aFiyat_Alis DECIMAL(18,4), aFiyat_DovCinsi NVARCHAR(10));
CREATE TABLE DovizD (DovizD_ID INT PRIMARY KEY, D_Dovcinsi NVARCHAR(10), Kur DECIMAL(18,4), AlisKur DECIMAL(18,4), Tarih DATETIME);
CREATE TABLE firmabak (firmabak_ID INT PRIMARY KEY, firmakodu INT, borc DECIMAL(18,4), Alacak DECIMAL(18,4), Dovcinsi NVARCHAR(10));
CREATE TABLE Hareket (Fisnum INT PRIMARY KEY, Grpkod INT, Mlzkod INT);
CREATE TABLE Malzeme (GrpID INT, Mlzkod INT, Mlzadi NVARCHAR(100), Milyem DECIMAL(6,4), Fiyat DECIMAL(18,4), ParaBr NVARCHAR(10), mlzkodu INT, Ayar INT);
CREATE TABLE Bakiye (BakiyeID INT PRIMARY KEY, mlzkodu INT, borc DECIMAL(18,4), Alacak DECIMAL(18,4), Dovcinsi NVARCHAR(10));
CREATE TABLE Tamir (TamirID INT PRIMARY KEY, Aciklama NVARCHAR(200), Tarih DATETIME);

INSERT INTO Grup VALUES (1, 'Yüzük'), (2, 'Bilezik'), (3, 'Kolye'), (4, 'Kolye Ucu'), (5, 'Çeyrek'), (6, 'Küpe'), (7, 'Gram Külçe'), (8, 'Saat'), (9, 'Zincir');

INSERT INTO Firma VALUES
 (1, 'Ahmet Yılmaz', 'MUSTERI', '02125550101', '05551234567', 'ahmet@example.com', 'Kapalıçarşı 12', 'İstanbul', '2025-01-10 10:00:00'),
 (2, 'Ayşe Demir', 'MUSTERI', '', '05559876543', '', '', 'Ankara', '2025-06-02 15:30:00'),
 (3, 'Kuyumcu Ali', 'ESNAF', '02125550303', '', '', '', 'İstanbul', '2024-03-15 09:00:00'),
 (4, 'Mehmet Kaya', 'PERSONEL', '', '05550001122', '', '', '', NULL),
 (5, 'Altın Toptan A.Ş.', 'TOPTANCI', '02125550505', '', '', '', 'İstanbul', '2023-01-01 00:00:00'),
 (6, 'Kira', 'GIDER', '', '', '', '', '', NULL),
 (7, 'Elektrik', 'GIDER', '', '', '', '', '', NULL),
 (8, 'Merkez Kasa', 'KASA', '', '', '', '', '', NULL),
 (9, 'Altın Kasa', 'KASA', '', '', '', '', '', NULL),
 (10, 'Garanti POS', 'POS', '', '', '', '', '', NULL),
 (11, 'Ziraat Bankası', 'BANKALAR', '', '', '', '', '', NULL),
 (12, 'Marka Gold', 'URETICI', '', '', '', '', '', NULL),
 (13, '', 'MUSTERI', '', '', '', '', '', NULL);

INSERT INTO AAStok VALUES
 (1001, '2000000010010', '22 Ayar Taşlı Yüzük', 1, '22', 5.2500, 0.1500, 0.7875, 4.9000, 'HAS', 17500, 1, 0, 0, 12, '2026-11-01 10:00:00', NULL, NULL),
 (1002, '2000000010027', '22 Ayar Burma Bilezik', 2, '22', 14.0000, 0.0800, 1.1200, 13.1000, 'HAS', 44000, 1, 0, 0, 12, '2026-11-02 10:00:00', NULL, '2026-12-11 09:00:00'),
 (1003, '2000000010034', '14K Kolye', 3, '14K', 6.4000, NULL, NULL, 4.1000, 'HAS', NULL, 1, 0, 0, NULL, '2026-11-03 10:00:00', NULL, NULL),
 (1004, '2000000010041', 'Özel Tasarım Kolye Ucu', 4, '14', 2.1000, 0.3000, 0.6300, 1.8000, 'HAS', 9000, 1, 1, 0, NULL, '2026-11-04 10:00:00', NULL, NULL),
 (1005, '2000000010058', 'Çeyrek Altın', 5, '22', 1.7500, 0, 0, 1.6100, 'HAS', 4950, 3, 0, 0, NULL, '2026-11-05 10:00:00', NULL, NULL),
 (1006, '2000000010065', '14 Ayar Küpe', 6, '14', 3.0000, 0.2000, 0.6000, 2.5000, 'HAS', 9500, 1, 0, 1, NULL, '2026-11-06 10:00:00', NULL, NULL),
 (1007, '2000000010072', '22 Ayar Alyans', 1, '22', 4.0000, 0.1000, 0.4000, 3.6000, 'HAS', 12600, 1, 0, 1, 12, '2026-11-07 10:00:00', NULL, NULL),
 (1008, '2000000010089', 'Kol Saati', 8, '', 0.0000, 0, 0, 250.0000, 'USD', 15000, 1, 0, 1, NULL, '2026-11-08 10:00:00', NULL, NULL),
 (1009, '2000000010096', '22 Ayar Hasır Bilezik', 2, '22', 10.0000, 0.0500, 0.5000, 9.5000, 'HAS', 30000, 1, 0, 1, NULL, '2026-11-09 10:00:00', NULL, NULL),
 (1010, '2000000010102', 'Gram Külçe 10 gr', 7, '24', 10.0000, 0, 0, 29500.0000, 'TL', 31000, 2, 0, 0, NULL, '2026-11-10 10:00:00', '2026-12-08 12:00:00', NULL);

-- 355 sales (5001 has two lines), an unbarcoded 355 sale through Hareket/Malzeme (5004), a 498
-- return (5003), 404 profit, 3xx/4xx/500 expenses, wholesaler payment, purchase and return.
INSERT INTO CarHrk VALUES
 (1, 5001, '2026-12-10 11:00:00', 1, 355, 1006, 0, 3.0000, 9000, 3.0000, 'TL', 0, ''),
 (2, 5001, '2026-12-10 11:00:00', 1, 355, 1007, 0, 4.0000, 12600, 4.2000, 'TL', 0, ''),
 (3, 5002, '2026-12-11 14:30:00', 2, 355, 1008, 0, 0, 15000, 5.0000, 'TL', 3, ''),
 (4, 5003, '2026-12-11 16:00:00', 1, 498, 1009, 0, 10.0000, 30000, 10.0000, 'TL', 0, 'İade'),
 (5, 5004, '2026-12-11 12:00:00', 2, 355, 0, 9001, 5.0000, 14000, 4.6000, 'TL', 0, ''),
 (6, 5001, '2026-12-10 11:00:00', 1, 404, 0, 0, 0, 0, 1.7000, 'HAS', 0, 'Kâr'),
 (7, 0, '2026-12-10 09:00:00', 6, 303, 0, 0, 0, -20000, -6.6667, 'TL', 0, 'Aralık kirası'),
 (8, 0, '2026-12-11 10:00:00', 7, 401, 0, 0, 0, 1500, 0.5000, 'TL', 0, ''),
 (9, 0, '2026-12-11 10:30:00', 7, 500, 0, 0, 0, 2500, 0.8333, 'TL', 0, 'Fatura'),
 (10, 0, '2026-12-10 17:00:00', 5, 305, 0, 0, 0, -50000, -16.6667, 'TL', 0, 'Ödeme'),
 (11, 0, '2026-12-10 17:30:00', 5, 200, 1002, 0, 14.0000, 0, 14.0000, 'HAS', 0, 'Alış'),
 (12, 0, '2026-12-11 17:00:00', 5, 355, 1009, 0, 10.0000, 0, 9.5000, 'HAS', 0, 'Toptancıya iade');

INSERT INTO HanTez VALUES (1, 'Mehmet', 'Kaya'), (2, 'Zeynep', NULL);
INSERT INTO SatisD2 VALUES (1, 5001, 1, 7001), (2, 5002, 2, 7002), (3, 5003, 1, 7003), (4, 5004, 2, 7004);
INSERT INTO SatisD VALUES (7001, 'TL'), (7002, 'KK'), (7003, 'TL'), (7004, 'HAS');

INSERT INTO AltinFiyatlari VALUES (1, 'HAS', 3000, 2950, 'TL'), (2, '22 Ayar', 2780, 2700, 'TL'), (3, 'Çeyrek', 4950, 4850, 'TL');
INSERT INTO DovizD VALUES
 (1, 'USD', 36.8000, 36.6000, '2026-12-10 00:00:00'), (2, 'EUR', 39.6000, 39.4000, '2026-12-10 00:00:00'),
 (3, 'USD', 37.0000, 36.8000, '2026-12-11 00:00:00'), (4, 'EUR', 39.9000, 39.7000, '2026-12-11 00:00:00');

INSERT INTO firmabak VALUES
 (1, 8, 150000, 40000, 'TL'), (2, 9, 25.5000, 5.0000, 'HAS'), (3, 10, 30000, 0, 'TL'),
 (4, 11, 80000, 20000, 'TL.'), (5, 8, 1000, 0, 'USD');

INSERT INTO Hareket VALUES (9001, 8, 1);
INSERT INTO Malzeme VALUES
 (8, 1, '22 Ayar Hurda', 0.9160, 0.9000, 'HAS', 101, 22),
 (8, 2, '14 Ayar Hurda', 0.5850, 0.5500, 'HAS', 102, 14),
 (7, 1, '24 Ayar Külçe Parça', 0.9950, 1.0000, 'HAS', 103, 24);
INSERT INTO Bakiye VALUES (1, 101, 120.5000, 20.5000, 'HAS'), (2, 102, 45.2000, 45.2000, 'HAS'), (3, 103, 30.0000, 12.7500, 'GR');

INSERT INTO Tamir VALUES (1, 'Yüzük ölçü büyütme', '2026-12-10 13:00:00');
