using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

using MepsLanguage = Bradano.Meps.MepsUnit.Entity.Language;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    public partial class PublicationsRootLaunchViewModel
    {
        /// <summary>
        /// Each issue year once, as the periodical years screen lists them.
        /// </summary>
        private static IObservable<IEnumerable<int>> GetAvailableIssueYears(IEnumerable<int> issueYears) =>
            Observable.Return(issueYears.Distinct().ToList());

        /// <summary>
        /// The days with publication releases together with the days the media catalog has
        /// releases for in the selected language, each once and in order.
        /// </summary>
        private IObservable<IEnumerable<int>> GetAvailableConventionDays(IEnumerable<int> publicationDays) =>
            _mepsUnit.GetLanguage(ContentLanguage.SelectedLanguage?.LanguageId ?? 0) is MepsLanguage language
                ? _mediator.GetConventionReleaseDays(language)
                    .DefaultIfEmpty(Enumerable.Empty<int>())
                    .Select(mediaDays => publicationDays.Union(mediaDays).OrderBy(day => day).ToList())
                : Observable.Return(publicationDays.Distinct().OrderBy(day => day).ToList());
    }
}
