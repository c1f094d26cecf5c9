/*
 * Internal store contract whose queries parallel IMediatorClient's but return the concrete
 * Category, Language and MediaItem types instead of interfaces. Its single-item lookups have
 * nullable return types. PersistLanguageData takes fetched LanguageData along with the image
 * sizes, the desired image sizes and the addenda. ApplyAddendum takes addenda for a single
 * language symbol on their own. MediatorClientLogs has the same observable type as the client's
 * log stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Realms;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.Mediator.RemoteStore;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.LocalStore
{
    internal interface ILocalMediatorStore
    {
        IObservable<MediatorClientLogType> MediatorClientLogs { get; }

        Category? GetCategory(string languageSymbol, string categoryKey);

        Language? GetLanguage(string languageSymbol);

        IEnumerable<MediaItem> GetMediaItems(ICategory category, bool allowConventionReleases);

        ISet<Language> GetAvailableLanguages();

        MediaItem? FindMediaItem(string languageSymbol, string languageAgnosticNaturalKey);

        MediaItem? FindMediaItem(MediaType mediaType, string languageSymbol, string pubSymbol, int? documentId, int? issueDate, int? track);

        MediaItem? FindUniversalMediaItem(MediaType mediaType, string languageSymbolForTitle, string pubSymbol, int? documentId, int? issueDate, int? track);
        
        IEnumerable<MediaItem> FindMediaItemsInAllLanguages(string languageAgnosticNaturalKey);

        void PersistLanguageData(
            LanguageData responseData,
            ImageSizes imageSizes,
            DesiredImageSizes desiredImages,
            IEnumerable<MediaAddendum> mediaAddendum);

        void ApplyAddendum(string languageSymbol, IEnumerable<MediaAddendum> mediaAddendum);
    }
}
