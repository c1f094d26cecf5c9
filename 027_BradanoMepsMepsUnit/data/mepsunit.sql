-- The MEPS unit: languages, their names, the Bible editions used for citations and the Bible's
-- books with their names and verse counts. The build turns this script into MepsUnit/mepsunit.db.
CREATE TABLE Language (
    LanguageId INTEGER PRIMARY KEY,
    Symbol TEXT NOT NULL UNIQUE,
    EnglishName TEXT NOT NULL,
    VernacularName TEXT NOT NULL,
    PrimaryIetfCode TEXT NOT NULL,
    ScriptName TEXT NOT NULL,
    IsRightToLeft INTEGER NOT NULL,
    IsSignLanguage INTEGER NOT NULL);

-- The name of LanguageId as written in UiLanguageId.
CREATE TABLE LocalizedLanguageName (
    LanguageId INTEGER NOT NULL,
    UiLanguageId INTEGER NOT NULL,
    Name TEXT NOT NULL,
    PRIMARY KEY (LanguageId, UiLanguageId));

CREATE TABLE BibleInfo (
    BibleInfoId INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE);

-- VerseCounts lists the number of verses of each chapter, in order; verse ids count the verses of
-- an edition from 1 (its first book's 1:1) on.
CREATE TABLE BibleBook (
    BibleInfoId INTEGER NOT NULL,
    BookNumber INTEGER NOT NULL,
    BookGroup INTEGER NOT NULL,
    VerseCounts TEXT NOT NULL,
    PRIMARY KEY (BibleInfoId, BookNumber));

CREATE TABLE BibleBookName (
    BookNumber INTEGER NOT NULL,
    LanguageId INTEGER NOT NULL,
    StandardBookName TEXT NOT NULL,
    StandardSingularBookName TEXT NOT NULL,
    StandardBookAbbreviation TEXT NOT NULL,
    StandardSingularBookAbbreviation TEXT NOT NULL,
    OfficialBookAbbreviation TEXT NOT NULL,
    PRIMARY KEY (BookNumber, LanguageId));

CREATE TABLE BibleCluesInfo (
    LanguageId INTEGER PRIMARY KEY,
    Separator TEXT NOT NULL,
    RangeSeparator TEXT NOT NULL,
    ChapterVerseSeparator TEXT NOT NULL,
    SuperscriptionTextFull TEXT NOT NULL);

INSERT INTO Language VALUES
(0, 'E', 'English', 'English', 'en', 'ROMAN', 0, 0),
(420, 'ASL', 'American Sign Language', 'American Sign Language', 'ase', 'ROMAN', 0, 1);

INSERT INTO LocalizedLanguageName VALUES
(0, 0, 'English'),
(420, 0, 'American Sign Language');

INSERT INTO BibleInfo VALUES (1, 'NWTR');

INSERT INTO BibleCluesInfo VALUES
(0, '; ', '-', ':', 'Superscription'),
(420, '; ', '-', ':', 'Superscription');

INSERT INTO BibleBook (BibleInfoId, BookNumber, BookGroup, VerseCounts) VALUES
(1, 1, 1, '31,25,24,26,32,22,24,22,29,32,32,20,18,24,21,16,27,33,38,18,34,24,20,67,34,35,46,22,35,43,55,32,20,31,29,43,36,30,23,23,57,38,34,34,28,34,31,22,33,26'),
(1, 2, 1, '22,25,22,31,23,30,25,32,35,29,10,51,22,31,27,36,16,27,25,26,36,31,33,18,40,37,21,43,46,38,18,35,23,35,35,38,29,31,43,38'),
(1, 3, 1, '17,16,17,35,19,30,38,36,24,20,47,8,59,57,33,34,16,30,37,27,24,33,44,23,55,46,34'),
(1, 4, 1, '54,34,51,49,31,27,89,26,23,36,35,16,33,45,41,50,13,32,22,29,35,41,30,25,18,65,23,31,40,16,54,42,56,29,34,13'),
(1, 5, 1, '46,37,29,49,33,25,26,20,29,22,32,32,18,29,23,22,20,22,21,20,23,30,25,22,19,19,26,68,29,20,30,52,29,12'),
(1, 6, 2, '18,24,17,24,15,27,26,35,27,43,23,24,33,15,63,10,18,28,51,9,45,34,16,33'),
(1, 7, 2, '36,23,31,24,31,40,25,35,57,18,40,15,25,20,20,31,13,31,30,48,25'),
(1, 8, 2, '22,23,18,22'),
(1, 9, 2, '28,36,21,22,12,21,17,22,27,27,15,25,23,52,35,23,58,30,24,42,15,23,29,22,44,25,12,25,11,31,13'),
(1, 10, 2, '27,32,39,12,25,23,29,18,13,19,27,31,39,33,37,23,29,33,43,26,22,51,39,25'),
(1, 11, 2, '53,46,28,34,18,38,51,66,28,29,43,33,34,31,34,34,24,46,21,43,29,53'),
(1, 12, 2, '18,25,27,44,27,33,20,29,37,36,21,21,25,29,38,20,41,37,37,21,26,20,37,20,30'),
(1, 13, 2, '54,55,24,43,26,81,40,40,44,14,47,40,14,17,29,43,27,17,19,8,30,19,32,31,31,32,34,21,30'),
(1, 14, 2, '17,18,17,22,14,42,22,18,31,19,23,16,22,15,19,14,19,34,11,37,20,12,21,27,28,23,9,27,36,27,21,33,25,33,27,23'),
(1, 15, 2, '11,70,13,24,17,22,28,36,15,44'),
(1, 16, 2, '11,20,32,23,19,19,73,18,38,39,36,47,31'),
(1, 17, 2, '22,23,15,17,14,14,10,17,32,3'),
(1, 18, 3, '22,13,26,21,27,30,21,22,35,22,20,25,28,22,35,22,16,21,29,29,34,30,17,25,6,14,23,28,25,31,40,22,33,37,16,33,24,41,30,24,34,17'),
(1, 19, 3, '6,12,8,8,12,10,17,9,20,18,7,8,6,7,5,11,15,50,14,9,13,31,6,10,22,12,14,9,11,12,24,11,22,22,28,12,40,22,13,17,13,11,5,26,17,11,9,14,20,23,19,9,6,7,23,13,11,11,17,12,8,12,11,10,13,20,7,35,36,5,24,20,28,23,10,12,20,72,13,19,16,8,18,12,13,17,7,18,52,17,16,15,5,23,11,13,12,9,9,5,8,28,22,35,45,48,43,13,31,7,10,10,9,8,18,19,2,29,176,7,8,9,4,8,5,6,5,6,8,8,3,18,3,3,21,26,9,8,24,13,10,7,12,15,21,10,20,14,9,6'),
(1, 20, 3, '33,22,35,27,23,35,27,36,18,32,31,28,25,35,33,33,28,24,29,30,31,29,35,34,28,28,27,28,27,33,31'),
(1, 21, 3, '18,26,22,16,20,12,29,17,18,20,10,14'),
(1, 22, 3, '17,17,11,16,16,13,13,14'),
(1, 23, 4, '31,22,26,6,30,13,25,22,21,34,16,6,22,32,9,14,14,7,25,6,17,25,18,23,12,21,13,29,24,33,9,20,24,17,10,22,38,22,8,31,29,25,28,28,25,13,15,22,26,11,23,15,12,17,13,12,21,14,21,22,11,12,19,12,25,24'),
(1, 24, 4, '19,37,25,31,31,30,34,22,26,25,23,17,27,22,21,21,27,23,15,18,14,30,40,10,38,24,22,17,32,24,40,44,26,22,19,32,21,28,18,16,18,22,13,30,5,28,7,47,39,46,64,34'),
(1, 25, 4, '22,22,66,22,22'),
(1, 26, 4, '28,10,27,17,17,14,27,18,11,22,25,28,23,23,8,63,24,32,14,49,32,31,49,27,17,21,36,26,21,26,18,32,33,31,15,38,28,23,29,49,26,20,27,31,25,24,23,35'),
(1, 27, 4, '21,49,30,37,31,28,28,27,27,21,45,13'),
(1, 28, 5, '11,23,5,19,15,11,16,14,17,15,12,14,16,9'),
(1, 29, 5, '20,32,21'),
(1, 30, 5, '15,16,15,13,27,14,17,14,15'),
(1, 31, 5, '21'),
(1, 32, 5, '17,10,10,11'),
(1, 33, 5, '16,13,12,13,15,16,20'),
(1, 34, 5, '15,13,19'),
(1, 35, 5, '17,20,19'),
(1, 36, 5, '18,15,20'),
(1, 37, 5, '15,23'),
(1, 38, 5, '21,13,10,14,11,15,14,23,17,12,17,14,9,21'),
(1, 39, 5, '14,17,18,6'),
(1, 40, 6, '25,23,17,25,48,34,29,34,38,42,30,50,58,36,39,28,27,35,30,34,46,46,39,51,46,75,66,20'),
(1, 41, 6, '45,28,35,41,43,56,37,38,50,52,33,44,37,72,47,20'),
(1, 42, 6, '80,52,38,44,39,49,50,56,62,42,54,59,35,35,32,31,37,43,48,47,38,71,56,53'),
(1, 43, 6, '51,25,36,54,47,71,53,59,41,42,57,50,38,31,27,33,26,40,42,31,25'),
(1, 44, 7, '26,47,26,37,42,15,60,40,43,48,30,25,52,28,41,40,34,28,41,38,40,30,35,27,27,32,44,31'),
(1, 45, 8, '32,29,31,25,21,23,25,39,33,21,36,21,14,23,33,27'),
(1, 46, 8, '31,16,23,21,13,20,40,13,27,33,34,31,13,40,58,24'),
(1, 47, 8, '24,17,18,18,21,18,16,24,15,18,33,21,14'),
(1, 48, 8, '24,21,29,31,26,18'),
(1, 49, 8, '23,22,21,32,33,24'),
(1, 50, 8, '30,30,21,23'),
(1, 51, 8, '29,23,25,18'),
(1, 52, 8, '10,20,13,18,28'),
(1, 53, 8, '12,17,18'),
(1, 54, 8, '20,15,16,16,25,21'),
(1, 55, 8, '18,26,17,22'),
(1, 56, 8, '16,15,15'),
(1, 57, 8, '25'),
(1, 58, 8, '14,18,19,16,14,20,28,13,28,39,40,29,25'),
(1, 59, 9, '27,26,18,17,20'),
(1, 60, 9, '25,25,22,19,14'),
(1, 61, 9, '21,22,18'),
(1, 62, 9, '10,29,24,21,21'),
(1, 63, 9, '13'),
(1, 64, 9, '14'),
(1, 65, 9, '25'),
(1, 66, 10, '20,29,22,11,14,17,17,13,21,11,19,17,18,20,8,21,18,24,21,15,27,21');

INSERT INTO BibleBookName (BookNumber, LanguageId, StandardBookName, StandardSingularBookName, StandardBookAbbreviation, StandardSingularBookAbbreviation, OfficialBookAbbreviation) VALUES
(1, 0, 'Genesis', 'Genesis', 'Gen.', 'Gen.', 'Ge'),
(2, 0, 'Exodus', 'Exodus', 'Ex.', 'Ex.', 'Ex'),
(3, 0, 'Leviticus', 'Leviticus', 'Lev.', 'Lev.', 'Le'),
(4, 0, 'Numbers', 'Numbers', 'Num.', 'Num.', 'Nu'),
(5, 0, 'Deuteronomy', 'Deuteronomy', 'Deut.', 'Deut.', 'De'),
(6, 0, 'Joshua', 'Joshua', 'Josh.', 'Josh.', 'Jos'),
(7, 0, 'Judges', 'Judges', 'Judg.', 'Judg.', 'Jg'),
(8, 0, 'Ruth', 'Ruth', 'Ruth', 'Ruth', 'Ru'),
(9, 0, '1 Samuel', '1 Samuel', '1 Sam.', '1 Sam.', '1Sa'),
(10, 0, '2 Samuel', '2 Samuel', '2 Sam.', '2 Sam.', '2Sa'),
(11, 0, '1 Kings', '1 Kings', '1 Ki.', '1 Ki.', '1Ki'),
(12, 0, '2 Kings', '2 Kings', '2 Ki.', '2 Ki.', '2Ki'),
(13, 0, '1 Chronicles', '1 Chronicles', '1 Chron.', '1 Chron.', '1Ch'),
(14, 0, '2 Chronicles', '2 Chronicles', '2 Chron.', '2 Chron.', '2Ch'),
(15, 0, 'Ezra', 'Ezra', 'Ezra', 'Ezra', 'Ezr'),
(16, 0, 'Nehemiah', 'Nehemiah', 'Neh.', 'Neh.', 'Ne'),
(17, 0, 'Esther', 'Esther', 'Esther', 'Esther', 'Es'),
(18, 0, 'Job', 'Job', 'Job', 'Job', 'Job'),
(19, 0, 'Psalms', 'Psalm', 'Ps.', 'Ps.', 'Ps'),
(20, 0, 'Proverbs', 'Proverbs', 'Prov.', 'Prov.', 'Pr'),
(21, 0, 'Ecclesiastes', 'Ecclesiastes', 'Eccl.', 'Eccl.', 'Ec'),
(22, 0, 'Song of Solomon', 'Song of Solomon', 'Song of Sol.', 'Song of Sol.', 'Ca'),
(23, 0, 'Isaiah', 'Isaiah', 'Isa.', 'Isa.', 'Isa'),
(24, 0, 'Jeremiah', 'Jeremiah', 'Jer.', 'Jer.', 'Jer'),
(25, 0, 'Lamentations', 'Lamentations', 'Lam.', 'Lam.', 'La'),
(26, 0, 'Ezekiel', 'Ezekiel', 'Ezek.', 'Ezek.', 'Eze'),
(27, 0, 'Daniel', 'Daniel', 'Dan.', 'Dan.', 'Da'),
(28, 0, 'Hosea', 'Hosea', 'Hos.', 'Hos.', 'Ho'),
(29, 0, 'Joel', 'Joel', 'Joel', 'Joel', 'Joe'),
(30, 0, 'Amos', 'Amos', 'Amos', 'Amos', 'Am'),
(31, 0, 'Obadiah', 'Obadiah', 'Obad.', 'Obad.', 'Ob'),
(32, 0, 'Jonah', 'Jonah', 'Jonah', 'Jonah', 'Jon'),
(33, 0, 'Micah', 'Micah', 'Mic.', 'Mic.', 'Mic'),
(34, 0, 'Nahum', 'Nahum', 'Nah.', 'Nah.', 'Na'),
(35, 0, 'Habakkuk', 'Habakkuk', 'Hab.', 'Hab.', 'Hab'),
(36, 0, 'Zephaniah', 'Zephaniah', 'Zeph.', 'Zeph.', 'Zep'),
(37, 0, 'Haggai', 'Haggai', 'Hag.', 'Hag.', 'Hag'),
(38, 0, 'Zechariah', 'Zechariah', 'Zech.', 'Zech.', 'Zec'),
(39, 0, 'Malachi', 'Malachi', 'Mal.', 'Mal.', 'Mal'),
(40, 0, 'Matthew', 'Matthew', 'Matt.', 'Matt.', 'Mt'),
(41, 0, 'Mark', 'Mark', 'Mark', 'Mark', 'Mr'),
(42, 0, 'Luke', 'Luke', 'Luke', 'Luke', 'Lu'),
(43, 0, 'John', 'John', 'John', 'John', 'Joh'),
(44, 0, 'Acts', 'Acts', 'Acts', 'Acts', 'Ac'),
(45, 0, 'Romans', 'Romans', 'Rom.', 'Rom.', 'Ro'),
(46, 0, '1 Corinthians', '1 Corinthians', '1 Cor.', '1 Cor.', '1Co'),
(47, 0, '2 Corinthians', '2 Corinthians', '2 Cor.', '2 Cor.', '2Co'),
(48, 0, 'Galatians', 'Galatians', 'Gal.', 'Gal.', 'Ga'),
(49, 0, 'Ephesians', 'Ephesians', 'Eph.', 'Eph.', 'Eph'),
(50, 0, 'Philippians', 'Philippians', 'Phil.', 'Phil.', 'Php'),
(51, 0, 'Colossians', 'Colossians', 'Col.', 'Col.', 'Col'),
(52, 0, '1 Thessalonians', '1 Thessalonians', '1 Thess.', '1 Thess.', '1Th'),
(53, 0, '2 Thessalonians', '2 Thessalonians', '2 Thess.', '2 Thess.', '2Th'),
(54, 0, '1 Timothy', '1 Timothy', '1 Tim.', '1 Tim.', '1Ti'),
(55, 0, '2 Timothy', '2 Timothy', '2 Tim.', '2 Tim.', '2Ti'),
(56, 0, 'Titus', 'Titus', 'Titus', 'Titus', 'Tit'),
(57, 0, 'Philemon', 'Philemon', 'Philem.', 'Philem.', 'Phm'),
(58, 0, 'Hebrews', 'Hebrews', 'Heb.', 'Heb.', 'Heb'),
(59, 0, 'James', 'James', 'Jas.', 'Jas.', 'Jas'),
(60, 0, '1 Peter', '1 Peter', '1 Pet.', '1 Pet.', '1Pe'),
(61, 0, '2 Peter', '2 Peter', '2 Pet.', '2 Pet.', '2Pe'),
(62, 0, '1 John', '1 John', '1 John', '1 John', '1Jo'),
(63, 0, '2 John', '2 John', '2 John', '2 John', '2Jo'),
(64, 0, '3 John', '3 John', '3 John', '3 John', '3Jo'),
(65, 0, 'Jude', 'Jude', 'Jude', 'Jude', 'Jude'),
(66, 0, 'Revelation', 'Revelation', 'Rev.', 'Rev.', 'Re');

-- Sign-language Bibles cite the books by their English names.
INSERT INTO BibleBookName
SELECT BookNumber, 420, StandardBookName, StandardSingularBookName, StandardBookAbbreviation, StandardSingularBookAbbreviation, OfficialBookAbbreviation
FROM BibleBookName WHERE LanguageId = 0;
