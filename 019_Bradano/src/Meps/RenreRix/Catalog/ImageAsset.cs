/*
 * Holds the width, height, byte size and MIME type of one image row together with a location
 * supplied by the caller. The values are copied once in the constructor and never change.
 */
using Bradano.Meps.RenreRix.Catalog.Query;

namespace Bradano.Meps.RenreRix.Catalog {

    internal class ImageAsset : IImageAsset {

        internal ImageAsset(ImageAssetDto dto, System.Uri location) {
            Width = dto.Width;
            Height = dto.Height;
            SizeBytes = dto.Size;
            MimeType = dto.MimeType;
            Location = location;
        }

        public int Width { get; }

        public int Height { get; }

        public int SizeBytes { get; }

        public string MimeType { get; }

        public System.Uri Location { get; }

    }

}
