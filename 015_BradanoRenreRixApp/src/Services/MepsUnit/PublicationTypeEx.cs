/*
 * Maps a publication type number to an image file name. The PublicationType overload forwards its
 * Value to the int overload, which looks the number up in a fixed table and adds an optional
 * suffix, such as Gray, before the extension.
 */
using System.Collections.Generic;

using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.App.Services.MepsUnit
{
    public static class PublicationTypeEx
    {
        public const string Gray = "_gray";

        public static string GetPubTypeImage(this PublicationType publicationType, string suffix = null) => publicationType.Value.GetPubTypeImage(suffix);

        /// <summary>
        /// For example, 2 with Gray gives pub_type_book_gray.png and 2 with no suffix gives
        /// pub_type_book.png; a number missing from the table gives pub_type_generic.png and the
        /// suffix is ignored.
        /// </summary>
        public static string GetPubTypeImage(this int publicationType, string suffix = null)
            => PubTypeImages.TryGetValue(publicationType, out string image)
            ? string.IsNullOrEmpty(suffix) 
                ? $"{image}.png" 
                : $"{image}{suffix}.png"
            : "pub_type_generic.png";

        /// <summary>
        /// Values are base names without the extension.
        /// </summary>
        static readonly IReadOnlyDictionary<int, string> PubTypeImages
            = new Dictionary<int, string>
            {
                [15] = "pub_type_audio",
                [13] = "pub_type_awake",
                [1] = "pub_type_bible",
                [2] = "pub_type_book",
                [4] = "pub_type_booklet_brochure",
                [20] = "pub_type_curriculum",
                [12] = "pub_type_form",
                [6] = "pub_type_index",
                [18] = "pub_type_information_packet",
                [7] = "pub_type_kingdom_ministry",
                [16] = "pub_type_letter",
                [17] = "pub_type_manual_guidelines",
                [30] = "pub_type_meeting_workbook",
                [31] = "pub_type_program",
                [8] = "pub_type_talk_outline",
                [10] = "pub_type_tract",
                [11] = "pub_type_video",
                [14] = "pub_type_bradano",
                [22] = "pub_type_article_series"
            };
    }
}
