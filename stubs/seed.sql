-- Seed of the SQL Server stand-in (not SQL Server): what the ERP holds before any install.
-- Run by the stand-in at its start; each part only where it is missing.
IF NOT EXISTS (SELECT name FROM master..sysdatabases WHERE name = 'DYNAMICS') CREATE DATABASE DYNAMICS
IF NOT EXISTS (SELECT name FROM master..sysdatabases WHERE name = 'TWO') CREATE DATABASE TWO
IF NOT EXISTS (SELECT name FROM master..sysdatabases WHERE name = 'ABC') CREATE DATABASE ABC
GO
USE DYNAMICS
GO
IF NOT EXISTS (SELECT name FROM sysobjects WHERE name = 'SY01500')
BEGIN
    CREATE TABLE SY01500 (CMPANYID smallint NOT NULL, CMPNYNAM char(65) NOT NULL, INTERID char(5) NOT NULL)
    INSERT INTO SY01500 (CMPANYID, CMPNYNAM, INTERID) VALUES (1, 'Fabrikam, Inc.', 'TWO')
    INSERT INTO SY01500 (CMPANYID, CMPNYNAM, INTERID) VALUES (2, 'ABC Trading Ltd', 'ABC')
    INSERT INTO SY01500 (CMPANYID, CMPNYNAM, INTERID) VALUES (3, 'Closed Company', 'OLD')
END
