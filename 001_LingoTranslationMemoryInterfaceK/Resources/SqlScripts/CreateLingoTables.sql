-- The tables of a server TM (schema version 2): the tables and columns that LingoTranslationMemoryDatabaseWrapper's
-- SQL uses. DatabaseInstaller runs this in the new database (ServerRawSqlWrapper puts USE [database] before it),
-- then adds the languages and the schema version. Ids are IDENTITY: the wrapper reads SELECT @@IDENTITY after an
-- insert and bulk-copies with KeepIdentity. Dates are UTC. Languages.Code is unique: on a database that has its
-- languages already, AddDefaultData stops at the first insert (its SqlException is caught) and adds no version twice.
CREATE TABLE [Admin] (
	[SchemaVersion] INT NOT NULL
);
CREATE TABLE [Languages] (
	[id]          INT IDENTITY(1,1) PRIMARY KEY,
	[Code]        NVARCHAR(50) NOT NULL UNIQUE,
	[EnglishName] NVARCHAR(255) NULL,
	[NativeName]  NVARCHAR(255) NULL
);
CREATE TABLE [Segments] (
	[id]           INT IDENTITY(1,1) PRIMARY KEY,
	[language_id]  INT NOT NULL,
	[SegmentText]  NVARCHAR(MAX) NULL,
	[RawText]      NVARCHAR(MAX) NULL,
	[Hash]         INT NULL,
	[Length]       INT NULL,
	[Context]      NVARCHAR(MAX) NULL,
	[CreatedOn]    DATETIME NULL,
	[ModifiedOn]   DATETIME NULL,
	[Document]     NVARCHAR(MAX) NULL,
	[Project]      NVARCHAR(MAX) NULL,
	[Domain]       NVARCHAR(MAX) NULL,
	[Client]       NVARCHAR(MAX) NULL,
	[Creator]      NVARCHAR(MAX) NULL,
	[LastModifier] NVARCHAR(MAX) NULL
);
CREATE TABLE [Translations] (
	[id]               INT IDENTITY(1,1) PRIMARY KEY,
	[sourceSegment_id] INT NOT NULL,
	[targetSegment_id] INT NOT NULL,
	[CreatedOn]        DATETIME NULL,
	[Creator]          NVARCHAR(MAX) NULL
);
CREATE TABLE [Markup] (
	[segment_id] INT NOT NULL,
	[TokenId]    INT NULL,
	[Type]       SMALLINT NULL,
	[Location]   INT NULL,
	[Text]       NVARCHAR(MAX) NULL
);
CREATE INDEX [IX_Segments_Hash_Lang] ON [Segments]([Hash], [language_id]);
CREATE INDEX [IX_Translations_Source] ON [Translations]([sourceSegment_id]);
CREATE INDEX [IX_Translations_Target] ON [Translations]([targetSegment_id]);
CREATE INDEX [IX_Markup_Segment] ON [Markup]([segment_id]);
