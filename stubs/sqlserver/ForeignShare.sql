-- Stands in for the futures database ForeignShare on SQL Server (SQLite dialect), read by ContractManager.
-- Contracts are yymm: 1912 has expired, 3012 and 3101 have not; exchange 30's contracts never expire.
CREATE TABLE TExchange (FExchangeID INT, FExchangeNo NVARCHAR(10), FEnabled NVARCHAR(1));
INSERT INTO TExchange VALUES (1, 'CME', 'Y'), (2, 'HKEX', 'Y'), (30, 'LME', 'Y');
CREATE TABLE TCommodity (FCommodityID INT, FCommodityNo NVARCHAR(20), FCommodityType NVARCHAR(1),
    FExchangeID INT, FExchangeNo2 NVARCHAR(10), FRemark NVARCHAR(50));
INSERT INTO TCommodity VALUES (1, 'CL', 'F', 1, 'NYMEX', ',0:1,'), (2, 'ES', 'F', 1, NULL, ',0:0,'),
    (3, 'HSI', 'F', 2, '', ',0:1,'), (4, 'HSO', 'O', 2, '', ',0:0,'), (5, 'CA', 'F', 30, NULL, ',0:0,');
CREATE TABLE TContract (FCommodityID INT, FContractNo NVARCHAR(20));
INSERT INTO TContract VALUES (1, '1912'), (1, '3012'), (1, '3101'), (2, '1912'), (2, '3012'), (3, '3012'),
    (4, '1912C20000'), (4, '3012C20000'), (5, '3M');
CREATE TABLE TActiveOption (exchangeNo NVARCHAR(10), commodityNo NVARCHAR(20), contractNo NVARCHAR(20),
    tradeVol INT, insertDate NVARCHAR(20));
INSERT INTO TActiveOption VALUES ('HKEX', 'HSO', '3012C20000', 120, '2026-01-05');
CREATE TABLE S_ZD_GetAllUseContract (code NVARCHAR(40), FExchangeNo NVARCHAR(10), FContractNo NVARCHAR(20),
    ContractFName NVARCHAR(50), FCommodityNo NVARCHAR(20), CommodityFName NVARCHAR(50), FCommodityType NVARCHAR(1),
    CommodityFCurrencyNo NVARCHAR(10), CurrencyFName NVARCHAR(20), FProductDot DECIMAL(18,4), FUpperTick DECIMAL(18,4),
    FName NVARCHAR(50), FPrice DECIMAL(18,4), FTradeMonth NVARCHAR(10), FDotNum INT, FLowerTick DECIMAL(18,4),
    FDotNum_Carry INT, FUpperTick_Carry DECIMAL(18,4), FFirstNoticeDay NVARCHAR(10), FFreezenPercent DECIMAL(18,4),
    FFreezenMoney DECIMAL(18,4), FFeeMoney DECIMAL(18,4), FFeePercent DECIMAL(18,4));
INSERT INTO S_ZD_GetAllUseContract VALUES
    ('CL3012', 'CME', '3012', '原油3012', 'CL', '原油', 'F', 'USD', '美元', 1000, 0.01, 'NYMEX', 71.25, '3012', 2, 0.01, 2, 0.01, '301120', 0, 5000, 2.5, 0),
    ('CL3101', 'CME', '3101', '原油3101', 'CL', '原油', 'F', 'USD', '美元', 1000, 0.01, 'NYMEX', 70.5, '3101', 2, 0.01, 2, 0.01, '301220', 0, 5000, 2.5, 0),
    ('ES3012', 'CME', '3012', 'E-mini S&P 3012', 'ES', 'E-mini S&P', 'F', 'USD', '美元', 50, 0.25, 'CME', 5012.75, '3012', 2, 0.25, 2, 0.25, '', 0, 12000, 2, 0),
    ('HSI3012', 'HKEX', '3012', 'Hang Seng 3012', 'HSI', 'Hang Seng', 'F', 'HKD', '港币', 50, 1, 'HKEX', 19850, '3012', 0, 1, 0, 1, '', 0, 90000, 30, 0),
    ('HSO3012C20000', 'HKEX', '3012C20000', 'HSI Call 20000', 'HSO', 'HSI Options', 'O', 'HKD', '港币', 50, 1, 'HKEX', 412, '3012', 0, 1, 0, 1, '', 0, 0, 10, 0),
    ('CA3M', 'LME', '3M', 'Copper 3M', 'CA', 'Copper', 'F', 'USD', '美元', 25, 0.5, 'LME', 9120.5, '3M', 1, 0.5, 1, 0.5, '', 0.1, 0, 0, 0.0002);
-- History.Lib's trade-date schedule: FTradeDateFlag 'a' sends the product's trade date, FOpenTime is the
-- opening time HHmm, FCrossDay the days its session crosses. KRX stands for the products skipped by name.
ALTER TABLE TCommodity ADD COLUMN FTradeDateFlag NVARCHAR(1);
ALTER TABLE TCommodity ADD COLUMN FOpenTime NVARCHAR(4);
ALTER TABLE TCommodity ADD COLUMN FCrossDay INT;
INSERT INTO TCommodity (FCommodityID, FCommodityNo, FCommodityType, FExchangeID) VALUES (6, 'KRX', 'F', 2);
UPDATE TCommodity SET FTradeDateFlag = 'a', FOpenTime = '0700', FCrossDay = 0;
UPDATE TCommodity SET FTradeDateFlag = 'n' WHERE FCommodityNo = 'HSO';
UPDATE TCommodity SET FCrossDay = 1 WHERE FCommodityNo = 'CA';
