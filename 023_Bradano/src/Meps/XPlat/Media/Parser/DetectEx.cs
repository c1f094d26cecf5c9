/*
 * Classifies a track from its minf atom by combining the media header kind found among its
 * children with the sample code found in the stbl, stsd payload.
 */
using System;
using System.Linq;

namespace Bradano.Meps.XPlat.Media.Parser
{
    internal static class DetectEx
    {
        /// <summary>
        /// Sample codes that mark an ordinary video track when they appear under a Video header.
        /// </summary>
        private static readonly MediaSampleType[] VideoTrackSampleTypes =
        {
            MediaSampleType.MP4V,
            MediaSampleType.AVC1,
            MediaSampleType.H263,
            MediaSampleType.HVC1,
            MediaSampleType.HEV1,
        };
        
        public static TrackType DetectTrackType(this Atom atom)
        {
            if (atom.Name != "minf")
            {
                throw new ArgumentException("This method can only be used with a media information atom.", nameof(atom));
            }

            var stbl = atom.Children.FirstOrDefault(q => q.Name == "stbl");
            var stsd = stbl?.Children.FirstOrDefault(q => q.Name == "stsd");
            // Throws instead of guessing, and the exception propagates out of GetTrackTypes.
            if (stsd == null)
            {
                throw new ArgumentOutOfRangeException(nameof(stsd), "The sample description atom could not be found.");
            }

            var mediaType = atom.GetMediaType();
            var mediaSampleType = stsd.GetMediaSampleType();

            // Cases are tried in order. A Video header with any other sample type, such as PNG,
            // and a Base header without Text both fall through to Unknown. A Null header means
            // Timecode whatever the sample type.
            switch (mediaType)
            {
                case MediaType.Video when VideoTrackSampleTypes.Contains(mediaSampleType):
                {
                    // Track is video track; assume codec is also used for video content
                    return TrackType.Video;
                }
                case MediaType.Video when mediaSampleType == MediaSampleType.JPEG:
                {
                    // Track is video track; assume JPEG means thumbnail
                    return TrackType.Thumbnail;
                }
                case MediaType.Sound:
                {
                    return TrackType.Audio;
                }
                case MediaType.Null:
                case MediaType.Base when mediaSampleType == MediaSampleType.Text:
                {
                    return TrackType.Timecode;
                }
                case MediaType.Hint:
                {
                    return TrackType.Hint;
                }
            }

            return TrackType.Unknown;
        }
    }
}
