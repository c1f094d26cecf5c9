/*
 * Flattens parsed Images into six persisted URL strings for square, wide and extra-wide artwork.
 * Create handles each shape only when both its image group and its size table are present;
 * otherwise that shape's pair of URLs stays null. For each shape it stores one URL that
 * GetBestMatchingUri picks against the desired width, and one from GetFullSizeUri that prefers the
 * largest image.
 */
using Realms;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.Data
{
    [Preserve(AllMembers = true, Conditional = false)]
    internal sealed class RealmImages : RealmObject, IImages
    {
        [Preserve]
        internal RealmImages() { }

        [MapTo(nameof(SquareImageUrl))]
        [Preserve]
        public string SquareImageUrl { get; internal set; }

        [MapTo(nameof(SquareFullSizeImageUrl))]
        [Preserve]
        public string SquareFullSizeImageUrl { get; internal set; }

        [MapTo(nameof(WideImageUrl))]
        [Preserve]
        public string WideImageUrl { get; internal set; }

        [MapTo(nameof(WideFullSizeImageUrl))]
        [Preserve]
        public string WideFullSizeImageUrl { get; internal set; }

        [MapTo(nameof(ExtraWideImageUrl))]
        [Preserve]
        public string ExtraWideImageUrl { get; internal set; }

        [MapTo(nameof(ExtraWideFullSizeImageUrl))]
        [Preserve]
        public string ExtraWideFullSizeImageUrl { get; internal set; }

        internal static RealmImages Create(Images images, DesiredImageSizes desiredImageSizes, ImageSizes imageSizes)
        {
            string squareImageUrl = null;
            string squareFullSizeImageUrl = null;
            var squareImages = images.SqrImages;
            // Square artwork falls back from the Sqr group to Cvr and then to Sqs. A group is
            // skipped when either it or its sizes are null, so Sqr images without Sqr sizes still
            // fall through to Cvr. All three options use the desired square size.
            if (squareImages is not null &&
                imageSizes.SqrSizes is not null)
            {
                squareImageUrl = GetBestMatchingUri(squareImages, imageSizes.SqrSizes!, desiredImageSizes.SqrSize);
                squareFullSizeImageUrl = GetFullSizeUri(squareImages);
            }
            else
            {
                var squareImage = images.CvrImages;
                if (squareImage is not null &&
                    imageSizes.CvrSizes is not null)
                {
                    squareImageUrl = GetBestMatchingUri(squareImage, imageSizes.CvrSizes!, desiredImageSizes.SqrSize);
                    squareFullSizeImageUrl = GetFullSizeUri(squareImage);
                }
                else
                {
                    var squareSmallImages = images.SqsImages;
                    if (squareSmallImages is not null &&
                        imageSizes.SqsSizes is not null)
                    {
                        squareImageUrl = GetBestMatchingUri(squareSmallImages, imageSizes.SqsSizes, desiredImageSizes.SqrSize);
                        squareFullSizeImageUrl = GetFullSizeUri(squareSmallImages);
                    }
                }
            }

            // Wide and extra-wide artwork have no fallback group: without both Lsr (or Pnr) images
            // and sizes, their URLs stay null.
            string wideImageUrl = null;
            string wideFullSizeImageUrl = null;
            var wideImages = images.LsrImages;
            if (wideImages is not null &&
                imageSizes.LsrSizes is not null)
            {
                wideImageUrl = GetBestMatchingUri(wideImages, imageSizes.LsrSizes, desiredImageSizes.LsrSize);
                wideFullSizeImageUrl = GetFullSizeUri(wideImages);
            }

            string extraWideImageUrl = null;
            string extraWideFullSizeImageUrl = null;
            var extraWideImages = images.PnrImages;
            if (extraWideImages is not null &&
                imageSizes.PnrSizes is not null)
            {
                extraWideImageUrl = GetBestMatchingUri(extraWideImages, imageSizes.PnrSizes, desiredImageSizes.PnrSize);
                extraWideFullSizeImageUrl = GetFullSizeUri(extraWideImages);
            }

            // Any of these URLs may be null. The object is new and not yet managed by a Realm.
            return new RealmImages
            {
                SquareImageUrl = squareImageUrl,
                SquareFullSizeImageUrl = squareFullSizeImageUrl,
                WideImageUrl = wideImageUrl,
                WideFullSizeImageUrl = wideFullSizeImageUrl,
                ExtraWideImageUrl = extraWideImageUrl,
                ExtraWideFullSizeImageUrl = extraWideFullSizeImageUrl,
            };
        }

        private static string GetFullSizeUri(ImageGroup imageGroup)
        {
            // Walks down from extra-large and returns the first URL present, or null when the
            // group has none.
            return imageGroup.ExtraLargeImageUri ?? imageGroup.LargeImageUri ?? imageGroup.MediumImageUri ?? imageGroup.SmallImageUri ?? imageGroup.ExtraSmallImageUri;
        }

        // Returns the first non-null URL of the given group that is next in size after the desired width
        private static string? GetBestMatchingUri(ImageGroup imageGroup, ImageSizes.GroupSizes groupSizes, ImageSizes.Size desiredSize)
        {
            // A tier whose size is missing counts as width 0, so it is chosen only when the
            // desired width is 0 or less. Example: with widths 80, 160, 320 and 640 and a desired
            // 300, extra-small and small are skipped. The medium URL is returned, or, if that is
            // null, large and then extra-large. A desired width above every listed tier returns
            // only the extra-large URL, which may be null.
            if ((groupSizes.ExtraSmallSize?.Width ?? 0) >= desiredSize.Width)
                return imageGroup.ExtraSmallImageUri ?? imageGroup.SmallImageUri ?? imageGroup.MediumImageUri ?? imageGroup.LargeImageUri ?? imageGroup.ExtraLargeImageUri;
            else if ((groupSizes.SmallSize?.Width ?? 0) >= desiredSize.Width)
                return imageGroup.SmallImageUri ?? imageGroup.MediumImageUri ?? imageGroup.LargeImageUri ?? imageGroup.ExtraLargeImageUri;
            else if ((groupSizes.MediumSize?.Width ?? 0) >= desiredSize.Width)
                return imageGroup.MediumImageUri ?? imageGroup.LargeImageUri ?? imageGroup.ExtraLargeImageUri;
            else if ((groupSizes.LargeSize?.Width ?? 0) >= desiredSize.Width)
                return imageGroup.LargeImageUri ?? imageGroup.ExtraLargeImageUri;
            else
                return imageGroup.ExtraLargeImageUri;
        }
    }
}
