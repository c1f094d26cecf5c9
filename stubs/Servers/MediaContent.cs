// Stands in for the media catalog host (mediator catalogs, item availability, app config) and the pub-media
// links API: answers computed from the media and publication files of the content folder, classified by the
// app's filename grammar (017).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Bradano.Meps.FilenameParsing;
using Bradano.Meps.Jwpub;
using Bradano.Meps.MepsUnit;
using Bradano.Meps.XPlat.Media.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace Bradano.RenreRix.Servers
{
    internal sealed class MediaContent
    {
        private readonly string _contentFolder;
        private readonly string _mediaFolder;
        private readonly MepsUnit _unit;

        internal MediaContent(string contentFolder, MepsUnit unit)
        {
            _contentFolder = contentFolder;
            _mediaFolder = Path.Combine(contentFolder, "media");
            _unit = unit;
        }

        private sealed record MediaFile(string Path, string Relative, FilenameInfo Info)
        {
            internal bool IsMedia => Info.IsAudio || Info.IsVideo;
        }

        /// <summary>
        /// The files under folder whose names the filename grammar accepts.
        /// </summary>
        private List<MediaFile> Files(string folder) => !Directory.Exists(folder) ? new List<MediaFile>()
            : Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => FilenameParser.TryParse(Path.GetFileName(path), out var info)
                    ? new MediaFile(path, Path.GetRelativePath(_contentFolder, path).Replace('\\', '/'), info) : null)
                .Where(file => file != null)
                .ToList();

        private static string Url(MediaFile file, string origin) => origin + "/assets/" + string.Join("/", file.Relative.Split('/').Select(Uri.EscapeDataString));

        private static string Md5(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }

        private static string Type(FilenameInfo info) => info.IsAudio ? "AUDIO" : "VIDEO";

        /// <summary>
        /// The app's natural keys: pub-SYMBOL or docid-ID, the language (none in the language-agnostic key), the
        /// issue, the Bible book, the track (x when none) and AUDIO or VIDEO.
        /// </summary>
        private static string Key(FilenameInfo info, string language) => string.Join("_", new[]
        {
            info.IsDocIdBased ? $"docid-{info.MepsDocumentId}" : $"pub-{info.PubSymbol}", language,
            info.IssueDate > 0 ? info.IssueDate.ToString() : null, info.BibleBookNum > 0 ? info.BibleBookNum.ToString() : null,
            info.TrackNum?.ToString() ?? "x", Type(info),
        }.Where(part => part != null));

        private static bool SameItem(FilenameInfo image, FilenameInfo media) =>
            image.PubSymbol == media.PubSymbol && image.MepsDocumentId == media.MepsDocumentId && image.IssueDate == media.IssueDate && image.TrackNum == media.TrackNum;

        /// <summary>
        /// Title, duration and frame size as the app's media reader finds them; a publication's title from its manifest.
        /// </summary>
        private static (string Title, double Duration, int Width, int Height) Describe(MediaFile file)
        {
            if (file.Info.FileFormat == "jwpub")
            {
                var package = Jwpub.GetExtractor().CreateExtractionPackageAsync(() => Task.FromResult<Stream>(File.OpenRead(file.Path))).GetAwaiter().GetResult();
                return (package.Manifest.Publication.Title, 0, 0, 0);
            }
            using var stream = File.OpenRead(file.Path);
            var name = Path.GetFileName(file.Path);
            var video = file.Info.IsVideo ? MediaFiles.GetVideoFileMetadataAsync(stream, name).GetAwaiter().GetResult() : null;
            var audio = video ?? (file.Info.IsAudio ? MediaFiles.GetAudioFileMetadataAsync(stream, name).GetAwaiter().GetResult() : null);
            var title = string.IsNullOrEmpty(audio?.Title) ? Path.GetFileNameWithoutExtension(file.Path) : audio.Title;
            return (title, audio?.Duration.TotalSeconds ?? 0, video?.FrameWidth ?? 0, video?.FrameHeight ?? file.Info.Resolution);
        }

        private static JObject Images(IEnumerable<MediaFile> images, string origin)
        {
            var json = new JObject();
            foreach (var image in images.Where(image => image.Info.ImageType != null && image.Info.ImageSize != null))
            {
                ((JObject)(json[image.Info.ImageType.ToLowerInvariant()] ??= new JObject()))[image.Info.ImageSize.ToLowerInvariant()] = Url(image, origin);
            }
            return json.HasValues ? json : null;
        }

        private static JObject Typed(string type, JToken value) => new JObject { ["type"] = type, ["o"] = value };

        /// <summary>
        /// A catalog file: typed JSON objects one after another, the schema version first and a signature (the
        /// SHA-256 of all before it) last, gzipped.
        /// </summary>
        private static Reply Signed(IEnumerable<JObject> objects)
        {
            // The schema version is always written as 1. The signature line is only the SHA-256 of
            // the text before it, not a signature made with any key.
            var text = string.Concat(objects.Prepend(Typed("catalogSchemaVersion", 1)).Select(json => json.ToString(Formatting.None) + "\n"));
            using var bytes = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
            return Reply.Gzip(text + Typed("signature", Reply.Sha256(bytes)).ToString(Formatting.None));
        }

        /// <summary>
        /// languages.json.gz lists the languages media files are present in; LANG.json.gz is that language's
        /// catalog: the folders under media/ as categories, its media files (and those of language groups such
        /// as univ) as media items.
        /// </summary>
        internal Reply Catalog(string file, string origin)
        {
            var files = Files(_mediaFolder);
            var languages = files.Where(f => f.IsMedia && f.Info.LangCode != null).Select(f => f.Info.LangCode).Distinct().OrderBy(symbol => symbol).ToList();
            if (file == "languages.json.gz")
            {
                return Signed(new[] { Typed("languages", new JArray(languages.Select(symbol => new JObject { ["languageSymbol"] = symbol, ["catalogFilePath"] = symbol + ".json.gz" }))) });
            }
            var language = languages.FirstOrDefault(symbol => file == symbol + ".json.gz");
            if (language == null)
            {
                return null;
            }
            var items = files.Where(f => f.IsMedia && (f.Info.LangCode == language || !f.Info.IsVernacular))
                .GroupBy(f => Key(f.Info, f.Info.LangCode ?? f.Info.LangGroup))
                .Select(group => (Folder: Path.GetDirectoryName(group.First().Path), Json: Item(group.Key, group.ToList(), files, origin)))
                .ToList();
            var unit = _unit.Languages.FirstOrDefault(l => l.Symbol == language);
            var objects = new List<JObject>
            {
                Typed("language", new JObject
                {
                    ["symbol"] = language, ["name"] = unit?.EnglishName ?? language, ["vernacular"] = unit?.VernacularName ?? language,
                    ["locale"] = unit?.PrimaryIetfCode, ["isRtl"] = unit?.Script.IsRightToLeft ?? false, ["isSignLanguage"] = unit?.IsSignLanguage ?? false,
                }),
            };
            objects.AddRange(new DirectoryInfo(_mediaFolder).GetDirectories().OrderBy(d => d.Name).Select(folder => Typed("category", Category(folder, items, files, origin))));
            objects.AddRange(items.Select(item => Typed("media-item", item.Json)));
            return Signed(objects);
        }

        private static JObject Item(string naturalKey, List<MediaFile> group, List<MediaFile> files, string origin)
        {
            var first = group[0];
            var info = first.Info;
            var folders = first.Relative.Split('/');
            var description = Describe(first);
            // Dates and checksums here come from the files on disk. firstPublished is the oldest
            // last write time in the group, so copying or touching a file changes it. tags holds
            // ConventionRelease only for files under a ConvReleases folder and is empty otherwise.
            return new JObject
            {
                ["naturalKey"] = naturalKey, ["languageAgnosticNaturalKey"] = Key(info, null),
                ["keyParts"] = new JObject
                {
                    ["languageCode"] = info.LangCode, ["formatCode"] = Type(info), ["pubSymbol"] = info.PubSymbol, ["track"] = info.TrackNum,
                    ["issueDate"] = info.IssueDate > 0 ? info.IssueDate : null, ["docID"] = info.IsDocIdBased ? info.MepsDocumentId : null,
                },
                ["title"] = description.Title, ["duration"] = description.Duration,
                ["firstPublished"] = new DateTimeOffset(group.Min(f => File.GetLastWriteTimeUtc(f.Path))).ToString("o"),
                ["checksums"] = new JArray(group.Select(f => Md5(f.Path))),
                ["tags"] = new JArray(folders.Contains("ConvReleases") ? new[] { "ConventionRelease" } : new string[0]),
                ["primaryCategory"] = folders[1],
                ["images"] = Images(files.Where(f => f.Info.IsImage && SameItem(f.Info, info)), origin),
            };
        }

        /// <summary>
        /// A folder under media/: its media items, its subfolders as subcategories, and the images in it that
        /// belong to no media file as its own.
        /// </summary>
        private static JObject Category(DirectoryInfo folder, List<(string Folder, JObject Json)> items, List<MediaFile> files, string origin)
        {
            var subfolders = folder.GetDirectories().OrderBy(d => d.Name).ToList();
            return new JObject
            {
                ["key"] = folder.Name, ["name"] = folder.Name, ["type"] = subfolders.Any() ? "container" : "ondemand",
                ["media"] = new JArray(items.Where(item => item.Folder == folder.FullName).Select(item => item.Json["naturalKey"])),
                ["images"] = Images(files.Where(f => f.Info.IsImage && Path.GetDirectoryName(f.Path) == folder.FullName && !files.Any(m => m.IsMedia && SameItem(f.Info, m.Info))), origin),
                ["subcategories"] = new JArray(subfolders.Select(subfolder => Category(subfolder, items, files, origin))),
            };
        }

        /// <summary>
        /// The languages a media item (by its language-agnostic key) is present in, with its title in each.
        /// </summary>
        internal Reply Availability(string languageAgnosticNaturalKey)
        {
            var titles = new JObject();
            foreach (var language in Files(_mediaFolder).Where(f => f.IsMedia && f.Info.LangCode != null && Key(f.Info, null) == languageAgnosticNaturalKey).GroupBy(f => f.Info.LangCode))
            {
                titles[language.Key] = new JObject { ["title"] = Describe(language.First()).Title };
            }
            return Reply.Json(new JObject { ["languages"] = titles });
        }

        /// <summary>
        /// The pixel size of each image shape and size present under media/.
        /// </summary>
        internal Reply AppConfig()
        {
            var sizes = new JObject();
            foreach (var image in Files(_mediaFolder).Where(f => f.Info.IsImage && f.Info.ImageType != null && f.Info.ImageSize != null))
            {
                try
                {
                    // Image sizes are read from the image files themselves, so a file the tag
                    // reader cannot open leaves its shape and size out of the config.
                    using var file = TagLib.File.Create(image.Path);
                    ((JObject)(sizes[image.Info.ImageType.ToLowerInvariant()] ??= new JObject()))[image.Info.ImageSize.ToLowerInvariant()] =
                        new JObject { ["width"] = file.Properties.PhotoWidth, ["height"] = file.Properties.PhotoHeight };
                }
                catch (Exception)
                {
                    // Not an image the tag reader opens: its size stays unknown.
                }
            }
            var config = new JObject();
            if (sizes.HasValues)
            {
                config["imageSizes"] = sizes;
            }
            return Reply.Json(config);
        }

        private sealed class ShownRow
        {
            public string KeySymbol { get; set; }
            public int MepsLanguageIndex { get; set; }
            public int IssueTagNumber { get; set; }
            public int Track { get; set; }
            public int MepsDocumentId { get; set; }
        }

        /// <summary>
        /// The document each publication video shows, as the content folder's publications say (a Multimedia row
        /// with its key symbol, language, issue and track, attached to that one document).
        /// </summary>
        private Dictionary<(string Symbol, string Language, int Issue, int Track), int> DocumentsShown()
        {
            var shown = new Dictionary<(string, string, int, int), int>();
            var folder = Path.Combine(_contentFolder, "publications");
            foreach (var path in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.jwpub").OrderBy(path => path, StringComparer.Ordinal) : Enumerable.Empty<string>())
            {
                var package = Jwpub.GetExtractor().CreateExtractionPackageAsync(() => Task.FromResult<Stream>(File.OpenRead(path))).GetAwaiter().GetResult();
                var extracted = Directory.CreateTempSubdirectory();
                try
                {
                    var publication = package.ExtractToAsync(extracted).GetAwaiter().GetResult();
                    using var db = new SQLiteConnection(Path.Combine(publication.FullName, package.Manifest.Publication.Filename), SQLiteOpenFlags.ReadOnly);
                    foreach (var row in db.Query<ShownRow>("SELECT m.KeySymbol, COALESCE(m.MepsLanguageIndex, ?) AS MepsLanguageIndex, m.IssueTagNumber, m.Track, d.MepsDocumentId " +
                        "FROM Multimedia m JOIN DocumentMultimedia dm ON dm.MultimediaId = m.MultimediaId JOIN Document d ON d.DocumentId = dm.DocumentId " +
                        "WHERE m.KeySymbol IS NOT NULL AND m.Track IS NOT NULL GROUP BY m.MultimediaId HAVING COUNT(DISTINCT d.MepsDocumentId) = 1", package.Manifest.Publication.Language))
                    {
                        var language = _unit.Languages.FirstOrDefault(l => (int)l.Id == row.MepsLanguageIndex)?.Symbol;
                        shown.TryAdd((row.KeySymbol.ToLowerInvariant(), language, row.IssueTagNumber, row.Track), row.MepsDocumentId);
                    }
                }
                finally
                {
                    extracted.Delete(true);
                }
            }
            return shown;
        }

        /// <summary>
        /// GETPUBMEDIALINKS: the publication and media files matching every parameter asked (pub, langwritten,
        /// issue, track, booknum (0: any book), docid, edition, fileformat), by language and then format; 404 when none.
        /// A file's docid is the one its name gives, else the document the publications show it in.
        /// </summary>
        internal Reply PubMediaLinks(NameValueCollection query, string origin)
        {
            bool Asked(string name, Func<string, bool> matches) => query[name] == null || matches(query[name]);
            var shown = new Lazy<Dictionary<(string Symbol, string Language, int Issue, int Track), int>>(DocumentsShown);
            int DocId(MediaFile f) => f.Info.IsDocIdBased || f.Info.PubSymbol == null || f.Info.TrackNum == null ? f.Info.MepsDocumentId
                : shown.Value.GetValueOrDefault((f.Info.PubSymbol.ToLowerInvariant(), f.Info.LangCode, f.Info.IssueTagNumber, f.Info.TrackNum.Value), f.Info.MepsDocumentId);
            var language = query["langwritten"];
            var found = Files(Path.Combine(_contentFolder, "publications")).Concat(Files(_mediaFolder)).Where(f => !f.Info.IsImage
                && string.Equals(f.Info.LangCode ?? f.Info.LangGroup, language, StringComparison.OrdinalIgnoreCase)
                && Asked("fileformat", formats => formats.Split(',').Contains(f.Info.FileFormat))
                && Asked("pub", symbol => string.Equals(symbol, f.Info.PubSymbol, StringComparison.OrdinalIgnoreCase))
                && Asked("docid", id => id == DocId(f).ToString())
                && Asked("issue", issue => issue == f.Info.IssueTagNumber.ToString())
                && Asked("track", track => track == f.Info.TrackNum?.ToString())
                && Asked("booknum", book => book == "0" ? f.Info.BibleBookNum > 0 : book == f.Info.BibleBookNum.ToString())
                && Asked("edition", edition => edition == f.Info.Edition)).ToList();
            if (found.Count == 0)
            {
                return null;
            }
            var formats = new JObject();
            foreach (var format in found.GroupBy(f => f.Info.FileFormat.ToUpperInvariant()))
            {
                formats[format.Key] = new JArray(format.Select(f =>
                {
                    var description = Describe(f);
                    // markers is always null here. A file with no title tag gets its file name as
                    // title. frameWidth and frameHeight stay 0 for formats that are not video.
                    return new JObject
                    {
                        ["title"] = description.Title, ["pub"] = f.Info.PubSymbol ?? string.Empty, ["track"] = f.Info.TrackNum ?? 0, ["booknum"] = f.Info.BibleBookNum,
                        ["docid"] = DocId(f), ["mimetype"] = ContentServer.MimeType(f.Path), ["filesize"] = new FileInfo(f.Path).Length,
                        ["duration"] = description.Duration, ["frameWidth"] = description.Width, ["frameHeight"] = description.Height,
                        ["label"] = f.Info.Resolution > 0 ? $"{f.Info.Resolution}p" : string.Empty, ["hasTrack"] = f.Info.TrackNum.HasValue, ["markers"] = null,
                        ["file"] = new JObject
                        {
                            ["url"] = Url(f, origin), ["checksum"] = Md5(f.Path), ["modifiedDateTime"] = new DateTimeOffset(File.GetLastWriteTimeUtc(f.Path)).ToString("o"),
                        },
                    };
                }));
            }
            return Reply.Json(new JObject { ["files"] = new JObject { [language] = formats } });
        }
    }
}
