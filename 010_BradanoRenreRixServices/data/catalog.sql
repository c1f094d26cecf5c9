-- The publication catalog shipped with the app: the tables the catalog client reads, empty, at
-- revision 0, so the first start has a catalog before any update is fetched. The build turns this
-- script into Catalog/catalog.db.zip.
CREATE TABLE Revision (Level INTEGER NOT NULL, Created TEXT NOT NULL);
CREATE TABLE PublicationRootKey (Id INTEGER PRIMARY KEY, Symbol TEXT NOT NULL, Year INTEGER, Language INTEGER);
CREATE TABLE Publication (
    Id INTEGER PRIMARY KEY,
    PublicationRootKeyId INTEGER NOT NULL REFERENCES PublicationRootKey (Id),
    MepsLanguageId INTEGER NOT NULL,
    PublicationTypeId INTEGER NOT NULL,
    IssueTagNumber INTEGER NOT NULL,
    Title TEXT,
    IssueTitle TEXT,
    ShortTitle TEXT,
    CoverTitle TEXT,
    UndatedTitle TEXT,
    UndatedReferenceTitle TEXT,
    Year INTEGER,
    Symbol TEXT,
    KeySymbol TEXT,
    Reserved INTEGER NOT NULL);
CREATE TABLE PublicationAsset (
    Id INTEGER PRIMARY KEY,
    PublicationId INTEGER NOT NULL REFERENCES Publication (Id),
    MepsLanguageId INTEGER NOT NULL,
    Signature TEXT,
    Size INTEGER,
    ExpandedSize INTEGER,
    MimeType TEXT,
    SchemaVersion INTEGER,
    MinPlatformVersion INTEGER,
    CatalogedOn TEXT,
    LastUpdated TEXT,
    LastModified TEXT,
    GenerallyAvailableDate TEXT,
    ConventionReleaseDayNumber INTEGER);
CREATE TABLE PublicationDocument (DocumentId INTEGER NOT NULL, PublicationId INTEGER NOT NULL REFERENCES Publication (Id));
CREATE TABLE DatedText (PublicationId INTEGER NOT NULL REFERENCES Publication (Id), Class INTEGER NOT NULL, Start TEXT, End TEXT);
CREATE TABLE AvailableBibleBook (PublicationId INTEGER NOT NULL REFERENCES Publication (Id), Book INTEGER NOT NULL);
CREATE TABLE CuratedAsset (PublicationAssetId INTEGER NOT NULL REFERENCES PublicationAsset (Id), ListType INTEGER NOT NULL, SortOrder INTEGER NOT NULL);
CREATE TABLE ImageAsset (Id INTEGER PRIMARY KEY, Width INTEGER, Height INTEGER, NameFragment TEXT, Signature TEXT, Size INTEGER, MimeType TEXT);
CREATE TABLE PublicationAssetImageMap (PublicationAssetId INTEGER NOT NULL REFERENCES PublicationAsset (Id), ImageAssetId INTEGER NOT NULL REFERENCES ImageAsset (Id));
CREATE TABLE PublicationAttribute (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE PublicationAttributeMap (PublicationId INTEGER NOT NULL REFERENCES Publication (Id), PublicationAttributeId INTEGER NOT NULL REFERENCES PublicationAttribute (Id));
INSERT INTO Revision (Level, Created) VALUES (0, '2024-01-01T00:00:00+00:00');
