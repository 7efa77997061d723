-- Stands in for the stock database Stock on SQL Server (SQLite dialect), read by ContractManager in STOCK mode.
CREATE TABLE TExchange (FExchangeID INT, FExchangeNo NVARCHAR(10), FEnabled NVARCHAR(1));
INSERT INTO TExchange VALUES (1, 'SEHK', 'Y'), (2, 'SZSE', 'N');
CREATE TABLE TCommodity (FCommodityID INT, FCommodityNo NVARCHAR(20), FCommodityType NVARCHAR(1), FExchangeID INT);
INSERT INTO TCommodity VALUES (1, '00700', 'S', 1), (2, '00005', 'S', 1), (3, '000001', 'S', 2);
CREATE TABLE S_ZD_GetAllUseContract (code NVARCHAR(40), FExchangeNo NVARCHAR(10), FCommodityNo NVARCHAR(20),
    FCommodityType NVARCHAR(1), FPrice DECIMAL(18,4));
INSERT INTO S_ZD_GetAllUseContract VALUES ('00700', 'SEHK', '00700', 'S', 380.2), ('00005', 'SEHK', '00005', 'S', 65.15);
