/*
 * Reads values out of single parsed atoms. Each method first checks the atom's name and throws
 * ArgumentException on a mismatch. It then reads big-endian fields at fixed payload offsets, or
 * inspects the children, and returns zero, null or Unknown when the payload is too short or
 * nothing matches. Track resolution is passed through ApplyRotation, which swaps width and height
 * for quarter-turn matrices.
 */
using System;
using System.Linq;

namespace Bradano.Meps.XPlat.Media.Parser
{
    internal static class AtomEx
    {
        /// <summary>
        /// Divides the unsigned duration field at payload offset 16 by the time-scale field at
        /// offset 12; a time scale of 600 and a duration of 36000 give 60 seconds. Payloads under
        /// 20 bytes yield zero.
        /// </summary>
        public static TimeSpan GetDuration(this Atom atom)
        {
            if (atom.Name != "mvhd")
            {
                throw new ArgumentException("This method can only be used with a movie header atom.", nameof(atom));
            }

            if (atom.Data == null || atom.Data.Length < 20)
            {
                return TimeSpan.Zero;
            }

            var timeScale = atom.Data.GetUInt32(12);
            var duration = atom.Data.GetUInt32(16);

            return TimeSpan.FromSeconds(duration / (double)timeScale);
        }

        public static (double, double) GetTrackResolution(this Atom atom)
        {
            if (atom.Name != "tkhd")
            {
                throw new ArgumentException("This method can only be used with a track header atom.", nameof(atom));
            }

            if (atom.Data == null || atom.Data.Length < 84)
            {
                return (0.0, 0.0);
            }

            // Width and height sit at payload offsets 76 and 80 as unsigned 16.16 fixed point,
            // which is why 84 bytes are required; 0x07800000 reads as 1920.0.
            var w = atom.Data.GetFixedPoint32(76);
            var h = atom.Data.GetFixedPoint32(80);
            return ApplyRotation(atom.Data, w, h);
        }

        public static string GetMetadataString(this Atom atom)
        {
            if (atom.Name != "data")
            {
                throw new ArgumentException("This method can only be used with a metadata item value atom.", nameof(atom));
            }

            if (atom.DataString == null || atom.DataString.Length < 8)
            {
                return null;
            }

            // Drops the first eight characters of the decoded payload and returns the rest, so a
            // payload of exactly eight characters gives an empty string.
            return atom?.DataString.Substring(8);
        }

        public static MediaType GetMediaType(this Atom atom)
        {
            if (atom.Name != "minf")
            {
                throw new ArgumentException("This method can only be used with a media information atom.", nameof(atom));
            }

            // Checks for the header atoms in this fixed order and the first one present wins, so a
            // minf holding both vmhd and smhd reports Video.
            var children = atom.Children;
            if (children.Any(q => q.Name == "vmhd"))
            {
                return MediaType.Video;
            }
            if (children.Any(q => q.Name == "smhd"))
            {
                return MediaType.Sound;
            }
            if (children.Any(q => q.Name == "nmhd"))
            {
                return MediaType.Null;
            }
            if (children.Any(q => q.Name == "gmhd"))
            {
                return MediaType.Base;
            }
            if (children.Any(q => q.Name == "hmhd"))
            {
                return MediaType.Hint;
            }

            return MediaType.Unknown;
        }

        public static MediaSampleType GetMediaSampleType(this Atom atom)
        {
            if (atom.Name != "stsd")
            {
                throw new ArgumentException("This method can only be used with a sample description atom.", nameof(atom));
            }

            // Searches the whole decoded payload for each code in turn and returns the first hit,
            // so a payload holding both avc1 and mp4a reports AVC1. The three-letter codes png,
            // mp3 and rtp also match inside longer text.
            var dataStr = atom.DataString;
            if (dataStr.Contains("mp4v"))
            {
                return MediaSampleType.MP4V;
            }
            if (dataStr.Contains("avc1"))
            {
                return MediaSampleType.AVC1;
            }
            if (dataStr.Contains("s263"))
            {
                return MediaSampleType.H263;
            }
            if (dataStr.Contains("hvc1"))
            {
                return MediaSampleType.HVC1;
            }
            if (dataStr.Contains("hev1"))
            {
                return MediaSampleType.HEV1;
            }
            if (dataStr.Contains("jpeg"))
            {
                return MediaSampleType.JPEG;
            }
            if (dataStr.Contains("png"))
            {
                return MediaSampleType.PNG;
            }
            if (dataStr.Contains("mp3"))
            {
                return MediaSampleType.MP3;
            }
            if (dataStr.Contains("mp4a"))
            {
                return MediaSampleType.MP4A;
            }
            if (dataStr.Contains("tx3g"))
            {
                return MediaSampleType.TX3G;
            }
            if (dataStr.Contains("text"))
            {
                return MediaSampleType.Text;
            }
            if (dataStr.Contains("rtp"))
            {
                return MediaSampleType.RTP;
            }
            if (dataStr.Contains("samr"))
            {
                return MediaSampleType.SAMR;
            }
            if (dataStr.Contains("sawb"))
            {
                return MediaSampleType.SAWB;
            }

            return MediaSampleType.Unknown;
        }

        /// <summary>
        /// Builds an angle from four signed 16.16 matrix entries at payload offsets 40, 44, 52 and
        /// 56: atan2(m0 + m2, m1 + m3) in degrees, minus 45.
        /// </summary>
        private static (double, double) ApplyRotation(byte[] data, double width, double height)
        {
            if (width == 0 || height == 0)
            {
                // No resolution data found in matrix
                return (width, height);
            }
            
            var matrix = new[]
            {
                data.GetSignedFixedPoint32(40),
                data.GetSignedFixedPoint32(44),
                data.GetSignedFixedPoint32(52),
                data.GetSignedFixedPoint32(56),
            };

            var divisor = matrix[1] + matrix[3];
            var radianAngle = Math.Atan2(matrix[0] + matrix[2], divisor);
            const double conversionFactor = 180 / Math.PI;
            const double rotatedByRightAngle = -45;
            // Worked values: (1, 0, 0, 1) gives 45 - 45 = 0, unchanged; (0, 1, -1, 0) gives
            // atan2(-1, 1) = -45, minus 45 = -90, swapped; (-1, 0, 0, -1) gives -135 - 45 = -180,
            // unchanged.
            var degreeAngle = conversionFactor * radianAngle + rotatedByRightAngle;

            // The comparison is exact, so only an angle of exactly 90 or -90 swaps the two sides.
            switch (degreeAngle)
            {
                case -90:
                case 90:
                    // Flip width/height of final resolution
                    return (height, width);

                case 0:
                case 180:
                case -180:
                    // Rotation not applied
                case double.NaN:
                    // Could not parse rotation matrix
                default:
                    // Other unsupported orientation
                    break;
            }

            return (width, height);
        }
    }
}
