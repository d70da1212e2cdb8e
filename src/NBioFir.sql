CREATE TABLE NBioFir (UniqueID uniqueidentifier PRIMARY KEY, TextFir nvarchar(max), ByteFir varbinary(max), TemplateCount int);
