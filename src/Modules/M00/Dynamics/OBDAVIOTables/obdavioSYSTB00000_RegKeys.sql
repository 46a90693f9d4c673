-- Registration details and the installed version, one row, read and written by the installer.
CREATE TABLE obdavioSYSTB00000_RegKeys (
    CMPNYNAM char(65) NOT NULL,
    MXNUISYS int NOT NULL,
    obdavioFLST_RegKey_1 varchar(255) NOT NULL,
    obdavioFLST_RegKey_2 varchar(255) NOT NULL,
    obdavioFLST_RegKey_3 varchar(255) NOT NULL,
    obdavioFLST_RegKey_4 varchar(255) NOT NULL,
    obdavioFLST_RegKey_5 varchar(255) NOT NULL,
    versionMajor smallint NOT NULL,
    versionMinor smallint NOT NULL,
    versionBuild smallint NOT NULL)
