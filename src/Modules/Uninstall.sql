-- Removes the installation tables and module 00's procedures: run in a company, and in DYNAMICS once no company is left.
DROP TABLE IF EXISTS obdavioCOMTB_Install_Modules
DROP TABLE IF EXISTS obdavioSYSTB00000_Install
DROP TABLE IF EXISTS obdavioSYSTB00000_RegKeys
DROP PROCEDURE IF EXISTS obdavioSYSSP00000_BindDefaults
DROP PROCEDURE IF EXISTS obdavioSYSSP00000_Grant
