using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Bradano.RenreRix.App.Media;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.PubMedia.Metadata;

namespace Bradano.RenreRix.App.ViewModels.Bible
{
    public partial class BibleBookTocViewModel
    {
        /// <summary>
        /// One item per chapter video of the book, in track order. The book's streaming files are
        /// asked for once, for at most PubMediaApiCallTimeout seconds; a chapter left without files
        /// asks for its own when it is played.
        /// </summary>
        protected override async Task<IEnumerable<IMediaItemViewModel>> LoadChildrenAsync()
        {
            Title = _bibleBook.Names.StandardBookName;

            var multimedia = _bible
                .GetDocumentMultimedia(_bible.GetBookDocument(_bibleBook.Info.BookNumber).MepsDocumentId, MajorMediaType.Video)
                .Select(dm => dm.Multimedia)
                .Where(mm => mm.Track.HasValue)
                .OrderBy(mm => mm.Track.Value.Value)
                .ToList();

            var remoteMedia = await _pubMedia
                .Query(_bible.PublicationKey, _bibleBook.Info.BookNumber, this, _guards.CreatePassiveOfflineModeGuard())
                .ToObservable()
                .Timeout(TimeSpan.FromSeconds(PubMediaApiCallTimeout))
                .Catch(Observable.Return(Enumerable.Empty<IMediaFile>()))
                ?? Enumerable.Empty<IMediaFile>();

            return multimedia
                .Select(mm => _libraryItemViewModelGenerator.CreateBibleChapterGridItem(
                    _bible,
                    _chapterLocationsLookup.Value[mm.Track.Value.Value],
                    mm,
                    remoteMedia.Where(file => file.Track == mm.Track.Value.Value).ToList()))
                .ToList();
        }
    }
}
