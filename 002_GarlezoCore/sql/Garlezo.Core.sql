-- Garlezo.Core schema: the tables and procedures that the library's own SQL names.
-- Plain T-SQL for SQL Server and for the stand-in in stubs/SqlServer; batches end with GO.

-- KxDbConfiguration's settings.
CREATE TABLE KxConfiguration (
    ConfigurationName nvarchar(100) NOT NULL PRIMARY KEY,
    ConfigurationValue nvarchar(4000) NULL
)
GO

-- Named texts: SQL for dynamic KxData statements (Type SQL), workflow definitions (Type WORKFLOW).
CREATE TABLE KxResource (
    ResourceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NOT NULL,
    Type nvarchar(50) NOT NULL,
    Data ntext NULL
)
GO

-- KxLocalisation: one row a key, one column a culture.
CREATE TABLE websubstitution (
    keyvalue nvarchar(255) NOT NULL PRIMARY KEY,
    [en-gb] nvarchar(4000) NULL,
    [en-us] nvarchar(4000) NULL,
    [fr-fr] nvarchar(4000) NULL,
    [de-de] nvarchar(4000) NULL
)
GO

-- KxData.LogException (KxLogger).
CREATE TABLE CoreExceptions (
    ExceptionId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClassName nvarchar(255) NULL,
    Method nvarchar(255) NULL,
    Error ntext NULL,
    ExtraInfo ntext NULL,
    [TimeStamp] datetime NOT NULL
)
GO

-- KxData.ExecuteAuditLog.
CREATE TABLE KxWebAudit (
    AuditId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClassName nvarchar(255) NULL,
    Identifier nvarchar(100) NULL,
    AuditText ntext NULL,
    AuditDate datetime NOT NULL
)
GO

-- KxData.BreadcrumbTrail.
CREATE TABLE Breadcrumbs (
    BreadcrumbId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientIP nvarchar(50) NULL,
    UserName nvarchar(255) NULL,
    FromUrl nvarchar(2000) NULL,
    CurrentUrl nvarchar(2000) NULL,
    [TimeStamp] datetime NOT NULL
)
GO

CREATE PROCEDURE KxWebAuditInsert @ClassName nvarchar(255), @Identifier nvarchar(100), @AuditText ntext
AS
INSERT INTO KxWebAudit (ClassName, Identifier, AuditText, AuditDate) VALUES (@ClassName, @Identifier, @AuditText, GETDATE());
RETURN 0
GO

CREATE PROCEDURE AddBreadcrumb @ClientIP nvarchar(50), @UserName nvarchar(255), @FromUrl nvarchar(2000), @CurrentUrl nvarchar(2000)
AS
INSERT INTO Breadcrumbs (ClientIP, UserName, FromUrl, CurrentUrl, [TimeStamp]) VALUES (@ClientIP, @UserName, @FromUrl, @CurrentUrl, GETDATE());
RETURN 0
GO
