-- The database of a publication file (a zip holding manifest.json, this database under the name
-- the manifest gives, and the publication's image and media files). Paragraphs are counted from 1
-- in each document; a null end paragraph means the same as the begin paragraph. Bible chapter
-- documents count their verses as paragraphs. Dates are numbers written yyyymmdd.
CREATE TABLE Document (
    DocumentId INTEGER PRIMARY KEY,
    MepsDocumentId INTEGER NOT NULL,
    MepsLanguageIndex INTEGER NOT NULL,
    Class INTEGER NOT NULL,
    Title TEXT,
    TocTitle TEXT,
    ContextTitle TEXT,
    FeatureTitle TEXT);

CREATE TABLE Multimedia (
    MultimediaId INTEGER PRIMARY KEY,
    MajorType INTEGER NOT NULL,
    CategoryType INTEGER NOT NULL,
    MimeType TEXT,
    FilePath TEXT,
    Label TEXT,
    Caption TEXT,
    KeySymbol TEXT,
    Track INTEGER,
    MepsDocumentId INTEGER,
    MepsLanguageIndex INTEGER,
    IssueTagNumber INTEGER NOT NULL DEFAULT 0,
    ClassNumber INTEGER,
    SuppressZoom INTEGER NOT NULL DEFAULT 0);

CREATE TABLE DocumentMultimedia (
    DocumentId INTEGER NOT NULL,
    MultimediaId INTEGER NOT NULL,
    BeginParagraphOrdinal INTEGER,
    EndParagraphOrdinal INTEGER);

CREATE TABLE RefPublication (
    RefPublicationId INTEGER PRIMARY KEY,
    Symbol TEXT NOT NULL,
    UndatedSymbol TEXT,
    MepsLanguageIndex INTEGER NOT NULL,
    IssueTagNumber INTEGER NOT NULL DEFAULT 0,
    PublicationType TEXT,
    BibleVersionForCitations TEXT);

CREATE TABLE Extract (
    ExtractId INTEGER PRIMARY KEY,
    RefPublicationId INTEGER NOT NULL,
    Caption TEXT,
    RefMepsDocumentId INTEGER NOT NULL,
    RefBeginParagraphOrdinal INTEGER,
    RefEndParagraphOrdinal INTEGER);

-- The media file, in the referenced publication, that an extract shows.
CREATE TABLE ExtractMultimedia (
    ExtractId INTEGER PRIMARY KEY,
    FilePath TEXT,
    KeySymbol TEXT,
    Track INTEGER,
    MepsDocumentId INTEGER,
    MepsLanguageIndex INTEGER,
    IssueTagNumber INTEGER NOT NULL DEFAULT 0);

CREATE TABLE DocumentExtract (
    DocumentId INTEGER NOT NULL,
    ExtractId INTEGER NOT NULL,
    BeginParagraphOrdinal INTEGER,
    EndParagraphOrdinal INTEGER);

CREATE TABLE InternalLink (
    InternalLinkId INTEGER PRIMARY KEY,
    Caption TEXT,
    MepsDocumentId INTEGER NOT NULL,
    BeginParagraphOrdinal INTEGER,
    EndParagraphOrdinal INTEGER);

CREATE TABLE DocumentInternalLink (
    DocumentId INTEGER NOT NULL,
    InternalLinkId INTEGER NOT NULL,
    BeginParagraphOrdinal INTEGER,
    EndParagraphOrdinal INTEGER);

CREATE TABLE BibleCitation (
    DocumentId INTEGER NOT NULL,
    BeginParagraphOrdinal INTEGER,
    EndParagraphOrdinal INTEGER,
    FirstBibleVerseId INTEGER NOT NULL,
    LastBibleVerseId INTEGER NOT NULL);

CREATE TABLE VideoMarker (
    VideoMarkerId INTEGER PRIMARY KEY,
    MultimediaId INTEGER NOT NULL,
    Label TEXT,
    StartTimeTicks INTEGER NOT NULL,
    DurationTicks INTEGER NOT NULL,
    EndTransitionDurationTicks INTEGER NOT NULL DEFAULT 0,
    StyleIcon TEXT,
    StyleBackgroundColor TEXT,
    StyleColor TEXT);

-- Where a marker's span is in the text; BibleVerseId is set for the verses of Bible chapters.
CREATE TABLE VideoMarkerLocation (
    VideoMarkerId INTEGER NOT NULL,
    DocumentId INTEGER NOT NULL,
    ParagraphIndex INTEGER NOT NULL,
    BibleVerseId INTEGER);

-- The table of contents; -1 stands for no parent and no default document.
CREATE TABLE PublicationViewItem (
    PublicationViewItemId INTEGER PRIMARY KEY,
    ParentPublicationViewItemId INTEGER NOT NULL DEFAULT -1,
    Title TEXT,
    DefaultDocumentId INTEGER NOT NULL DEFAULT -1,
    SchemaType INTEGER NOT NULL,
    ChildTemplateSchemaType INTEGER NOT NULL DEFAULT 0);

CREATE TABLE PublicationViewSchema (
    SchemaType INTEGER NOT NULL,
    DataType INTEGER NOT NULL);

CREATE TABLE DatedText (
    DocumentId INTEGER NOT NULL,
    FirstDate INTEGER NOT NULL,
    LastDate INTEGER NOT NULL);

-- Bibles only.
CREATE TABLE BibleBook (
    BookNumber INTEGER PRIMARY KEY,
    BookDocumentId INTEGER NOT NULL);

CREATE TABLE BibleChapter (
    BookNumber INTEGER NOT NULL,
    ChapterNumber INTEGER NOT NULL,
    DocumentId INTEGER NOT NULL,
    PRIMARY KEY (BookNumber, ChapterNumber));
