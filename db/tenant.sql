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
    bindinglock varchar(20) NULL,
    -- device settings (AI box channels are inserted with them)
    ConnectType int NULL, MachineNumber nvarchar(50) NULL, ProduceKind int NULL, AUTODEL int NULL, ErrorDelay int NULL,
    Delay int NULL, ResLogDay int NULL, ResLogDelCount int NULL, ResLogCount int NULL, TransTimes nvarchar(100) NULL,
    TransInterval int NULL, TransFlag int NULL, Realtime int NULL, Encrypt int NULL, UserStamp int NULL, TempStamp int NULL,
    webport int NULL, webport_bianface int NULL,
    Deleted int NOT NULL DEFAULT 0,
    ModifyTime datetime NOT NULL DEFAULT GETDATE(),
    -- WO cloud sync: -1 new, 0 added, 1 updated, 2 deleted; time of the last push
    UP_Status_WO int NOT NULL DEFAULT -1,
    UP_Time_WO datetime NULL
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
    ShoujiHaoma varchar(20) NULL,
    EmpPhotoNow nvarchar(300) NULL,
    M19 nvarchar(20) NULL,
    ModifyTime datetime NOT NULL DEFAULT GETDATE(),
    -- WO cloud sync: status as in Machines, person guid, failed pushes and the last error
    UP_Status_WO int NOT NULL DEFAULT -1,
    UP_Time_WO datetime NULL,
    UP_GuID_WO varchar(36) NULL,
    UP_Times_WO int NOT NULL DEFAULT 0,
    UP_Error_WO nvarchar(150) NULL,
    -- 工地: epidemic report flag (1 reported)
    SJCS varchar(10) NULL
)
GO
CREATE TABLE RsEmpPhoto (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NOT NULL,
    PhotoPath nvarchar(300) NULL,
    ByteData varbinary(max) NULL,
    ModifyTime datetime NOT NULL DEFAULT GETDATE()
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
    OperTime datetime NULL,
    MachineID int NULL,
    EmpName nvarchar(50) NULL,
    TimeID int NULL,
    CreaterTime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- who is on which device (face locks: IC = key code, comid = command, isstate > 0 active, -1 removed)
CREATE TABLE MachineEmp (
    ID int IDENTITY(1,1) PRIMARY KEY,
    machine_sn varchar(50) NOT NULL,
    EmpID int NULL,
    Kaoqinhao varchar(50) NULL,
    MacEmpName nvarchar(50) NULL,
    DeptID int NULL,
    IC varchar(50) NULL,
    IdCard varchar(50) NULL,
    hasface int NULL,
    comid int NULL,
    face_template nvarchar(max) NULL,
    isstate int NOT NULL DEFAULT 1,
    AddTime datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE DeptInfo (
    DeptID int NOT NULL PRIMARY KEY,
    DeptName nvarchar(100) NULL,
    Deleted int NOT NULL DEFAULT 0
)
GO
-- cards and verification modes of the employees
CREATE TABLE MachineUser (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpId int NOT NULL,
    EmpCard varchar(50) NULL,
    yzfs varchar(20) NULL,
    ModifyTime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- access time periods (MachineOperComm.TimeID)
CREATE TABLE wmAcTime (
    ID int IDENTITY(1,1) PRIMARY KEY,
    bTime1 datetime NULL, eTime1 datetime NULL, bTime2 datetime NULL, eTime2 datetime NULL, bTime3 datetime NULL, eTime3 datetime NULL
)
GO
-- switches, e.g. SysType 5 'Mac_HSUpload' = '1': the tenant is synced with the WO cloud
CREATE TABLE SysParam (
    ID int IDENTITY(1,1) PRIMARY KEY,
    SysType int NOT NULL,
    ParaName varchar(50) NOT NULL,
    ParaValue nvarchar(200) NULL
)
GO
-- canteen companies (Machines.PZNO)
CREATE TABLE cyQiYu (
    ID int IDENTITY(1,1) PRIMARY KEY,
    QyNO varchar(50) NOT NULL
)
GO
-- messages pushed by face locks (CreateTime as the lock sent it)
CREATE TABLE BackMachine (
    ID int IDENTITY(1,1) PRIMARY KEY,
    MsyTypeID int NOT NULL,
    MsyTypeName nvarchar(50) NULL,
    DeviceCode varchar(50) NOT NULL,
    CreateTime varchar(50) NULL,
    Content nvarchar(max) NULL,
    MsgId varchar(100) NULL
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
-- 食堂 (canteen). 消费卡: YE 现金余额, BZYE 补助余额, CardLevel = cyCardClass.ID, Status 0 正常 1 挂失 2 注销
CREATE TABLE cyCard (
    ID int IDENTITY(1,1) PRIMARY KEY,
    CardName varchar(50) NOT NULL, Empid int NOT NULL, YE decimal(18,2) NOT NULL DEFAULT 0, BZYE decimal(18,2) NOT NULL DEFAULT 0,
    CardLevel int NOT NULL DEFAULT 1, Status int NOT NULL DEFAULT 0
)
GO
-- 卡类: for meal N (C00N) the fixed price djeN (0 = the terminal's amount), the surcharge wbdkjeN, the count
-- limit CCCSLimitN and the price formula djeNGs of a second and later purchase; wbyxjc 未报餐允许就餐,
-- zk 折扣 (10 = none); limits: DCXE 单次金额, RXE 日金额, RXCS 日次数 (0 = none), ZDYE 最低余额
CREATE TABLE cyCardClass (
    ID int PRIMARY KEY, Name nvarchar(50) NULL,
    dje1 decimal(18,2) NOT NULL DEFAULT 0, dje2 decimal(18,2) NOT NULL DEFAULT 0, dje3 decimal(18,2) NOT NULL DEFAULT 0, dje4 decimal(18,2) NOT NULL DEFAULT 0,
    wbdkje1 decimal(18,2) NOT NULL DEFAULT 0, wbdkje2 decimal(18,2) NOT NULL DEFAULT 0, wbdkje3 decimal(18,2) NOT NULL DEFAULT 0, wbdkje4 decimal(18,2) NOT NULL DEFAULT 0,
    CCCSLimit1 int NOT NULL DEFAULT 0, CCCSLimit2 int NOT NULL DEFAULT 0, CCCSLimit3 int NOT NULL DEFAULT 0, CCCSLimit4 int NOT NULL DEFAULT 0,
    dje1Gs nvarchar(500) NULL, dje2Gs nvarchar(500) NULL, dje3Gs nvarchar(500) NULL, dje4Gs nvarchar(500) NULL,
    wbyxjc bit NOT NULL DEFAULT 1, zk decimal(4,2) NOT NULL DEFAULT 10,
    DCXE decimal(18,2) NOT NULL DEFAULT 0, RXE decimal(18,2) NOT NULL DEFAULT 0, RXCS int NOT NULL DEFAULT 0, ZDYE decimal(18,2) NOT NULL DEFAULT 0
)
GO
-- 餐次: XH C001..C004 from KSSJ to JSSJ ('HH:mm:ss')
CREATE TABLE cyCanCi (
    ID int IDENTITY(1,1) PRIMARY KEY,
    XH varchar(10) NOT NULL, Name nvarchar(20) NULL, KSSJ varchar(8) NOT NULL, JSSJ varchar(8) NOT NULL
)
GO
-- 消费机: JH 机号 and its fee rule: admin_pwd 签名密钥, groups 可消费卡类 (comma-separated),
-- repeat_face_time seconds in which a card's second purchase is refused (0 = none)
CREATE TABLE cyDEVICE (
    ID int IDENTITY(1,1) PRIMARY KEY,
    JH int NOT NULL, machine_sn varchar(50) NOT NULL, admin_pwd varchar(50) NULL, groups varchar(200) NULL,
    repeat_face_time int NOT NULL DEFAULT 0
)
GO
-- 报餐: the employee booked meal cc on bcrq ('yyyy-MM-dd'), je 预扣金额
CREATE TABLE cyBC (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NOT NULL, cc varchar(10) NOT NULL, bcrq varchar(10) NOT NULL, je decimal(18,2) NOT NULL DEFAULT 0
)
GO
-- 账单: type 1 消费, 2 补助, 3 充值, 4 账户退款, 5 消餐退款, 7 扣错退款, 8 发卡; je 金额 (元), YE the card's
-- balance after it, cc the meal of a purchase, jh the terminal's 机号
CREATE TABLE cyBill (
    ID int IDENTITY(1,1) PRIMARY KEY,
    CardName varchar(50) NOT NULL, Empid int NOT NULL, type int NOT NULL, je decimal(18,2) NOT NULL, YE decimal(18,2) NULL,
    rq datetime NOT NULL, cc varchar(10) NULL, jh int NULL, machine_sn varchar(50) NULL, recId int NULL, wallet int NULL,
    isonline nvarchar(20) NULL, out_trade_id varchar(64) NULL, czyID int NULL, addtime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- recent bills (here all of them)
CREATE VIEW cyBill1Days AS SELECT * FROM cyBill
GO
-- the terminals' records as they were sent
CREATE TABLE cyBill_Mac (
    ID int IDENTITY(1,1) PRIMARY KEY,
    emp_id varchar(50) NULL, je decimal(18,2) NULL, fen int NULL, machine_sn varchar(50) NULL, order_type int NULL, recId int NULL,
    rq datetime NULL, online bit NULL, out_trade_id varchar(64) NULL, addtime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- 消费校验 of a bill (@Type as in cyBill, @PayType 0 both wallets, 1 现金, 2 补助): 0 allowed, 1 余额不足, 2 挂失,
-- 3 注销, 4 单次消费金额已上限, 5 日消费金额上限, 6 消费次数已上限, 7 卡已到达最低余额, 8 规定时间内重复消费,
-- 9 未在餐次时间, 10 未报餐不允许就餐, 11 五分钟内重复充值, 12 五分钟内重复补助
CREATE PROCEDURE P_CyBillSm_Valid
    @CardName varchar(50), @Fee decimal(18,2), @MacID varchar(50), @Type int, @PayType int, @MacStream int, @Jyrq datetime, @CzyID int
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @empid int, @status int, @level int, @ye decimal(18,2), @cc varchar(10), @day datetime, @n int, @sum decimal(18,2)
    SELECT @empid = Empid, @status = Status, @level = CardLevel,
           @ye = CASE @PayType WHEN 1 THEN YE WHEN 2 THEN BZYE ELSE YE + BZYE END
    FROM cyCard WHERE CardName = @CardName
    IF @status = 1 RETURN 2
    IF @status = 2 RETURN 3
    IF @Type IN (2, 3) AND EXISTS (SELECT 1 FROM cyBill WHERE CardName = @CardName AND type = @Type AND je = @Fee AND rq > DATEADD(MINUTE, -5, @Jyrq))
        RETURN CASE @Type WHEN 3 THEN 11 ELSE 12 END
    IF @Type <> 1 RETURN 0
    SELECT @cc = XH FROM cyCanCi WHERE KSSJ <= CONVERT(varchar(8), @Jyrq, 108) AND JSSJ >= CONVERT(varchar(8), @Jyrq, 108)
    IF @cc IS NULL RETURN 9
    IF EXISTS (SELECT 1 FROM cyCardClass WHERE ID = @level AND wbyxjc = 0)
       AND NOT EXISTS (SELECT 1 FROM cyBC WHERE EmpID = @empid AND cc = @cc AND bcrq = CONVERT(varchar(10), @Jyrq, 120)) RETURN 10
    IF @ye < @Fee RETURN 1
    IF EXISTS (SELECT 1 FROM cyCardClass WHERE ID = @level AND @ye - @Fee < ZDYE) RETURN 7
    IF EXISTS (SELECT 1 FROM cyCardClass WHERE ID = @level AND DCXE > 0 AND @Fee > DCXE) RETURN 4
    SET @day = CONVERT(varchar(10), @Jyrq, 120)
    SELECT @n = COUNT(*), @sum = ISNULL(SUM(je), 0) FROM cyBill WHERE CardName = @CardName AND type = 1 AND rq >= @day AND rq < DATEADD(DAY, 1, @day)
    IF EXISTS (SELECT 1 FROM cyCardClass WHERE ID = @level AND RXE > 0 AND @sum + @Fee > RXE) RETURN 5
    IF EXISTS (SELECT 1 FROM cyCardClass WHERE ID = @level AND RXCS > 0 AND @n >= RXCS) RETURN 6
    IF EXISTS (SELECT 1 FROM cyBill b JOIN cyDEVICE d ON d.machine_sn = @MacID
               WHERE b.CardName = @CardName AND b.type = 1 AND b.rq <= @Jyrq AND b.rq > DATEADD(SECOND, -d.repeat_face_time, @Jyrq)) RETURN 8
    RETURN 0
END
GO
-- 记账: checks the bill with P_CyBillSm_Valid (returning its status), then books it and takes a purchase
-- from the card (@Wallet 0: 补助 first, then 现金) or adds a top-up (补助 wallet 2, else 现金)
CREATE PROCEDURE P_CyBillSm
    @CardName varchar(50), @Fee decimal(18,2), @MacID varchar(50), @Type int, @Wallet int, @RecId int, @Jyrq datetime,
    @IsOnline nvarchar(20), @OutTradeId varchar(64), @CzyID int
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @st int, @bz decimal(18,2)
    EXEC @st = P_CyBillSm_Valid @CardName, @Fee, @MacID, @Type, @Wallet, 0, @Jyrq, @CzyID
    IF @st <> 0 RETURN @st
    IF @Type = 1
    BEGIN
        SELECT @bz = CASE @Wallet WHEN 1 THEN 0 WHEN 2 THEN @Fee ELSE CASE WHEN BZYE < @Fee THEN BZYE ELSE @Fee END END
        FROM cyCard WHERE CardName = @CardName
        UPDATE cyCard SET BZYE = BZYE - @bz, YE = YE - (@Fee - @bz) WHERE CardName = @CardName
    END
    ELSE IF @Wallet = 2 OR @Type = 2 UPDATE cyCard SET BZYE = BZYE + @Fee WHERE CardName = @CardName
    ELSE UPDATE cyCard SET YE = YE + @Fee WHERE CardName = @CardName
    INSERT INTO cyBill (CardName, Empid, type, je, YE, rq, cc, jh, machine_sn, recId, wallet, isonline, out_trade_id, czyID)
    SELECT CardName, Empid, @Type, @Fee, YE + BZYE, @Jyrq,
           (SELECT XH FROM cyCanCi WHERE @Type = 1 AND KSSJ <= CONVERT(varchar(8), @Jyrq, 108) AND JSSJ >= CONVERT(varchar(8), @Jyrq, 108)),
           (SELECT JH FROM cyDEVICE WHERE machine_sn = @MacID), @MacID, @RecId, @Wallet, @IsOnline, @OutTradeId, @CzyID
    FROM cyCard WHERE CardName = @CardName
    RETURN 0
END
GO
-- device products (AI box channels: Name 'AI.YS盒子通道')
CREATE TABLE MachinesProduct (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(100) NOT NULL
)
GO
-- AI box alarms (AI.YS, BRINEZA, MegVii) with their snapshots under the HR web's /Resources/AI
CREATE TABLE AIAlarm (
    ID int IDENTITY(1,1) PRIMARY KEY,
    DeptID int NULL, MachineID int NULL, CheckTime datetime NULL, AlarmType nvarchar(100) NULL, DataID nvarchar(200) NULL,
    AlarmPicture1 nvarchar(300) NULL, AlarmPicture2 nvarchar(300) NULL, AddTime datetime NOT NULL DEFAULT GETDATE()
)
GO
-- face records of MegVii AI boxes (SourceTable EmpInfo: EmpId is an employee, FKInfo: a visitor)
CREATE TABLE AISnapRec (
    ID int IDENTITY(1,1) PRIMARY KEY,
    DeptID int NULL, MachineID int NULL, AreaID int NULL, EmpId int NULL, temperature decimal(5,1) NULL, CheckTime datetime NULL,
    Name nvarchar(50) NULL, photoname nvarchar(200) NULL, photopath nvarchar(300) NULL, SourceTable varchar(50) NULL
)
GO
-- visitors and their visits
CREATE TABLE FKInfo (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(50) NULL, Shenfenzheng varchar(50) NULL, DeptID int NULL, StartTime datetime NULL, EndTime datetime NULL
)
GO
-- car parks: the plates of EmpInfo (CpTcpServer adds its UP_* sync columns itself)
ALTER TABLE EmpInfo ADD chepaitype nvarchar(20) NULL, chepai_1 nvarchar(20) NULL, chepai_2 nvarchar(20) NULL
GO
-- dictionary; car parks are GroupName 'ParkType' (CategoryCode = parkid, M3 = token)
CREATE TABLE AllCategory (
    CategoryID int IDENTITY(1,1) PRIMARY KEY,
    CategoryCode varchar(50) NULL, CategoryName nvarchar(100) NULL, GroupName varchar(50) NULL, M3 varchar(200) NULL,
    deleted int NOT NULL DEFAULT 0
)
GO
-- who may park where (ParkTypeIDS, comma separated), until when
CREATE TABLE tb_iocar_emp (
    EmpID int NOT NULL PRIMARY KEY, ParkTypeIDS varchar(200) NULL, ParkTypeNames nvarchar(200) NULL, EndDate datetime NULL,
    Remark nvarchar(200) NULL, UpdateTime datetime NULL, Flag int NULL, XFTime datetime NULL
)
GO
-- car-park commands: CommandNum 101/104 add, 103/105 delete; OperSing 0 pending, 1 done, -100 failed
CREATE TABLE tb_iocar_cmd (
    ID int IDENTITY(1,1) PRIMARY KEY,
    EmpID int NULL, EmpName nvarchar(50) NULL, HasAdd int NULL, CommandNum varchar(10) NOT NULL, park_id int NULL, park_code varchar(50) NULL,
    Start_date datetime NULL, End_date datetime NULL, Chepai nvarchar(20) NULL, OperSing int NOT NULL DEFAULT 0, remark nvarchar(500) NULL,
    AddTime datetime NOT NULL DEFAULT GETDATE(), OperTime datetime NULL
)
GO
-- car passages (nodeflag 0 inside, 1 left) with their pictures
CREATE TABLE tb_iocar_history (
    ID int IDENTITY(1,1) PRIMARY KEY,
    WebSerId varchar(50) NULL, ioTime datetime NULL, nodeflag int NULL, ImgName nvarchar(200) NULL, ImgUrl nvarchar(300) NULL
)
GO
-- Bisen cloud entries and exits, one row per visit, with the prebuilt requests to the cloud
CREATE TABLE t_carInOutBefore (
    ID int IDENTITY(1,1) PRIMARY KEY,
    inID varchar(50) NULL, outID varchar(50) NULL, inLaneId varchar(50) NULL, outLaneId varchar(50) NULL, parkingId varchar(50) NULL,
    plateNumber nvarchar(20) NULL, token varchar(200) NULL, inTime datetime NULL, outTime datetime NULL, addtime1 datetime NULL, addtime2 datetime NULL,
    paySuccessUrl varchar(300) NULL, paySuccessJson nvarchar(1000) NULL, queryFeeUrl varchar(300) NULL, queryFeeJson nvarchar(1000) NULL,
    gateControlUrl varchar(300) NULL, gateControlJson nvarchar(1000) NULL, inPicUrl varchar(500) NULL, outPicUrl varchar(500) NULL
)
GO
