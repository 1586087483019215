-- An example tenant for a run by hand (./ks.sh start runs db/tenant.sql in it next).
USE KS
GO
INSERT INTO Enterprise(Code, DBName, Memo, Status, RegDate, EndDate) VALUES('C1001', 'E1001', N'示例企业', 1, '2020-01-01', '2099-12-31')
GO
CREATE DATABASE E1001
GO
USE E1001
GO
