/*
 * Describes, for each of five image shapes, the pixel width and height of its extra-small, small,
 * medium and large sizes, read from JSON under the shape and size keys. DefaultSizes builds a new
 * set on every read, and Sizes derives each height from a width list and the shape's aspect ratio.
 */
using Newtonsoft.Json;

namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// The pixel sizes behind each size of each image shape, from the app config's "imageSizes".
    /// </summary>
    internal sealed class ImageSizes
    {
        internal sealed class Size
        {
            [JsonProperty("height")]
            public int Height { get; set; }

            [JsonProperty("width")]
            public int Width { get; set; }
        }

        internal sealed class GroupSizes
        {
            [JsonProperty("xs")]
            public Size ExtraSmallSize { get; set; }

            [JsonProperty("sm")]
            public Size SmallSize { get; set; }

            [JsonProperty("md")]
            public Size MediumSize { get; set; }

            [JsonProperty("lg")]
            public Size LargeSize { get; set; }
        }

        [JsonProperty("sqr")]
        public GroupSizes SqrSizes { get; set; }

        [JsonProperty("cvr")]
        public GroupSizes CvrSizes { get; set; }

        [JsonProperty("sqs")]
        public GroupSizes SqsSizes { get; set; }

        [JsonProperty("lsr")]
        public GroupSizes LsrSizes { get; set; }

        [JsonProperty("pnr")]
        public GroupSizes PnrSizes { get; set; }

        /// <summary>
        /// Used when the app config gives no sizes.
        /// </summary>
        internal static ImageSizes DefaultSizes => new ImageSizes
        {
            SqrSizes = Sizes(1, 1, 80, 160, 320, 640),
            CvrSizes = Sizes(1, 1, 80, 160, 320, 640),
            SqsSizes = Sizes(1, 1, 50, 100, 200, 400),
            LsrSizes = Sizes(16, 9, 160, 320, 640, 1280),
            PnrSizes = Sizes(3, 1, 240, 480, 960, 1920),
        };

        /// <summary>
        /// Expects at least four widths in the order xs, sm, md, lg. Fewer than four make widths[3]
        /// throw IndexOutOfRangeException, and any widths after the fourth are ignored.
        /// </summary>
        private static GroupSizes Sizes(int aspectWidth, int aspectHeight, params int[] widths)
        {
            // The height uses integer division, so it rounds down. For 16:9, a width of 160 gives
            // 160*9/16 = 90; for 3:1, a width of 240 gives 240*1/3 = 80.
            Size At(int width) => new Size { Width = width, Height = width * aspectHeight / aspectWidth };
            return new GroupSizes { ExtraSmallSize = At(widths[0]), SmallSize = At(widths[1]), MediumSize = At(widths[2]), LargeSize = At(widths[3]) };
        }
    }
}
