-- The tables and views the Search service reads, in T-SQL that SQL Server and the SQL Server stand-in both run.

-- One row per changed column of a record (ColumnName null where no column applies); I, U or D.
CREATE TABLE DBChangeLog (
    DBChangeLogId INT NOT NULL PRIMARY KEY,
    PkTableName NVARCHAR(128) NOT NULL,
    PkValue INT NOT NULL,
    InsertUpdateDeleteCode NCHAR(1) NOT NULL,
    ColumnName NVARCHAR(128) NULL
);
GO
CREATE VIEW vDBChangeLogValue AS
    SELECT DBChangeLogId, PkTableName, PkValue, InsertUpdateDeleteCode, ColumnName FROM DBChangeLog;
GO

-- Assets (the Inventory search)
CREATE TABLE WORKSTAT (
    WS_NUM INT NOT NULL PRIMARY KEY,
    WS_NAME NVARCHAR(100) NULL,
    WS_USER NVARCHAR(100) NULL,
    WS_LOCATION NVARCHAR(100) NULL,
    WS_DEPT NVARCHAR(100) NULL,
    WS_PURCHASED DATETIME NULL
);
GO
-- The WORKSTAT columns whose changes are indexed
CREATE VIEW vSearchColumns$Workstat AS
    SELECT 'WORKSTAT' AS TableName, 'WS_NAME' AS ColumnName
    UNION ALL SELECT 'WORKSTAT', 'WS_USER'
    UNION ALL SELECT 'WORKSTAT', 'WS_LOCATION'
    UNION ALL SELECT 'WORKSTAT', 'WS_DEPT';
GO
CREATE TABLE WORKSTATION_AUDIT_HISTORY (
    WorkstationAuditId INT NOT NULL PRIMARY KEY,
    WS_NUM INT NOT NULL,
    AuditDate DATETIME NULL
);
GO
CREATE TABLE WORKSTATION_STICKY_COMPONENTS (
    WORKSTATIONSTICKYCOMPONENTID INT NOT NULL PRIMARY KEY,
    WS_NUM INT NOT NULL,
    WorkstationComponentId INT NULL
);
GO
-- The components of each asset (IsCurrent = 1 for those of the last audit)
CREATE TABLE WORKSTATION_COMPONENT (
    WorkstationComponentId INT NOT NULL PRIMARY KEY,
    WS_NUM INT NOT NULL,
    CompositePropertyName NVARCHAR(255) NOT NULL,
    ComponentDescription NVARCHAR(255) NULL,
    ComponentValue NVARCHAR(255) NULL,
    IsCurrent INT NOT NULL
);
GO
CREATE VIEW vWorkStatCompCurrent$Search AS
    SELECT WS_NUM AS ws_num, CompositePropertyName AS compositepropertyname,
        ComponentDescription AS componentdescription, ComponentValue AS componentvalue
    FROM WORKSTATION_COMPONENT WHERE IsCurrent = 1;
GO

-- Work orders (the WorkOrders search)
CREATE TABLE TASKS (
    WOID INT NOT NULL PRIMARY KEY,
    SUMMARY NVARCHAR(255) NULL,
    REQUESTOR NVARCHAR(100) NULL,
    TECHNICIAN NVARCHAR(100) NULL,
    TYPE NVARCHAR(50) NULL,
    STATUS NVARCHAR(50) NULL,
    OPEN_DATE DATETIME NULL
);
GO

-- The values of localized columns, per record and culture
CREATE TABLE LOCALIZED_COLUMN_VALUE (
    TableName NVARCHAR(128) NOT NULL,
    ColumnName NVARCHAR(128) NOT NULL,
    PkValue INT NOT NULL,
    Culture NVARCHAR(10) NOT NULL,
    LocalizedValue NVARCHAR(255) NULL,
    PRIMARY KEY (TableName, ColumnName, PkValue, Culture)
);
GO
