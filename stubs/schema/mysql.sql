-- Stand-in for the site database's own tables that PatchTool and the script VM write to
-- (history, applied script hashes, component versions, customization projects), MySQL/MariaDB.
CREATE TABLE IF NOT EXISTS UPHistory (
  UpdateID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Host VARCHAR(255) NULL,
  Started DATETIME(6) NULL,
  Finished DATETIME(6) NULL
);
CREATE TABLE IF NOT EXISTS UPHistoryComponents (
  UpdateID INT NOT NULL,
  ComponentName VARCHAR(255) NOT NULL,
  ComponentType CHAR(1) NOT NULL,
  FromVersion VARCHAR(50) NULL,
  ToVersion VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS UPScripts (
  UpdateID INT NOT NULL,
  ScriptHash VARCHAR(100) NOT NULL,
  FileReference VARCHAR(1000) NULL,
  ExecuteMethod VARCHAR(100) NULL,
  SecondsSpent DOUBLE NULL
);
CREATE TABLE IF NOT EXISTS Version (
  ComponentName VARCHAR(255) NOT NULL,
  ComponentType CHAR(1) NOT NULL,
  Version VARCHAR(50) NOT NULL,
  Hash VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS CustProject (
  CompanyID INT NOT NULL,
  ProjID INT NOT NULL,
  Name VARCHAR(255) NOT NULL,
  Level INT NULL
);
CREATE TABLE IF NOT EXISTS CustObject (
  CompanyID INT NOT NULL,
  ProjectID INT NOT NULL,
  Name VARCHAR(255) NOT NULL,
  Type VARCHAR(50) NOT NULL,
  IsDisabled TINYINT NULL
);
