-- A tenant database (one per company in mode 4; in modes 1 to 3 run it in the main database too).
-- Plain T-SQL, GO between batches: sqlcmd -d <db> -i db/tenant.sql

CREATE TABLE Machines (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50) NOT NULL,
    MachineAlias nvarchar(100) NULL,
    Area varchar(50) NULL,
    AreaName nvarchar(100) NULL,
    devType int NOT NULL DEFAULT 0,
    devTypeUse varchar(50) NULL,
    inout int NOT NULL DEFAULT 0,
    InSchool int NOT NULL DEFAULT 0,
    PZNO varchar(50) NULL,
    EnableFk varchar(10) NULL,
    IP varchar(50) NULL,
    usercount int NULL,
    edition varchar(100) NULL,
    CNTTimes datetime NULL,
    Deleted int NOT NULL DEFAULT 0
)
GO
CREATE TABLE EmpInfo (
    EmpId int IDENTITY(1,1) PRIMARY KEY,
    DeptID int NOT NULL DEFAULT 0,
    Gonghao varchar(50) NULL,
    Kaoqinhao varchar(50) NULL,
    Name nvarchar(50) NULL,
    cardnumber varchar(50) NULL,
    Zhicheng nvarchar(50) NULL,
    PostID int NULL,
    Gangwei nvarchar(50) NULL,
    GWID int NULL,
    Shenfenzheng varchar(50) NULL,
    Xingbie nvarchar(10) NULL,
    Mingzu nvarchar(20) NULL,
    RuzhiRq varchar(20) NULL,
    LiZhiRq varchar(20) NULL,
    JiatingDz nvarchar(200) NULL,
    XianZhuDz nvarchar(200) NULL,
    IsBlack int NOT NULL DEFAULT 0,
    Status int NOT NULL DEFAULT 1,
    Memo nvarchar(200) NULL,
    AttCount int NULL,
    JobStatus nvarchar(50) NULL,
    FK bit NOT NULL DEFAULT 0,
    M6 varchar(20) NULL,
    M7 varchar(20) NULL,
    M8 varchar(20) NULL,
    M9 varchar(20) NULL,
    M15 nvarchar(20) NULL,
    inout int NULL,
    lasttime datetime NULL,
    UpdateTime datetime NOT NULL DEFAULT GETDATE(),
    OAUpdateTime datetime NULL,
    -- 工地: epidemic report flag (1 reported) and mobile number
    SJCS varchar(10) NULL,
    MobileNo nvarchar(50) NULL
)
GO
CREATE TABLE RsEmpPhoto (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NOT NULL,
    PhotoPath nvarchar(300) NULL
)
GO
CREATE TABLE AccessLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Category nvarchar(50) NULL,
    UserID int NULL,
    UserName nvarchar(50) NULL,
    ClientIP nvarchar(50) NULL,
    ClientName nvarchar(50) NULL,
    Level nvarchar(50) NULL,
    LogType nvarchar(50) NULL,
    Message nvarchar(max) NULL,
    LogDate datetime NULL
)
GO
-- device commands: OperSing 0 pending, 1 done, negative failed
CREATE TABLE MachineOperComm (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50) NOT NULL,
    CommandNum int NOT NULL,
    EmpID int NULL,
    Kaoqinhao varchar(50) NULL,
    OperSing int NOT NULL DEFAULT 0,
    remark nvarchar(500) NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE(),
    OperTime datetime NULL
)
GO
-- who is on which device
CREATE TABLE MachineEmp (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50) NOT NULL,
    EmpID int NULL,
    Kaoqinhao varchar(50) NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- attendance records as devices send them, and as P_KqJLDeal keeps them
CREATE TABLE KqJLLS_temp (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BadgeNumber varchar(50) NULL, CheckTime datetime NULL, CheckType int NULL, NerifyCode varchar(10) NULL,
    MachineID int NULL, AreaID int NULL, machine_sn varchar(50) NULL, cardid varchar(50) NULL, door varchar(10) NULL,
    inout int NULL, DeptID int NULL, Sensorid varchar(50) NULL, temperature decimal(5,1) NULL, flag int NULL,
    everyday int NULL, Photopath nvarchar(300) NULL, Photoname nvarchar(200) NULL
)
GO
CREATE TABLE KqJLLS1Days (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BadgeNumber varchar(50) NULL, CheckTime datetime NULL, CheckType int NULL, NerifyCode varchar(10) NULL,
    MachineID int NULL, AreaID int NULL, machine_sn varchar(50) NULL, inout int NULL, DeptID int NULL,
    temperature decimal(5,1) NULL, everyday int NULL, Photopath nvarchar(300) NULL, Photoname nvarchar(200) NULL
)
GO
CREATE TABLE kqphotoes_temp (
    ID int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50) NULL, checktime datetime NULL, photopath nvarchar(300) NULL, photoname nvarchar(200) NULL,
    machine_sn varchar(50) NULL, flag int NULL, webip varchar(50) NULL, DeptID int NULL, temperature decimal(5,1) NULL
)
GO
CREATE TABLE kqphotoes (
    ID int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50) NULL, checktime datetime NULL, photopath nvarchar(300) NULL, photoname nvarchar(200) NULL,
    machine_sn varchar(50) NULL, DeptID int NULL, temperature decimal(5,1) NULL
)
GO
CREATE TABLE KqTemperature (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NULL, MachineID int NULL, Area int NULL, Temperature decimal(5,1) NULL, checktime datetime NULL,
    photopath nvarchar(300) NULL, photoname nvarchar(200) NULL, EveryDay int NULL
)
GO
CREATE TABLE SSRoomKqJl (
    ID int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50) NULL, checktime datetime NULL, checktype int NULL, machine_sn varchar(50) NULL,
    machineID int NULL, AreaID varchar(50) NULL, empid int NULL, inout int NULL
)
GO
CREATE TABLE MeetingAttenJL (
    ID int IDENTITY(1,1) PRIMARY KEY,
    badgenumber varchar(50) NULL, checktime datetime NULL, checktype int NULL, machine_sn varchar(50) NULL,
    MachineID int NULL, AreaID varchar(50) NULL, flag int NULL, inout int NULL, EmpID int NULL
)
GO
CREATE TABLE wmMjjl (
    ID int IDENTITY(1,1) PRIMARY KEY,
    checktime datetime NULL, type int NULL, DevSN varchar(50) NULL, badgenumber varchar(50) NULL,
    FromTable varchar(50) NULL, EmpID int NULL, InOut int NULL
)
GO
-- visitor in/out records and visitor ID photos
CREATE TABLE FKEmpInOut (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NULL, Kaoqinhao varchar(50) NULL, Checktime datetime NULL, recordInOrOut int NULL, MachineID int NULL,
    EveryDay int NULL, addtime datetime NULL DEFAULT GETDATE(), temperature decimal(5,1) NULL, JKM int NULL,
    Photopath nvarchar(300) NULL, Photoname nvarchar(200) NULL
)
GO
CREATE TABLE FKUserDetail (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Shenfenzheng varchar(50) NOT NULL, Name nvarchar(50) NULL, ImageUrl nvarchar(300) NULL, ImageZJUrl nvarchar(300) NULL,
    AddTime datetime NULL, Remark nvarchar(100) NULL, IsBlack bit NOT NULL DEFAULT 0
)
GO
-- verification log (face, ID card, QR and health code checks)
CREATE TABLE MachineYzList (
    ID int IDENTITY(1,1) PRIMARY KEY,
    YzType int NULL, CheckTime datetime NULL, Shenfenzheng varchar(50) NULL, Name nvarchar(50) NULL, JKM int NULL,
    temperature decimal(5,1) NULL, EmpID int NULL, DeptID int NULL, machine_sn varchar(50) NULL, MachineID int NULL,
    InSchool int NULL, AllowOpen bit NULL, IsBlack bit NULL, CompareResult int NULL, EmpPhoto nvarchar(300) NULL,
    EmpPhotoNow nvarchar(300) NULL, guoKangCodeAddr nvarchar(200) NULL, guoKangCodeDate nvarchar(50) NULL,
    region nvarchar(100) NULL, szAreaCode nvarchar(50) NULL, szVersion nvarchar(50) NULL, nucleicAcidOrgan nvarchar(100) NULL,
    nucleicAcidTime datetime NULL, nucleicAcidTest nvarchar(50) NULL, vaccineStatus nvarchar(50) NULL
)
GO
-- approved leave (请假): who may pass a gate when
CREATE TABLE KqJiaQinList (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NOT NULL, QJType nvarchar(50) NULL, StartTime datetime NOT NULL, EndTime datetime NOT NULL
)
GO
-- moves the devices' attendance records into the attendance table
CREATE PROCEDURE P_KqJLDeal
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @maxId int
    SELECT @maxId = MAX(ID) FROM KqJLLS_temp
    IF @maxId IS NULL RETURN 0
    INSERT INTO KqJLLS1Days (BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, inout, DeptID, temperature, everyday, Photopath, Photoname)
    SELECT BadgeNumber, CheckTime, CheckType, NerifyCode, MachineID, AreaID, machine_sn, inout, DeptID, temperature,
           ISNULL(everyday, CONVERT(varchar(8), CheckTime, 112)), Photopath, Photoname
    FROM KqJLLS_temp t
    WHERE ID <= @maxId AND NOT EXISTS (SELECT 1 FROM KqJLLS1Days d WHERE d.BadgeNumber = t.BadgeNumber AND d.CheckTime = t.CheckTime)
    DELETE FROM KqJLLS_temp WHERE ID <= @maxId
    RETURN 0
END
GO
-- moves the devices' attendance photos into the photo table
CREATE PROCEDURE P_KqPhotoesDeal
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @maxId int
    SELECT @maxId = MAX(ID) FROM kqphotoes_temp
    IF @maxId IS NULL RETURN 0
    INSERT INTO kqphotoes (badgenumber, checktime, photopath, photoname, machine_sn, DeptID, temperature)
    SELECT badgenumber, checktime, photopath, photoname, machine_sn, DeptID, temperature FROM kqphotoes_temp WHERE ID <= @maxId
    DELETE FROM kqphotoes_temp WHERE ID <= @maxId
    RETURN 0
END
GO
-- leave check: @open = 1 when an approved leave covers @Now, with the texts to speak and show
CREATE PROCEDURE P_CallBackQJ
    @EmpId int,
    @Now datetime,
    @ttsModContent varchar(500) OUTPUT,
    @displayModContent varchar(500) OUTPUT,
    @open bit OUTPUT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @name nvarchar(50), @qjType nvarchar(50), @endTime datetime
    SELECT @name = Name FROM EmpInfo WHERE EmpId = @EmpId
    SELECT TOP 1 @qjType = QJType, @endTime = EndTime FROM KqJiaQinList
    WHERE EmpID = @EmpId AND StartTime <= @Now AND EndTime >= @Now ORDER BY EndTime DESC
    IF @endTime IS NULL
    BEGIN
        SET @open = 0
        SET @ttsModContent = ISNULL(@name, '') + '无请假'
        SET @displayModContent = ISNULL(@name, '') + ' 无请假记录'
    END
    ELSE
    BEGIN
        SET @open = 1
        SET @ttsModContent = ISNULL(@name, '') + '请假' + ISNULL(@qjType, '')
        SET @displayModContent = ISNULL(@name, '') + ' ' + ISNULL(@qjType, '') + ' 至 ' + CONVERT(varchar(16), @endTime, 120)
    END
    RETURN 0
END
GO
