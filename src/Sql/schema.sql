-- Tables the service reads and writes in MariaDB: the queue, the activity log and the thresholds.
CREATE DATABASE IF NOT EXISTS TelvodexExternal;
CREATE DATABASE IF NOT EXISTS DatamanExternal;
CREATE DATABASE IF NOT EXISTS threshold;

CREATE TABLE IF NOT EXISTS TelvodexExternal.MessageQueues (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Type VARCHAR(100) NOT NULL,
    Details LONGTEXT NULL,
    Status VARCHAR(50) NOT NULL,
    Message VARCHAR(255) NULL,
    RetryCount INT NOT NULL DEFAULT 0,
    CreatedUtcDateTime DATETIME NOT NULL,
    UpdatedUtcDateTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS DatamanExternal.ActivityLog (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Action VARCHAR(255) NOT NULL,
    Status VARCHAR(50) NOT NULL,
    Details TEXT NULL,
    CreatedUtcDateTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS threshold.threshold_registry (
    Id CHAR(36) PRIMARY KEY,
    Type VARCHAR(100) NOT NULL,
    DefaultValue VARCHAR(100) NULL,
    DefaultValue2 VARCHAR(100) NULL,
    LastUpdatedUtcDateTime DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS threshold.entity_threshold (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    EntityType VARCHAR(50) NOT NULL,
    EntityId VARCHAR(100) NOT NULL,
    ThresholdId CHAR(36) NOT NULL,
    Value VARCHAR(100) NULL,
    Value2 VARCHAR(100) NULL,
    LastUpdatedUtcDateTime DATETIME(3) NOT NULL,
    CompanyId BIGINT NOT NULL,
    IncludeInReporting INT NOT NULL DEFAULT 1
);
