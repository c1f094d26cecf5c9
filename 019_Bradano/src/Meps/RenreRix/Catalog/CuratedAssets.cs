/*
 * Provides three curated publication lists for one language, each chosen by a numeric category
 * passed to GetCuratedAssets (2, 0 and 1). Each list is rebuilt per non-null provider and replayed
 * to later subscribers. Only the category 2 list passes through FilterTeachingToolbox, which drops
 * publications superseded by others according to a fixed table of key-symbol quartets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Bradano.Meps.RenreRix.Catalog.Query;
using Bradano.Meps.RenreRix.Catalog.Reactive;

namespace Bradano.Meps.RenreRix.Catalog {

    internal class CuratedAssets : ICuratedAssets {

        internal CuratedAssets(System.Uri imageAssetsRoot, uint galrinixLanguageId, IObservable<ICatalogQueryProvider> queryProvider) {
            // FilterTeachingToolbox materializes its input eagerly, but the projection to
            // CatalogPublication stays lazy and builds new objects on each enumeration.
            TeachingToolbox = queryProvider
                .WhereNotNull()
                .Select(queries => FilterTeachingToolbox(queries.GetCuratedAssets(galrinixLanguageId, 2u))
                                       .Select(pubDto => new CatalogPublication(pubDto, imageAssetsRoot, queryProvider)))
                .Replay(1)
                .AutoConnect();

            LifeAndMinistry = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetCuratedAssets(galrinixLanguageId, 0u)
                                          .Select(pubDto => new CatalogPublication(pubDto, imageAssetsRoot, queryProvider)))
                .Replay(1)
                .AutoConnect();

            BradanoStudy = queryProvider
                .WhereNotNull()
                .Select(queries => queries.GetCuratedAssets(galrinixLanguageId, 1u)
                                          .Select(pubDto => new CatalogPublication(pubDto, imageAssetsRoot, queryProvider)))
                .Replay(1)
                .AutoConnect();
        }

        public IObservable<IEnumerable<ICatalogPublication>> TeachingToolbox { get; }

        public IObservable<IEnumerable<ICatalogPublication>> LifeAndMinistry { get; }

        public IObservable<IEnumerable<ICatalogPublication>> BradanoStudy { get; }

        /// <summary>
        /// The DTO list and the key-symbol list are kept index-aligned, so removing the same index
        /// from both keeps them in step. For a quartet (A, B, C, D), B is dropped when A is also
        /// present. C is dropped when A or B is present. D is dropped when A, B or C is present.
        /// All three checks run before any removal, so a C that is itself being dropped still
        /// counts against D. Example: [bh, bhssm] with the first quartet keeps bh and drops bhssm.
        /// </summary>
        private static IEnumerable<Publication_PublicationAssetDto> FilterTeachingToolbox(IEnumerable<Publication_PublicationAssetDto> dtos) {
            var filteredDtos = dtos.ToList();
            var keySymbols = filteredDtos.Select(item => item.KeySymbol).ToList();
            foreach (var quartet in TeachingToolboxPreferenceQuartets) {
                var (symbolMweb1, symbolMweb2, symbolMwb1, symbolMwb2) = quartet;

                var preferMweb1Over2 = keySymbols.Contains(symbolMweb1) && keySymbols.Contains(symbolMweb2);
                var preferMwebOverMwb1 = !string.IsNullOrEmpty(symbolMwb1)
                                         && (keySymbols.Contains(symbolMweb1) || keySymbols.Contains(symbolMweb2))
                                         && keySymbols.Contains(symbolMwb1);
                var preferMwebOverMwb2 = !string.IsNullOrEmpty(symbolMwb2)
                                         && (keySymbols.Contains(symbolMweb1) || keySymbols.Contains(symbolMweb2) || keySymbols.Contains(symbolMwb1))
                                         && keySymbols.Contains(symbolMwb2);

                if (preferMweb1Over2) {
                    // IndexOf finds only the first match, so a duplicated symbol loses one copy
                    // per quartet.
                    var removalIndex = keySymbols.IndexOf(symbolMweb2);
                    filteredDtos.RemoveAt(removalIndex);
                    keySymbols.RemoveAt(removalIndex);
                }

                if (preferMwebOverMwb1) {
                    var removalIndex = keySymbols.IndexOf(symbolMwb1);
                    filteredDtos.RemoveAt(removalIndex);
                    keySymbols.RemoveAt(removalIndex);
                }

                if (preferMwebOverMwb2) {
                    var removalIndex = keySymbols.IndexOf(symbolMwb2);
                    filteredDtos.RemoveAt(removalIndex);
                    keySymbols.RemoveAt(removalIndex);
                }
            }
            return filteredDtos;
        }

        /// <summary>
        /// An empty third or fourth symbol disables that check through the IsNullOrEmpty guards.
        /// Entries are applied in order, and removals carry forward to later quartets.
        /// </summary>
        private static readonly List<(string, string, string, string)> TeachingToolboxPreferenceQuartets = new List<(string, string, string, string)> {
            ("lff", "bhs", "bh", "bhssm"),
            ("lff", "lvs", "lv", "lvssm"),
            ("lff", "jl", "", ""),
            ("lffi", "fg", "", "")
        };

    }

}
