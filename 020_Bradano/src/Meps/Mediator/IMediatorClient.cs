/*
 * Public mediator contract that combines synchronous queries with asynchronous update and
 * availability calls. GetRootCategory, GetMediaItems and the FindLocal lookups return entity
 * interfaces, and GetMediaItems' allowConventionReleases flag defaults to false. The async members
 * list available language symbols, list the titles of one item across languages by its
 * language-agnostic key, and check content availability for a set of language symbols.
 * MediatorClientLogs exposes log events as an observable.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.Mediator.LocalStore;
using Bradano.Meps.Mediator.RemoteStore;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator
{
    public interface IMediatorClient
    {
        IObservable<MediatorClientLogType> MediatorClientLogs { get; }

        ICategory GetRootCategory(string languageSymbol, CategoryType categoryType);
        IEnumerable<IMediaItem> GetConventionReleases(string languageSymbol, int conventionDay);
        IEnumerable<int> GetDaysWithConventionReleases(string languageSymbol);
        IEnumerable<IMediaItem> GetMediaItems(ICategory category, bool allowConventionReleases = false);
        ISet<ILanguage> GetLocallyAvailableLanguages();
        Task<IEnumerable<string>> GetAvailableLanguagesAsync();
        Task<IEnumerable<IMediaItemTitle>> GetAvailableLanguagesAsync(string languageAgnosticNaturalKey);
        IMediaItem FindLocalItemInAnyCachedLanguage(string languageAgnosticNaturalKey);

        IMediaItem FindLocalMediaItem(string languageSymbol, string languageAgnosticNaturalKey);

        /// <summary>
        /// These lookups identify an item by media type, publication symbol and a nullable document
        /// id, issue date and track; the universal variant takes the language only for the title.
        /// </summary>
        IMediaItem FindLocalMediaItem(MediaType mediaType, string languageSymbol, string pubSymbol,
            int? documentId, int? issueDate, int? track);
        
        IMediaItem FindLocalUniversalMediaItem(MediaType mediaType, string languageSymbolForTitle, string pubSymbol,
            int? documentId, int? issueDate, int? track);
        
        /// <summary>
        /// Takes a set of locators and a set of addenda together with a forced-update flag, and
        /// returns one result per language.
        /// </summary>
        Task<ISet<ILanguageUpdateResult>> UpdateLanguagesAsync(
            ISet<ILanguageDataLocator> locators,
            ISet<MediaAddendum> mediaAddendum,
            bool addendumForcedUpdate);

        Task<IContentAvailabilityPackage> GetContentAvailabilityAsync(ISet<string> languageSymbols, bool addendumForcedUpdate);
    }
}
