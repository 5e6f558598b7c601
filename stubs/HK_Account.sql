-- Stand-in for the game's account database HK_Account: only the columns that src/Program.cs
-- writes and reads, in SQL that both SQL Server and SQLite take.
CREATE TABLE tUser (
    nUserNo INT NOT NULL PRIMARY KEY,
    sUserID VARCHAR(50) NOT NULL,
    sUserPW VARCHAR(50),
    sUserName VARCHAR(50),
    bIsBlock BIT,
    bIsDelete BIT,
    nAuthID INT,
    sUserIP VARCHAR(50),
    dDate DATETIME,
    sUserPWSalt VARCHAR(255),
    sUserPWHash VARCHAR(255)
);

CREATE TABLE tMinorsPlayTime (
    nUserNo INT NOT NULL PRIMARY KEY,
    bIsAdult BIT,
    nPlayTime INT,
    dLogoutDate DATETIME
);
