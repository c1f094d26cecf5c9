/*
 * Turns a stream of catalog query providers into the ICatalog surface. Each lookup waits for the
 * first non-null provider, runs one query on it, and wraps the returned records in
 * CatalogPublication or CatalogBible objects that receive the same provider stream. Languages,
 * CatalogTimestamp and Bibles re-run whenever a new non-null provider arrives and replay the
 * latest result to later subscribers. The on-demand lookups complete after their first result.
 * Update fetching is forwarded unchanged to the injected updater, and GetNewPublications adds date
 * and attribute filtering and a newest-first ordering on top of a date-range query.
 */
using Bradano.Meps.RenreRix.Catalog.Lifecycle;
using Bradano.Meps.RenreRix.Catalog.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog
{
    // As implemented by ICatalog types (classes), one will need to perform background operations and catch
    // exceptions.  That would be due to threading and IO (disk / storage), and as such the intention is to
    // assure it's not blocking the caller thread when you want these returned values.
    internal class Catalog : ICatalog
    {
        /// <summary>
        /// Replay(1).AutoConnect(1) subscribes to the provider stream when the first observer
        /// arrives and keeps that subscription, so later observers get the latest value without
        /// querying again.
        /// </summary>
        internal Catalog(Uri imageAssetsRoot, IObservable<ICatalogQueryProvider> queryProvider, ICatalogUpdater updater)
        {
            _queries = queryProvider;
            _updater = updater;
            _imageAssetsRoot = imageAssetsRoot;

            // Each language entry is handed the whole provider stream rather than the current
            // provider, so it can query any later provider itself.
            Languages = queryProvider.WhereNotNull().Select(queries => queries.GetAvailableLanguages())
                .Select(languages => languages.Select(language => new LanguageContent(imageAssetsRoot, language, queryProvider)).ToList()).Replay(1).AutoConnect(1);
            CatalogTimestamp = queryProvider.WhereNotNull().Select(queries => queries.GetCurrentRevision().Created).Replay(1).AutoConnect(1);
            Bibles = queryProvider.WhereNotNull().Select(queries => queries.GetBibles().Select(pubDto => new CatalogBible(pubDto, imageAssetsRoot, queryProvider))).Replay(1).AutoConnect(1);
        }

        public IObservable<IEnumerable<ILanguageContent>> Languages { get; }

        public IObservable<ICatalogUpdatePackage> FetchUpdates(IEnumerable<PublicationAddendum> addenda, ValidateAsset validateZippedAsset) => _updater.FetchUpdates(addenda, validateZippedAsset);

        public IObservable<DateTimeOffset> CatalogTimestamp { get; }
        public IObservable<IEnumerable<ICatalogBible>> Bibles { get; }

        /// <summary>
        /// Take(1) ends the sequence once the first non-null provider answers, so a later provider
        /// swap does not emit again. If the stream completes without a non-null provider, the
        /// result completes empty.
        /// </summary>
        public IObservable<IEnumerable<uint>> GetLanguagesWithClassifications( ISet<uint> documentClassifications ) =>
            _queries.WhereNotNull().Select( queries => queries.GetLanguages( documentClassifications ) ).Take(1);

        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsContaining( uint documentId ) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetPublicationsContaining( documentId )
                    .Select( pub => new CatalogPublication( pub, _imageAssetsRoot, _queries ) ) ).Take(1);

        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching( uint documentClassification,
                                                                                      DateTimeOffset targetDate ) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetPublications( documentClassification, targetDate )
                    .Select( pub => new CatalogPublication( pub, _imageAssetsRoot, _queries ) ) ).Take(1);

        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsMatching( string keySymbol,
                                                                                      uint? issueTagNumber ) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetPublications( keySymbol, issueTagNumber )
                    .Select( pub => new CatalogPublication( pub, _imageAssetsRoot, _queries ) ) ).Take(1);

        public IObservable<IEnumerable<ICatalogPublication>> GetPublicationsWithSameRootSymbol(string rootKeySymbol, uint? issueTagNumber) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetWithMatchingRootSymbol((rootKeySymbol), issueTagNumber)
                    .Select( pub => new CatalogPublication( pub, _imageAssetsRoot, _queries ) ) ).Take(1);

        public IObservable<IEnumerable<ICatalogBible>> GetBiblesContainingBook( uint bookNumber ) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetBiblesContainingBook( bookNumber ).Select( pubDto =>
                    new CatalogBible( pubDto, _imageAssetsRoot, _queries ) ) ).Take(1);

        /// <summary>
        /// params lets callers pass any number of keys, and all of them go to the provider in a
        /// single query.
        /// </summary>
        public IObservable<IEnumerable<ICatalogPublication>>
            GetPublicationsMatching( params PublicationKey[] publicationKeys ) =>
            _queries.WhereNotNull().Select( queries =>
                queries.GetPublications( publicationKeys )
                    .Select( pubDto => new CatalogPublication( pubDto, _imageAssetsRoot, _queries ) ) ).Take(1);

        /// <summary>
        /// All cut-off dates are read from the local clock once, when this method is called, not
        /// when the result is subscribed to. A result reused later keeps the old window.
        /// </summary>
        public IObservable<IEnumerable<ICatalogPublication>> GetNewPublications(ISet<uint> mepsLanguageIds)
        {
            // we want to catch releases that were a little late, but when they are really old, they should not be returned
            DateTimeOffset latestDate = DateTimeOffset.Now;
            DateTimeOffset earliestDate = latestDate.Subtract( TimeSpan.FromDays( 45 ) );
            // The year checks below keep such items only from the previous calendar year onward.
            uint previousYear = (uint)(latestDate.Year - 1);
            // These publication type ids are the ones subject to the missing-issue-tag rule
            // further down.
            HashSet<uint> periodicalTypes = new HashSet<uint> { 7, 13, 14, 30 };

            // Issue tag numbers older than two months before today are excluded.
            DateTimeOffset today = latestDate.AddMonths( -2 );
            // InvariantCulture fixes the calendar and digits regardless of device locale, so the
            // parsed value is always an eight-digit year-month-day number.
            string yearToString = today.ToString( "yyyy", CultureInfo.InvariantCulture );
            string monthToString = today.ToString( "MM", CultureInfo.InvariantCulture );
            string dayToString = today.ToString( "dd", CultureInfo.InvariantCulture );
            string toMonthAgo = yearToString + monthToString + dayToString;
            // As an eight-digit year-month-day integer, the cut-off can be compared directly with
            // issue tag numbers, and it still fits in an int.
            int oneMonthAgo = int.Parse( toMonthAgo );

            return _queries.WhereNotNull().Select( queries =>
                queries.GetPublications( earliestDate, latestDate, mepsLanguageIds )
                    .Select( pub => new CatalogPublication( pub, _imageAssetsRoot, _queries ) )
                    .Where( publication =>
                    {
                        // Key symbols are compared in lower case. The "wp" and "g" symbols skip
                        // the issue-tag cut-off and are limited by year instead.
                        string lowercase = publication.KeySymbol.ToLower();
                        // The pattern match applies the cut-off only when an issue tag is present;
                        // items without one pass this check.
                        if ( lowercase != "wp" && lowercase != "g" && publication.IssueTagNumber is uint issueTagNumbers )
                        {
                            if ( issueTagNumbers < oneMonthAgo )
                                return false;
                        }
                        if ( (lowercase == "wp" || lowercase == "g") && publication.Year < 2018)
                        { return false; }

                        // Type 31 items are kept only from the previous year onward.
                        if ( publication.PublicationTypeId == 31 && publication.Year < previousYear )
                            return false;

                        // periodicals missing the IssueTagNumber are only returned when they are from this year
                        if ( periodicalTypes.Contains( publication.PublicationTypeId ) &&
                             publication.IssueTagNumber == null
                             && publication.Year < latestDate.Year ) return false;

                        if ( publication.Attributes != null )
                        {
                            // Wait blocks the filtering thread until the attribute stream yields
                            // its first list. If that stream completes empty or fails, Wait
                            // throws, which ends the whole result with an error.
                            IEnumerable<PublicationAttribute> attributes = publication.Attributes.Take(1).Wait();
                            if ( attributes != null )
                            {
                                // An "Archive" attribute excludes the item whatever its year.
                                if ( attributes.Any( a => a.Name == "Archive") )
                                {
                                    return false;
                                }

                                // The "Yearbook", "Kingdom News" and "Examining the Scriptures"
                                // attributes each apply the same previous-year cut-off as type 31.
                                if ( attributes.Any( a => a.Name == "Yearbook") )
                                {
                                    if ( publication.Year < previousYear )
                                    {
                                        return false;
                                    }
                                }

                                if ( attributes.Any( a => a.Name == "Kingdom News" ) )
                                {
                                    if ( publication.Year < previousYear )
                                    {
                                        return false;
                                    }
                                }

                                if ( attributes.Any( a => a.Name == "Examining the Scriptures") )
                                {
                                    if ( publication.Year < previousYear )
                                    {
                                        return false;
                                    }
                                }
                                
                            }
                        }
                        return true;
                    }) )
                .Select(whatsNew =>
                    {
                        // sort by the date and then the issue tag number.  People like to see the newest things.
                        var unsorted = whatsNew.ToList();
                        // Passing dateTwo first makes the sort newest first: a later date compares
                        // as smaller and moves ahead.
                        unsorted.Sort( ( itemOne, itemTwo ) => {
                            // CatalogedOn stands in when GenerallyAvailableDate is missing.
                            DateTimeOffset dateOne = itemOne.GenerallyAvailableDate ?? itemOne.CatalogedOn;
                            DateTimeOffset dateTwo = itemTwo.GenerallyAvailableDate ?? itemTwo.CatalogedOn;
                            // On equal dates, equal issue tags (including both missing) fall back
                            // to title order. Two present tags put the higher tag first. If only
                            // one item has a tag, control falls through to the date compare, which
                            // returns zero here.
                            if (dateTwo.Equals(dateOne))
                            {
                                // Titles that have the exact same release date may return differently causing entries to appear on different positions on android vs iOS.
                                if ( itemOne.IssueTagNumber == itemTwo.IssueTagNumber )
                                    return itemOne.Title.CompareTo(itemTwo.Title);
                                
                                if ( itemTwo.IssueTagNumber is uint issueTagTwo )
                                    if ( itemOne.IssueTagNumber is uint issueTagOne )
                                        return issueTagTwo.CompareTo( issueTagOne );
                            }
                            return DateTimeOffset.Compare( dateTwo, dateOne );
                        } );
                        return unsorted;
                    }).Take(1);
        }

        private readonly ICatalogUpdater _updater;
        /// <summary>
        /// The on-demand lookups reuse these fields, so their publications share the same provider
        /// stream and image root as the constructor's properties.
        /// </summary>
        private readonly IObservable<ICatalogQueryProvider> _queries;
        private readonly Uri _imageAssetsRoot;
    }
}
