/*
 * Builds view models for sharing. Links are produced with the finder URI generator from media
 * cards, mediator items, mediator locations, documents, Bible books, chapters and verses, and
 * publications. File shares cover downloaded or standalone media. Numeric language IDs are turned
 * into language symbols and Bible book names through the injected unit, and several methods throw
 * when a language ID is unknown. Standalone media is copied to a temporary file that is deleted
 * once the share reports completion.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using CommonServiceLocator;
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.ViewModels.Media;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.FinderUriGenerator;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.References;
using MediaType = Bradano.Meps.Mediator.Entity.MediaType;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public sealed class ShareViewModelGenerator
    :   IShareViewModelGenerator
    {
        /// <summary>
        /// Publication symbol used for every Bible link built here.
        /// </summary>
        private const string NwtPubSymbol = "nwt";

        private readonly IMepsUnit _mepsUnit;

        /// <summary>
        /// When no unit is passed, it is resolved from the service locator.
        /// </summary>
        public ShareViewModelGenerator(IMepsUnit? mepsUnit = null)
        {
            _mepsUnit = mepsUnit ?? ServiceLocator.Current.GetInstance<IMepsUnit>();
        }

        /// <summary>
        /// Zero or negative document IDs and issue tags, and tracks below 0, are left unset, so
        /// Track 0 is kept while Track -1 is omitted. Any media type other than audio is shared as
        /// video. The title is passed through as given and may be null.
        /// </summary>
        public IShareLinkViewModel CreateShareMediatorLink(
            IMediaCard mediaCard,
            string title = null)
        {
            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    new MediaIdentifier.Builder
                    {
                        MediaType = mediaCard.MediaKey.MediaType == RenreRix.Meps.JWMedia.MediaType.Audio
                            ? Bradano.Meps.FinderUriGenerator.Identifiers.MediaType.Audio
                            : Bradano.Meps.FinderUriGenerator.Identifiers.MediaType.Video,
                        LanguageSymbol = _mepsUnit.GetLanguage(mediaCard.MediaKey.MepsLanguage).Symbol,
                        DocumentId = mediaCard.MediaKey.MepsDocumentId > 0
                            ? mediaCard.MediaKey.MepsDocumentId
                            : default(int?),
                        KeySymbol = mediaCard.MediaKey.KeySymbol,
                        IssueTagNumber = mediaCard.MediaKey.IssueTagNumber > 0
                            ? mediaCard.MediaKey.IssueTagNumber
                            : default(int?),
                        Track = mediaCard.MediaKey.Track > -1
                            ? mediaCard.MediaKey.Track
                            : default(int?),
                    }));
        }

        /// <summary>
        /// Unlike the media card overload, the title falls back to the item's own title, and the
        /// language symbol falls back to the mediator language symbol when the item has none.
        /// </summary>
        public IShareLinkViewModel CreateShareMediatorLink(IMediaItem mediatorItem, string title = null)
        {
            return new ShareLinkViewModel(
                title ?? mediatorItem.Title,
                FinderUriGenerator.CreateFinderUri(
                    new MediaIdentifier.Builder
                    {
                        MediaType = mediatorItem.Type == MediaType.Audio
                            ? Bradano.Meps.FinderUriGenerator.Identifiers.MediaType.Audio
                            : Bradano.Meps.FinderUriGenerator.Identifiers.MediaType.Video,
                        LanguageSymbol = mediatorItem.LanguageSymbol ?? mediatorItem.MediatorLanguageSymbol,
                        DocumentId = mediatorItem.DocumentId,
                        KeySymbol = mediatorItem.PubSymbol,
                        IssueTagNumber = mediatorItem.IssueDate,
                        Track = mediatorItem.Track,
                    }));
        }
        
        /// <summary>
        /// A location with no language gets an empty language symbol instead of an exception; its
        /// nullable numeric fields are cast and passed through, nulls included.
        /// </summary>
        public IShareLinkViewModel CreateShareMediatorLink(
            MediatorLocation location,
            Bradano.Meps.FinderUriGenerator.Identifiers.MediaType mediaType,
            string title = null)
        {
            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    new MediaIdentifier.Builder
                    {
                        MediaType = mediaType,
                        LanguageSymbol = location.MepsLanguage.HasValue
                            ? _mepsUnit.GetLanguage((int) location.MepsLanguage.Value).Symbol
                            : string.Empty,
                        DocumentId = (int?) location.MepsDocumentId,
                        KeySymbol = location.KeySymbol,
                        IssueTagNumber = (int?) location.IssueTagNumber,
                        Track = (int?) location.Track,
                    }));
        }

        /// <summary>
        /// The paragraph, when given, is passed with the document identifier to the URI generator.
        /// </summary>
        public IShareLinkViewModel CreateShareDocumentLink(
            string title,
            string languageSymbol,
            int mepsDocumentId,
            int? paragraph = null)
        {
            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    new DocumentIdentifier(languageSymbol, mepsDocumentId),
                    paragraph));
        }
        
        /// <summary>
        /// Resolves the language ID to its symbol, then delegates to the symbol overload; an
        /// unknown ID raises an exception.
        /// </summary>
        public IShareLinkViewModel CreateShareDocumentLink(
            string title,
            int mepsLanguage,
            int mepsDocumentId,
            int? paragraph = null)
        {
            string? symbol = _mepsUnit.GetLanguage(mepsLanguage)?.Symbol;
            
            if (symbol == null)
            {
                throw new Exception($"Language with ID {mepsLanguage} not found in MEPS unit.");
            }
            
            return CreateShareDocumentLink(title, symbol, mepsDocumentId, paragraph);
        }

        public IShareLinkViewModel CreateShareBibleBookLink(int mepsLanguageId, int book)
        {
            // The title is the standard book name taken from the first Bible info the unit lists.
            string title = _mepsUnit.GetBibleBook(
                    book,
                    _mepsUnit.GetBibleInfos().First(),
                    _mepsUnit.GetLanguage(mepsLanguageId).Id)
                .Names
                .StandardBookName;
            
            string? languageSymbol = _mepsUnit.GetLanguage(mepsLanguageId)?.Symbol;
            
            if (languageSymbol == null)
            {
                throw new Exception($"Language with ID {mepsLanguageId} not found in MEPS unit.");
            }

            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    new BibleBookIdentifier(
                        languageSymbol,
                        NwtPubSymbol,
                        book)));
        }

        public IShareLinkViewModel CreateShareBibleChapterLink(
            int mepsLanguageId,
            int book,
            int chapter)
        {
            // The title is the singular book name followed by the chapter number, so chapter 3
            // gives a title ending in 3.
            string title = $"{GetSingularBookName(book, mepsLanguageId)} {chapter}";
            string pubSymbol = NwtPubSymbol;
            
            string? languageSymbol = _mepsUnit.GetLanguage(mepsLanguageId)?.Symbol;
            
            if (languageSymbol == null)
            {
                throw new Exception($"Language with ID {mepsLanguageId} not found in MEPS unit.");
            }

            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(BibleCitationIdentifier.CreateSingleLocationCitation(
                    pubSymbol,
                    languageSymbol,
                    BibleLocation.MakeChapterLocation(book, chapter))));
        }

        /// <summary>
        /// Looks up the chapter citation for a range that starts and ends at the given verse ID and
        /// takes the first result. That citation supplies both the title, formatted with standard
        /// book names, and the verse location, built from its book, chapter and first verse
        /// numbers.
        /// </summary>
        public IShareLinkViewModel CreateShareBibleVerseLink(
            int mepsLanguageId,
            BibleVerseId verse,
            BibleInfo info)
        {
            Language language = _mepsUnit.GetLanguage(mepsLanguageId);
            
            BibleChapterCitation citation = _mepsUnit
                .GetBibleChapterCitations(
                    info,
                    language.Id,
                    (int) verse,
                    (int) verse)
                .First();

            string title = ReferenceFormatting.FormatVerseLocation(
                citation,
                _mepsUnit.GetBibleCluesInfo(info, language.Id),
                ReferenceFormatting.BookNameFormat.Standard);

            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    BibleCitationIdentifier.CreateSingleLocationCitation(
                        NwtPubSymbol,
                        language.Symbol,
                        BibleLocation.MakeVerseLocation(
                            (int) citation.ChapterLocation.BookNumber,
                            (int) citation.ChapterLocation.ChapterNumber,
                            (int) citation.FirstVerseNumber))));
        }
        
        public IShareLinkViewModel CreateShareBibleVerseLink(
            string languageSymbol,
            int book,
            int chapter,
            int verse)
        {
            // The language symbol is resolved back to an ID only to get the singular book name for
            // the title, which holds the book and chapter.
            string title = $"{GetSingularBookName(book, (int) _mepsUnit.GetLanguage(languageSymbol).Id)} {chapter}";
            string pubSymbol = NwtPubSymbol;

            return new ShareLinkViewModel(
                title,
                FinderUriGenerator.CreateFinderUri(
                    BibleCitationIdentifier.CreateSingleLocationCitation(
                        pubSymbol,
                        languageSymbol,
                        BibleLocation.MakeVerseLocation(book, chapter, verse))));
        }

        /// <summary>
        /// A positive issue tag number yields a periodical identifier with that issue, and zero or
        /// below yields a non-periodical one. Throws when the language ID is unknown.
        /// </summary>
        public IShareLinkViewModel CreateSharePublicationLink(
            string title,
            IPublicationKey publicationKey)
        {
            string? languageSymbol = _mepsUnit.GetLanguage(publicationKey.MepsLanguage)?.Symbol;
            
            if (languageSymbol == null)
            {
                throw new Exception($"Language with ID {publicationKey.MepsLanguage} not found in MEPS unit.");
            }

            return new ShareLinkViewModel(
                    title,
                    FinderUriGenerator.CreateFinderUri(
                        publicationKey.IssueTagNumber > 0
                            ? PublicationIdentifier.CreatePeriodicalIdentifier(
                                languageSymbol,
                                publicationKey.KeySymbol,
                                publicationKey.IssueTagNumber)
                            : PublicationIdentifier.CreateNonPeriodicalIdentifier(
                                languageSymbol,
                                publicationKey.KeySymbol)));
        }

        /// <summary>
        /// Shares the card's own file path in place, without copying it.
        /// </summary>
        public IShareFileViewModel CreateShareMediaFileViewModel(IMediaCard mediaCard)
        {
            return new ShareFileViewModel(
                mediaCard.Title,
                mediaCard.FilePath);
        }
        
        public IShareFileViewModel CreateShareIndependentMediaViewModel(string title, Uri fileUri)
        {
            // A new GUID placed before the original file name keeps temporary copies of the same
            // file from colliding.
            string tempFilePath = Path.Combine(
                Path.GetTempPath(),
                $"{Guid.NewGuid()}_{Path.GetFileName(fileUri.LocalPath)}");

            // The copy is made before the view model exists, so a missing source file throws here
            // and no view model is returned.
            using (FileStream source = File.OpenRead(fileUri.LocalPath))
            using (FileStream destination = File.Create(tempFilePath))
            {
                source.CopyTo(destination);
            }

            var viewModel = new ShareFileViewModel(title, tempFilePath);

            // An empty handler observes errors from NotifyComplete so they are not left unhandled.
            viewModel.NotifyComplete.ThrownExceptions.Subscribe(_ => { });
            // Each completion deletes the temporary copy. Catch turns any error, including a
            // failed delete, into a single Unit so this subscription ends without surfacing it.
            viewModel.NotifyComplete
                .Do(_ => File.Delete(tempFilePath))
                .Catch(Observable.Return(Unit.Default))
                .Subscribe();

            return viewModel;
        }
        
        
        /// <summary>
        /// Reads the singular book name from the first Bible info, for the language whose ID is
        /// given.
        /// </summary>
        private string GetSingularBookName(int book, int language)
        {
            return _mepsUnit
                .GetBibleBook(
                    book,
                    _mepsUnit.GetBibleInfos().First(),
                    _mepsUnit.GetLanguage(language).Id)
                .Names
                .StandardSingularBookName;
        }

        /// <summary>
        /// Immutable pair of title and link returned by every link method.
        /// </summary>
        private sealed class ShareLinkViewModel
        :   IShareLinkViewModel
        {
            public ShareLinkViewModel(string title, Uri linkUri)
            {
                Title = title;
                LinkUri = linkUri;
            }

            public string Title { get; }
            public Uri LinkUri { get; }
        }
    }
}
