CREATE TABLE TrackerUser (
    TrackerUserName VARCHAR(128) NOT NULL PRIMARY KEY,
    TrackerUserPassword VARCHAR(128),
    AdjusterPub VARCHAR(16),
    AdjusterId INTEGER
);

CREATE TABLE ClaimStatus (
    ClaimPub VARCHAR(16) NOT NULL,
    ClaimId INTEGER NOT NULL,
    OpenCount INTEGER NOT NULL,
    AdjusterPub VARCHAR(16),
    AdjusterId INTEGER,
    Contacted DATETIME,
    ContactedExported DATETIME,
    Appointment DATETIME,
    AppointmentExported DATETIME,
    Inspected DATETIME,
    InspectedExported DATETIME,
    Reserves DATETIME,
    ReservesExported DATETIME,
    Closed DATETIME,
    PRIMARY KEY (ClaimPub, ClaimId, OpenCount)
);

CREATE TABLE AdjActivity (
    ClaimPub VARCHAR(16) NOT NULL,
    ClaimId INTEGER NOT NULL,
    AdjActivityPub VARCHAR(16) NOT NULL,
    AdjActivityId INTEGER NOT NULL,
    AdjusterPub VARCHAR(16),
    AdjusterId INTEGER,
    AdjActivityGuid BINARY(16),
    DateTime DATETIME,
    Description TEXT,
    AdjActivityExported DATETIME,
    PRIMARY KEY (AdjActivityPub, AdjActivityId)
);

CREATE TABLE LocalCounter (
    Pub VARCHAR(16) NOT NULL,
    TableName VARCHAR(128) NOT NULL,
    Counter INTEGER NOT NULL,
    PRIMARY KEY (Pub, TableName)
);
