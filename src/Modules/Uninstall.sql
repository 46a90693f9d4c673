-- Removes the installation tables: run in a company, and in DYNAMICS once no company is left.
DROP TABLE IF EXISTS obdavioCOMTB_Install_Modules
DROP TABLE IF EXISTS obdavioSYSTB00000_Install
DROP TABLE IF EXISTS obdavioSYSTB00000_RegKeys
