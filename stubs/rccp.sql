-- Stand-in data for servers that can't be had here, in their plainest form:
-- database rccp holds the RCCP tables that the SQL Server stand-in (RccpDB) serves and the Doris
-- stand-in reads as rccp.dbo.*; database log holds the table the Doris stand-in reads as
-- maria.log.*.
CREATE DATABASE IF NOT EXISTS rccp;
CREATE DATABASE IF NOT EXISTS log;

CREATE TABLE IF NOT EXISTS rccp.Companies (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.FFBranches (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    Name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.FFBranchOperatingHours (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    branchId BIGINT NOT NULL,
    Day INT NOT NULL,
    isDayOff BOOLEAN NOT NULL,
    StartTime DATETIME NULL,
    EndTime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS rccp.FFCameras (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    BranchId BIGINT NOT NULL,
    Serial VARCHAR(100) NOT NULL,
    CompanySerial VARCHAR(100) NULL,
    AllocationDateTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.FFVerificationStudyReports (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    FFCameraId BIGINT NOT NULL,
    Timestamp BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.ConnectedSensors (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    FFCameraId BIGINT NOT NULL,
    SensorType VARCHAR(100) NULL,
    SensorSerial VARCHAR(100) NOT NULL,
    Channel INT NULL,
    CreatedUtcDateTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.ServerIdentifications (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    Guid VARCHAR(36) NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.Rules (
    ID BIGINT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NULL,
    RuleType INT NOT NULL,
    Params LONGTEXT NULL,
    IsActive BOOLEAN NOT NULL DEFAULT 1,
    CompanyId BIGINT NOT NULL,
    MetaData TEXT NULL,
    CreatedUtcDateTime DATETIME NOT NULL,
    CreatedByUserEmail VARCHAR(255) NULL,
    Status VARCHAR(50) NULL,
    Application VARCHAR(100) NULL,
    EntityType VARCHAR(50) NULL,
    EntityId VARCHAR(100) NULL,
    StatusLastUpdatedUtcDateTime DATETIME NULL,
    HealthCheckStatus VARCHAR(50) NULL,
    HealthCheckStatusLastUpdatedUtcDateTime DATETIME NULL,
    LastUpdatedUtcDateTime DATETIME NULL,
    Version VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS rccp.EntityLicenceLinks (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    EntityLicenceId VARCHAR(100) NOT NULL,
    EntityType VARCHAR(50) NOT NULL,
    EntityId VARCHAR(100) NOT NULL,
    CreatedDateTime DATETIME(3) NOT NULL,
    LicenceType VARCHAR(50) NOT NULL,
    StartDateTime DATETIME(3) NOT NULL,
    ExpiryDateTime DATETIME(3) NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.CompanyAccessibleAppPages (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    PageId VARCHAR(100) NOT NULL,
    AppType INT NOT NULL,
    IsDefaultPage BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS rccp.CompanyFiles (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    CompanyId BIGINT NOT NULL,
    FileId VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS rccp.FFAreas (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL,
    BranchId BIGINT NOT NULL,
    IsDeleted BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS rccp.CounterHealthChecks (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    CompanySerial VARCHAR(100) NOT NULL,
    CompanyId BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS log.device_activity_log (
    Id BIGINT AUTO_INCREMENT PRIMARY KEY,
    DeviceSerial VARCHAR(100) NOT NULL,
    Message VARCHAR(100) NOT NULL,
    Detail VARCHAR(255) NULL,
    CreatedUtcDateTime DATETIME NOT NULL
);
