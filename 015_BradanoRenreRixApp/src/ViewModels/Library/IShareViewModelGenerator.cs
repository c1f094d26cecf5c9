/*
 * Creates view models for sharing content as a link or as a file. Link factories cover Mediator
 * media, documents with an optional paragraph, Bible books, chapters and verses, and publications.
 * File factories cover a local media card and an independent file given by Uri.
 */
using Bradano.RenreRix.App.Library;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.FinderUriGenerator.Identifiers;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.App.ViewModels.Library;
using System;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.RenreRix.Userdata.Locations;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface IShareViewModelGenerator
    {
        /// <summary>
        /// In the Mediator overloads the title is optional and defaults to null.
        /// </summary>
        IShareLinkViewModel CreateShareMediatorLink(IMediaCard mediaCard, string title = null);
        IShareLinkViewModel CreateShareMediatorLink(IMediaItem mediatorItem, string title = null);
        /// <summary>
        /// MediaType is fully qualified so that the identifiers' type is the one meant.
        /// </summary>
        IShareLinkViewModel CreateShareMediatorLink(MediatorLocation mediatorLocation, Bradano.Meps.FinderUriGenerator.Identifiers.MediaType mediaType, string title = null);
        /// <summary>
        /// The two document overloads differ only in the language, given as a string or as an int.
        /// </summary>
        IShareLinkViewModel CreateShareDocumentLink(string title, string mepsLanguage, int mepsDocumentId, int? paragraph = null);
        IShareLinkViewModel CreateShareDocumentLink(string title, int mepsLanguage, int mepsDocumentId, int? paragraph = null);
        IShareLinkViewModel CreateShareBibleBookLink(int mepsLanguageId, int book);
        IShareLinkViewModel CreateShareBibleChapterLink(int mepsLanguageId, int book, int chapter);
        /// <summary>
        /// A verse link takes either a typed verse id with BibleInfo and a numeric language, or a
        /// language symbol with plain book, chapter and verse numbers.
        /// </summary>
        IShareLinkViewModel CreateShareBibleVerseLink(int mepsLanguageId, BibleVerseId verse, BibleInfo info);
        IShareLinkViewModel CreateShareBibleVerseLink(string languageSymbol, int book, int chapter, int verse);
        IShareLinkViewModel CreateSharePublicationLink(string title, IPublicationKey publicationKey);
        IShareFileViewModel CreateShareMediaFileViewModel(IMediaCard mediaCard);
        IShareFileViewModel CreateShareIndependentMediaViewModel(string title, Uri fileUri);
    }
}
