/*
 * Builds the delta work that brings a local catalog forward, without running it. Each indexed
 * delta is downloaded, its signature checked, unzipped and split into command lines. Once all are
 * collected they are applied in one call, followed by any addenda. Replay(1) makes the result
 * connectable, so nothing runs until it is connected and later subscribers get the last outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Bradano.Meps.RenreRix.Catalog.Query;

namespace Bradano.Meps.RenreRix.Catalog.Lifecycle
{
    internal sealed class DeltaUpdate : IDeltaUpdate
    {
        private readonly string _baseUri;
        private readonly IRemoteApi _remoteApi;
        private readonly ICatalogQueryProvider _queries;

        internal DeltaUpdate(
            IReadOnlyDictionary<int, DeltaRevision> deltaInfo,
            string baseUri,
            IRemoteApi remoteApi,
            ICatalogQueryProvider queries,
            IEnumerable<PublicationAddendum> addenda,
            ValidateAsset validateZippedAsset)
        {
            this._baseUri = baseUri;
            this._remoteApi = remoteApi;
            this._queries = queries;
            // A lazy Select: Created is parsed on each enumeration of Deltas, so an unparseable
            // date throws there rather than in the constructor.
            this.Deltas = deltaInfo.Values.Select(info =>  
                new DeltaInfo((ulong)info.Size, DateTimeOffset.Parse(info.Created)));
            // ToList waits for every download, so one failed delta fails the update before
            // ApplyDeltas is called. Each Catch passes a CatalogUpdateException through unchanged
            // and wraps anything else with the step that failed.
            this.ApplyUpdate = deltaInfo.ToObservable()
                .SelectMany(delta => _remoteApi.Fetch(_baseUri + "/" + delta.Value.NameFragment)
                    .Select(stream => 
                    {
                        // A failed check raises InvalidSignatureException, which the following
                        // Catch wraps as a DeltaFailed CatalogUpdateException.
                        if (!validateZippedAsset(stream, delta.Value.NameFragment))                            
                            throw new InvalidSignatureException(_baseUri + "/" + delta.Value.NameFragment);

                        // The text is then split on newlines without empty entries, e.g. "A\n\nB"
                        // gives the commands A and B.
                        return _remoteApi.ReadAllZip(stream);
                    })
                    .Select(content => content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(commands => new DeltaPackage(delta.Key, commands))
                    .Catch<DeltaPackage, Exception>(ex =>
                        ex switch {
                            CatalogUpdateException _ => throw ex,
                            _ => throw new CatalogUpdateException(CatalogUpdateError.DeltaFailed, 
                                $"downloading delta {delta.Value.NameFragment}", ex)
                        }))
                .ToList()
                .SelectMany(deltas => _queries.ApplyDeltas(deltas).ToObservable())
                .Catch<Unit, Exception>(ex => 
                    ex switch {
                        CatalogUpdateException _ => throw ex,
                        _ => throw new CatalogUpdateException(CatalogUpdateError.DeltaFailed, 
                            "applying delta", ex)
                    })
                .SelectMany(deltas => addenda.Any() 
                    ? _queries.ApplyAddenda(addenda).ToObservable() 
                    : Observable.Return(Unit.Default))
                .Catch<Unit, Exception>(ex => 
                    ex switch {
                        CatalogUpdateException _ => throw ex,
                        _ => throw new CatalogUpdateException(CatalogUpdateError.AddendaDidNotApply, 
                            "applying addenda after delta", ex)
                    })
                .Replay(1);
        }

        public IEnumerable<DeltaInfo> Deltas { get; }

        public IConnectableObservable<Unit> ApplyUpdate { get; }
    }

    /// <summary>
    /// SourceUri holds the full URL of the asset that failed validation.
    /// </summary>
    public class InvalidSignatureException : Exception
    {
        public InvalidSignatureException(string sourceUri) : base($"Invalid signature for {sourceUri}") => 
            SourceUri = sourceUri;

        public string SourceUri { get; }
    }
}
