-- OperationsManager database of the SQL Server stand-in: the columns that SCOMMonitorReset's
-- query and the SCOM SDK stand-in read and write. Times are UTC text 'yyyy-MM-dd HH:mm:ss'.
CREATE TABLE MonitoringObject (
    Id TEXT PRIMARY KEY,
    DisplayName TEXT,
    Path TEXT,
    HealthState INTEGER NOT NULL DEFAULT 2,
    InMaintenanceMode INTEGER NOT NULL DEFAULT 0,
    IsAvailable INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Alert (
    Id TEXT PRIMARY KEY,
    MonitoringObjectId TEXT NOT NULL REFERENCES MonitoringObject (Id),
    AlertStringName TEXT,
    Description TEXT,
    IsMonitorAlert INTEGER NOT NULL DEFAULT 1,
    ResolutionState INTEGER NOT NULL DEFAULT 0,
    TimeResolved TEXT,
    ResolvedBy TEXT,
    LastModified TEXT NOT NULL DEFAULT (datetime('now')),
    Comment TEXT,
    TfsWorkItemOwner TEXT,
    CustomField1 TEXT, CustomField2 TEXT, CustomField3 TEXT, CustomField4 TEXT, CustomField5 TEXT,
    CustomField6 TEXT, CustomField7 TEXT, CustomField8 TEXT, CustomField9 TEXT, CustomField10 TEXT
);

CREATE VIEW AlertView AS
SELECT Alert.*,
    MonitoringObject.DisplayName AS MonitoringObjectDisplayName,
    MonitoringObject.Path AS MonitoringObjectPath,
    MonitoringObject.HealthState AS MonitoringObjectHealthState,
    MonitoringObject.InMaintenanceMode AS MonitoringObjectInMaintenanceMode
FROM Alert JOIN MonitoringObject ON MonitoringObject.Id = Alert.MonitoringObjectId;
