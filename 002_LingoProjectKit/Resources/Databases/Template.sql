-- The empty project property cache (<project>.liprjdb3) that a new Lingo project copies from
-- resources:Databases/Template.liprjdb3: the tables and columns that the SQL of ProjectPropertyCache,
-- MultiLingualProjectPropertyCache and LingoProject.RestoreProjectCache uses, and the status rows they look up.
-- Made with: python3 -c "import sqlite3; sqlite3.connect('Template.liprjdb3').executescript(open('Template.sql').read())"
CREATE TABLE [Status] (
	[id] INTEGER PRIMARY KEY AUTOINCREMENT,
	[Code] nvarchar NOT NULL,
	[DisplayName] nvarchar NOT NULL,
	[IsDiff] int NOT NULL DEFAULT 0);

CREATE TABLE [FileType] (
	[id] INTEGER PRIMARY KEY AUTOINCREMENT,
	[DisplayName] nvarchar,
	[Extension] nvarchar);

CREATE TABLE [File] (
	[id] INTEGER PRIMARY KEY AUTOINCREMENT,
	[Path] nvarchar NOT NULL,
	[SegmentCount] int,
	[Created] datetime,
	[LastUpdated] nvarchar,
	[LastBundled] datetime,
	[FlatName] nvarchar,
	[Title] nvarchar,
	[Checksum] nvarchar,
	[StatusChanged] datetime,
	[translation_status_id] int REFERENCES [Status]([id]),
	[diff_status_id] int REFERENCES [Status]([id]),
	[file_type_id] int REFERENCES [FileType]([id]));

CREATE TABLE [Tag] (
	[id] INTEGER PRIMARY KEY AUTOINCREMENT,
	[TagSet] nvarchar,
	[Name] nvarchar);

CREATE TABLE [File_Tag] (
	[file_id] int NOT NULL REFERENCES [File]([id]),
	[tag_id] int NOT NULL REFERENCES [Tag]([id]));

CREATE TABLE [Project] (
	[OriginalLocation] nvarchar,
	[Created] datetime,
	[LastUpdated] nvarchar,
	[LastExported] datetime);

CREATE TABLE [Bundle] (
	[id] INTEGER PRIMARY KEY AUTOINCREMENT);

CREATE TABLE [Bundle_File] (
	[bundle_id] int REFERENCES [Bundle]([id]),
	[file_id] int REFERENCES [File]([id]));

-- as ProjectPropertyCache.MakeMultiLingual makes it (a project opened with several target languages reads it at once)
CREATE TABLE [File_Xliff] (
	[ID] INTEGER NOT NULL ON CONFLICT FAIL PRIMARY KEY ON CONFLICT FAIL AUTOINCREMENT,
	[file_id] INT NOT NULL CONSTRAINT [file_xliff_id] REFERENCES [File]([id]) ON DELETE CASCADE ON UPDATE CASCADE,
	[SegmentCount] INT,
	[Created] datetime NOT NULL,
	[LastUpdated] nvarchar,
	[LastBundled] datetime,
	[translation_status_id] int,
	[TargetLanguage] nvARCHAR(10) NOT NULL ON CONFLICT FAIL,
	[StatusChanged] datetime);

-- translation statuses (FileTranslationStatus codes)
INSERT INTO [Status] ([Code], [DisplayName], [IsDiff]) VALUES
	('untranslated', 'Untranslated', 0),
	('bundled', 'Sent for translation', 0),
	('in-progress', 'In progress', 0),
	('completed', 'Completed', 0),
	('SentForReview', 'Sent for review', 0),
	('reviewed', 'Reviewed', 0),
	('approved', 'Approved', 0);

-- diff statuses (XmlDiffStatus names)
INSERT INTO [Status] ([Code], [DisplayName], [IsDiff]) VALUES
	('None', 'None', 1), ('Equal', 'Equal', 1), ('New', 'New', 1), ('NewItem', 'New item', 1), ('Added', 'Added', 1),
	('Changed', 'Changed', 1), ('NewFile', 'New file', 1), ('SameAsTarget', 'Same as target', 1),
	('Processed', 'Processed', 1), ('Invalid', 'Invalid', 1);
