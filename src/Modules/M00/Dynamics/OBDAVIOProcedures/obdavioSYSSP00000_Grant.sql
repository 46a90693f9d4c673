-- Run by the installer after each install: gives the ERP's users (role DYNGRP) the installation
-- tables in DYNAMICS.
DROP PROCEDURE IF EXISTS obdavioSYSSP00000_Grant
GO
CREATE PROCEDURE obdavioSYSSP00000_Grant AS
GRANT SELECT, INSERT, UPDATE, DELETE ON obdavioSYSTB00000_Install TO DYNGRP
GRANT SELECT, INSERT, UPDATE, DELETE ON obdavioSYSTB00000_RegKeys TO DYNGRP
