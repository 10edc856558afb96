-- Schema of the Kingshop database (T-SQL): the tables and the function that src/KS2_JDSafe.cs reads and writes.
CREATE TABLE KS2_JDSafeLogForJos(
    LogID INT IDENTITY(1,1) PRIMARY KEY,
    ClassName VARCHAR(200),
    KSCustomer_ID VARCHAR(50),
    User_ID VARCHAR(100),
    User_IP VARCHAR(100),
    OperationContent VARCHAR(8000),
    OperationTime DATETIME,
    Order_IDs VARCHAR(8000),
    KSServerUrl VARCHAR(500),
    OperationSql VARCHAR(8000),
    MacAddress VARCHAR(100),
    Account VARCHAR(100),
    ClientIp VARCHAR(100),
    ReqjosUrl VARCHAR(500),
    TouchNumber VARCHAR(100),
    TouchFiles VARCHAR(8000),
    IsUpload BIT NOT NULL DEFAULT (0),
    UploadTime DATETIME,
    SendJson VARCHAR(8000),
    CreatedTime DATETIME NOT NULL DEFAULT (GETDATE()),
    UpdatedTime DATETIME
);

CREATE TABLE KS2_JDSafeLog(
    LogID INT IDENTITY(1,1) PRIMARY KEY,
    ClassName VARCHAR(200),
    KSCustomer_ID VARCHAR(50),
    Account VARCHAR(100),
    ClientIp VARCHAR(100),
    OperationContent VARCHAR(8000),
    OperationTime DATETIME,
    ReqjosUrl VARCHAR(500),
    TouchNumber VARCHAR(100),
    TouchFiles VARCHAR(8000),
    CreatedTime DATETIME NOT NULL DEFAULT (GETDATE())
);

CREATE TABLE ThirdPlatformManagement(
    AutoID INT IDENTITY(1,1) PRIMARY KEY,
    SessionKey VARCHAR(500)
);

CREATE TABLE KS2_Customer(
    KSCustomer_ID VARCHAR(50) PRIMARY KEY,
    PlatformID INT NOT NULL,
    AppKey VARCHAR(200),
    AppSecret VARCHAR(200),
    SessionKey VARCHAR(500),
    SellerNo VARCHAR(100),
    ThirdPlatformManagementAutoID INT
);

CREATE TABLE KS2_RetailOrder(
    RetailOrderID VARCHAR(50) PRIMARY KEY,
    KSCustomer_ID VARCHAR(50) NOT NULL,
    EOrderID VARCHAR(100),
    OldEOrderID VARCHAR(100),
    SplitRetailOrderID VARCHAR(50),
    OrderType INT,
    OAID VARCHAR(500),
    IsManual BIT,
    ReceiverName NVARCHAR(200),
    ReceiverMobile VARCHAR(100),
    ReceiverPhone VARCHAR(100),
    ReceiverAddress NVARCHAR(500),
    ReceiverNameEncrypt VARCHAR(1000),
    ReceiverMobileEncrypt VARCHAR(1000),
    ReceiverPhoneEncrypt VARCHAR(1000),
    ReceiverAddressEncrypt VARCHAR(2000),
    ReceiverNameStringIndex VARCHAR(1000),
    ReceiverMobileStringIndex VARCHAR(1000),
    ReceiverPhoneStringIndex VARCHAR(1000),
    ReceiverAddressStringIndex VARCHAR(2000)
);

CREATE TABLE KS2_Options(
    KSCustomer_ID VARCHAR(50) NOT NULL,
    [Key] VARCHAR(100) NOT NULL,
    [Data] NVARCHAR(2000)
);

CREATE TABLE Options(
    [Name] VARCHAR(100) NOT NULL,
    [Data] NVARCHAR(2000)
);
GO

CREATE FUNCTION dbo.GetEOrderIDByRetailOrderID(@RetailOrderID VARCHAR(50))
RETURNS VARCHAR(100)
AS
BEGIN
    RETURN (SELECT TOP 1 EOrderID FROM KS2_RetailOrder WHERE RetailOrderID = @RetailOrderID)
END
GO
