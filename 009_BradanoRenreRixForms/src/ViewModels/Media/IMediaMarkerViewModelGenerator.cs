/*
 * Builds marker view models for media tied to text: verse markers for a chapter location in a
 * Bible, and paragraph markers for a document, an extract or an internal link within a
 * publication. The caller picks the overload by the kind of source it holds, and every overload
 * returns a lazy-capable sequence.
 */
using System.Collections.Generic;
using Bradano.Meps.RenreRix.Userdata;
using Bradano.Meps.MepsUnit.Entity;
using Bradano.RenreRix.Meps.JWPub;

namespace Bradano.RenreRix.Forms.ViewModels.Media
{
    public interface IMediaMarkerViewModelGenerator
    {
        IEnumerable<JwpubVerseMarkerViewModel> GetMediaMarkerViewModels(ChapterLocation chapterLocation, IBible bible);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Bradano.Meps.Jwpub.Entity.Document document, IPublication publication);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Bradano.Meps.Jwpub.Entity.Extract extract, IPublication publication);
        IEnumerable<JwpubParagraphMarkerViewModel> GetMediaMarkerViewModels(Bradano.Meps.Jwpub.Entity.InternalLink link, IPublication publication);
    }
}
