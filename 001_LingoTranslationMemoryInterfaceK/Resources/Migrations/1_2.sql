-- Schema version 1 to 2 of a server TM. DatabaseUpdater runs it on master, with %%%DATABASE_NAME%%% replaced by the
-- TM's database. Version 1 had no Admin table (the wrapper then reads version 1) and no Markup, and dated its
-- translations with CreationTime; version 2 adds Markup, Translations.CreatedOn and Admin with the version.
-- Version 2 needs no SQL CLR objects (DatabaseInstaller.AddFunctions adds none), so %%%ASSEMBLY_PATH%%% is not used.
USE [%%%DATABASE_NAME%%%]
GO
CREATE TABLE [Markup] (
	[segment_id] INT NOT NULL,
	[TokenId]    INT NULL,
	[Type]       SMALLINT NULL,
	[Location]   INT NULL,
	[Text]       NVARCHAR(MAX) NULL
);
CREATE INDEX [IX_Markup_Segment] ON [Markup]([segment_id]);
ALTER TABLE [Translations] ADD [CreatedOn] DATETIME NULL;
GO
UPDATE [Translations] SET [CreatedOn] = [CreationTime];
CREATE TABLE [Admin] (
	[SchemaVersion] INT NOT NULL
);
INSERT INTO [Admin] ([SchemaVersion]) VALUES (2);
GO
