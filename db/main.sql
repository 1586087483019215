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
