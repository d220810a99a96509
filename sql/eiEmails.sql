CREATE TABLE [eiEmails] (
    emId INT NOT NULL PRIMARY KEY,
    emCreateDate DATETIME NULL,
    emCreateUser NVARCHAR(100) NULL,
    emSendDate DATETIME NULL,
    emEmailFrom NVARCHAR(255) NULL,
    emEmailFromName NVARCHAR(255) NULL,
    emEmailTo NVARCHAR(255) NULL,
    emEmailSubject NVARCHAR(255) NULL,
    emEmailText NVARCHAR(4000) NULL,
    emEmailFiles NVARCHAR(4000) NULL,
    emIsError BIT NULL,
    emErrorDesc NVARCHAR(4000) NULL
);
