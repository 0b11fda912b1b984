-- DataModifier schema for SQL Server.

CREATE DATABASE DataModifier
GO

USE DataModifier
GO

CREATE TABLE Subject
(
    ID bigint NOT NULL PRIMARY KEY,
    Name varchar(50) NOT NULL,
    Available bit NULL
)
GO

-- The last ID handed out per table name.
CREATE TABLE SequenceNumber
(
    TableName varchar(50) NOT NULL PRIMARY KEY,
    LastID bigint NOT NULL
)
GO

CREATE PROCEDURE GetNextID
    @TableName varchar(50)
AS
BEGIN
    SET NOCOUNT ON
    UPDATE SequenceNumber SET LastID = LastID + 1 WHERE TableName = @TableName
    IF @@ROWCOUNT = 0
        INSERT INTO SequenceNumber (TableName, LastID) VALUES (@TableName, 1)
    SELECT LastID FROM SequenceNumber WHERE TableName = @TableName
END
GO

CREATE PROCEDURE SelectSubject
AS
    SELECT ID, Name, Available FROM Subject ORDER BY ID
GO

CREATE PROCEDURE InsertSubject
    @ID bigint,
    @Name varchar(50),
    @Available bit
AS
    INSERT INTO Subject (ID, Name, Available) VALUES (@ID, @Name, @Available)
GO

CREATE PROCEDURE UpdateSubject
    @ID bigint,
    @Name varchar(50),
    @Available bit,
    @Original_ID bigint
AS
    UPDATE Subject SET ID = @ID, Name = @Name, Available = @Available WHERE ID = @Original_ID
GO

CREATE PROCEDURE DeleteSubject
    @Original_ID bigint
AS
    DELETE FROM Subject WHERE ID = @Original_ID
GO

CREATE LOGIN DataModifier WITH PASSWORD = 'DataModifier', DEFAULT_DATABASE = DataModifier, CHECK_POLICY = OFF
GO

CREATE USER DataModifier FOR LOGIN DataModifier
GO

GRANT EXECUTE TO DataModifier
GO
