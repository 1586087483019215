-- The main database of the connection string (Initial Catalog).
CREATE DATABASE KS
GO
USE KS
GO
