-- Run by the installer after each install: gives the ERP's users (role DYNGRP) the installation
-- table in the company.
DROP PROCEDURE IF EXISTS obdavioSYSSP00000_Grant
GO
CREATE PROCEDURE obdavioSYSSP00000_Grant AS
GRANT SELECT, INSERT, UPDATE, DELETE ON obdavioCOMTB_Install_Modules TO DYNGRP
