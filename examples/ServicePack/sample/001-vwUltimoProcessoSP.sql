CREATE VIEW vwUltimoProcessoSP AS
SELECT  Id, SP, Status, Data
FROM    LxProcessoSP
WHERE   Id = (SELECT MAX(Id) FROM LxProcessoSP)
GO
SELECT Id, SP FROM vwUltimoProcessoSP
GO
