-- The main database: tenants (Enterprise) and what is shared. Run in the connection's database:
-- sqlcmd -d KS -i db/main.sql ; in modes 1 to 3 run db/tenant.sql there too.

CREATE TABLE Enterprise (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Code varchar(50) NOT NULL,
    DBName varchar(50) NOT NULL,
    Memo nvarchar(100) NULL,
    Status int NOT NULL DEFAULT 1,
    RegDate datetime NULL,
    EndDate datetime NULL
)
GO
-- serial numbers of devices that called in
CREATE TABLE Machines_sn (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50) NOT NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- device areas (Machines.Area holds the ID) and visitor registrations that ID-card gates check
CREATE TABLE MachineArea (
    ID int PRIMARY KEY,
    AreaName nvarchar(100) NOT NULL,
    ParentID int NULL
)
GO
CREATE TABLE FkVisit (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(50) NULL,
    Shenfenzheng varchar(50) NOT NULL,
    Kaoqinhao varchar(50) NULL,
    EmpID varchar(50) NULL,
    StartTime datetime NOT NULL,
    EndTime datetime NOT NULL,
    AuditState varchar(10) NULL,
    IsAuth bit NOT NULL DEFAULT 0,
    AreaName nvarchar(100) NULL,
    FkState varchar(10) NULL
)
GO
