CREATE TABLE LM01
(
    [ID] varchar(18) PRIMARY KEY,
    [User] nvarchar(50),
    QQMSN nvarchar(50),
    Title nvarchar(100),
    Contents nvarchar(max),
    WriteBack nvarchar(max),
    SubmitTime datetime,
    Comment nvarchar(max)
);
