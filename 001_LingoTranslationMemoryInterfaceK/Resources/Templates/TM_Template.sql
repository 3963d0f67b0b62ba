CREATE TABLE [Admin] (
  [SchemaVersion] INTEGER NOT NULL
);
CREATE TABLE [Languages] (
  [id]          INTEGER PRIMARY KEY,
  [Code]        TEXT NOT NULL,
  [EnglishName] TEXT,
  [NativeName]  TEXT
);
CREATE TABLE [Segments] (
  [id]           INTEGER PRIMARY KEY,
  [language_id]  INTEGER NOT NULL REFERENCES [Languages]([id]),
  [SegmentText]  TEXT,
  [RawText]      TEXT,
  [Hash]         INTEGER,
  [Length]       INTEGER,
  [Context]      TEXT,
  [CreatedOn]    DATETIME,
  [ModifiedOn]   DATETIME,
  [Document]     TEXT,
  [Project]      TEXT,
  [Domain]       TEXT,
  [Client]       TEXT,
  [Creator]      TEXT,
  [LastModifier] TEXT
);
CREATE TABLE [Translations] (
  [id]               INTEGER PRIMARY KEY,
  [sourceSegment_id] INTEGER NOT NULL REFERENCES [Segments]([id]),
  [targetSegment_id] INTEGER NOT NULL REFERENCES [Segments]([id]),
  [CreatedOn]        DATETIME,
  [Creator]          TEXT
);
CREATE TABLE [Markup] (
  [segment_id] INTEGER NOT NULL REFERENCES [Segments]([id]),
  [TokenId]    INTEGER,
  [Type]       INTEGER,
  [Location]   INTEGER,
  [Text]       TEXT
);
CREATE INDEX [IX_Segments_Hash_Lang] ON [Segments]([Hash],[language_id]);
CREATE INDEX [IX_Segments_Text] ON [Segments]([SegmentText]);
CREATE INDEX [IX_Translations_Source] ON [Translations]([sourceSegment_id]);
CREATE INDEX [IX_Translations_Target] ON [Translations]([targetSegment_id]);
CREATE INDEX [IX_Markup_Segment] ON [Markup]([segment_id]);
CREATE INDEX [IX_Languages_Code] ON [Languages]([Code]);
