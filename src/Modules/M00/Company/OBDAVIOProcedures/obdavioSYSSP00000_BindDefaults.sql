-- Run by the installer after each install: binds the defaults of the installation table in the
-- company. Its columns take no default (the installer writes every column), so none is bound.
DROP PROCEDURE IF EXISTS obdavioSYSSP00000_BindDefaults
GO
CREATE PROCEDURE obdavioSYSSP00000_BindDefaults AS
SET NOCOUNT ON
