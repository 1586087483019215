-- The devices of all tenants, in the main database (modes 3 and 4): one SELECT per tenant
-- database listed in Enterprise; recreate it when a tenant is added.
USE KS
GO
CREATE VIEW vv_machines AS
SELECT 'E1001' AS db_name, m.* FROM [E1001].dbo.Machines m
GO
