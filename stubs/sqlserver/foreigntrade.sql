-- Stands in for the trade database foreigntrade on SQL Server (SQLite dialect): its TLastPrice,
-- read by ContractManager.getLastPrxFromDB as foreigntrade.dbo.TLastPrice.
CREATE TABLE TLastPrice (FExchangeNo NVARCHAR(10), FCommodityNo NVARCHAR(20), FContractNo NVARCHAR(20), FLastPrice DECIMAL(18,4));
INSERT INTO TLastPrice VALUES ('CME', 'CL', '3012', 71.32), ('CME', 'ES', '3012', 5015.5), ('HKEX', 'HSI', '3012', 19872);
