/*
 * Holds one catalog update to download, either a single keyframe or a set of deltas, each download
 * URI keyed by its signature string. Each constructor checks its arguments and then fixes the
 * signature-to-URI map as an immutable dictionary. IsDeltasPackage records which constructor built
 * the package, so callers know which info property is set.
 */
namespace Bradano.RenreRix.Services.Catalog
{
    using DataTransfer.Catalog;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using Validation;

    public class CatalogUpdatePackage
    {
        /// <summary>
        /// Keyframe form: CatalogDeltaInfo stays null and the map always holds exactly one entry,
        /// the keyframe's signature and its URI.
        /// </summary>
        public CatalogUpdatePackage(
            CatalogInfo catalogInfo,
            KeyValuePair<string, Uri> keyframeUriAndSignature)
        {
            Requires.NotNull(catalogInfo, nameof(catalogInfo));
            Requires.NotNullAllowStructs(keyframeUriAndSignature, nameof(keyframeUriAndSignature));
            Requires.NotNullOrEmpty(keyframeUriAndSignature.Key, nameof(keyframeUriAndSignature));
            Requires.NotNull(keyframeUriAndSignature.Value, nameof(keyframeUriAndSignature));

            this.CatalogInfo = catalogInfo;
            this.IsDeltasPackage = false;
            this.DownloadUrisBySignature = new Dictionary<string, Uri>
            {
                { keyframeUriAndSignature.Key, keyframeUriAndSignature.Value }
            }.ToImmutableDictionary();
        }

        /// <summary>
        /// Delta form: CatalogInfo stays null and the caller's dictionary is copied, so later
        /// changes to it don't reach the package.
        /// </summary>
        public CatalogUpdatePackage(
            CatalogDeltaInfo catalogDeltaInfo,
            Dictionary<string, Uri> deltaUrisBySignature)
        {
            Requires.NotNull(catalogDeltaInfo, nameof(catalogDeltaInfo));
            Requires.NotNull(deltaUrisBySignature, nameof(deltaUrisBySignature));

            foreach (var kv in deltaUrisBySignature)
            {
                Requires.NotNullOrEmpty(kv.Key, nameof(deltaUrisBySignature));
            }

            // Also rejects an empty map, so a delta package always has at least one delta.
            Requires.NotNullEmptyOrNullElements(deltaUrisBySignature.Values, nameof(deltaUrisBySignature));

            this.CatalogDeltaInfo = catalogDeltaInfo;
            this.IsDeltasPackage = true;
            this.DownloadUrisBySignature = deltaUrisBySignature.ToImmutableDictionary();
        }

        public CatalogInfo CatalogInfo { get; }
        public CatalogDeltaInfo CatalogDeltaInfo { get; }

        public bool IsDeltasPackage { get; }

        public IImmutableDictionary<string, Uri> DownloadUrisBySignature { get; }
    }
}
