/*
 * Converts between the userdata location and playlist types and the app's media keys, publication
 * keys and media types, and turns paragraph-indexed marker lookups into playlist playback markers.
 * Location-to-key conversions encode missing values as sentinels (-1 for language and track, 0 for
 * issue tag, document id and book), and ToMediatorLocation(MediaKey) maps those sentinels back to
 * null. The marker converters flatten lookups keyed by document and paragraph and regroup them per
 * marker. They collapse each marker's paragraphs into contiguous ranges with
 * GroupContiguousParagraphs. Each range records where the marker sits among the start-time-ordered
 * markers of its first paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradano.Meps.RenreRix.Userdata.Locations;
using Bradano.Meps.RenreRix.Userdata.Playlists;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.PubMedia.Metadata;
using ItemPlaybackMarker = Bradano.Meps.RenreRix.Userdata.Playlists.PlaylistItemParagraphMarker;
using ItemMarkerRange = Bradano.Meps.RenreRix.Userdata.Playlists.PlaylistItemMarkerParagraphRange;
using MediaKey = Bradano.RenreRix.Meps.JWMedia.MediaKey;
using MediaType = Bradano.RenreRix.Meps.JWMedia.MediaType;
using PubMediaMarkerLookup = Bradano.RenreRix.Services.PubMedia.PubMediaParagraphMarkerLookup;

namespace Bradano.RenreRix.Services.Userdata
{
    /// <summary>
    /// Extension methods only; no state is kept between calls.
    /// </summary>
    public static class UserdataEx
    {
        /// <summary>
        /// Finds the location that owns the item and builds an unbuilt key from it, returning null
        /// when no location lists the item.
        /// </summary>
        public static MediaKey.Builder BuildMediaKey(this IPlaylistItemLocationMap locations, IPlaylistItem playlistItem)
        {
            // Converted before any lookup, so an unknown playback type throws even when the item
            // has no location.
            var mediaType = ToAppType(playlistItem.MediaType);

            // FirstOrDefault on a miss yields a default pair whose Key is null, which is why each
            // match is followed by a null test; a mediator location wins over any publication
            // location.
            if (locations.ItemsByMediatorLocation.FirstOrDefault(
                entry => entry.Value.Contains(playlistItem)).Key is var mediatorLocation &&
                mediatorLocation != null)
            {
                return BuildMediaKey(mediatorLocation, mediaType);
            }
            else if (locations.ItemsByPublication.FirstOrDefault(
                entry => entry.Value.Contains(playlistItem)).Key is var publication &&
                publication != null)
            {
                if (locations.ItemsByBibleChapter.FirstOrDefault(
                    entry => entry.Value.Contains(playlistItem)).Key is var bibleLocation &&
                    bibleLocation != null)
                {
                    return BuildMediaKey(publication, bibleLocation, mediaType);
                }
                else if (locations.ItemsByDocument.FirstOrDefault(
                    entry => entry.Value.Contains(playlistItem)).Key is var docLocation &&
                    docLocation != null)
                {
                    return BuildMediaKey(publication, docLocation, mediaType);
                }
            }

            return null;
        }

        public static MediaKey.Builder BuildMediaKey(
            this PublicationLocation publication,
            DocumentLocation docLocation,
            MediaType mediaType)
        {
            // Missing issue tag becomes 0, missing track -1 and missing document id 0, matching
            // the sentinels ToMediatorLocation(MediaKey) reads back.
            return new MediaKey.Builder
            {
                MepsLanguage = (int)publication.MepsLanguage,
                KeySymbol = publication.KeySymbol,
                IssueTagNumber = (int)(publication.IssueTagNumber ?? 0),
                Track = (int?)docLocation.Track ?? -1,
                MepsDocumentId = (int?)docLocation?.MepsDocumentId ?? 0,
                MediaType = mediaType,
            };
        }

        public static MediaKey.Builder BuildMediaKey(
            this PublicationLocation publication,
            BibleChapterLocation bibleLocation,
            MediaType mediaType)
        {
            // Bible keys carry the chapter in Track and the book in BookNumber (0 when absent); no
            // issue tag or document id is set.
            return new MediaKey.Builder
            {
                MepsLanguage = (int)publication.MepsLanguage,
                KeySymbol = publication.KeySymbol,
                Track = (int)bibleLocation.Chapter,
                BookNumber = (int?)bibleLocation?.BookNumber ?? 0,
                MediaType = mediaType,
            };
        }

        /// <summary>
        /// Same sentinels as the document overload, plus -1 for an absent language, so a location
        /// with only a key symbol yields language -1, issue 0, track -1, document 0.
        /// </summary>
        public static MediaKey.Builder BuildMediaKey(this MediatorLocation location, MediaType mediaType)
        {
            return new MediaKey.Builder
            {
                MepsLanguage = (int?)location.MepsLanguage ?? -1,
                KeySymbol = location.KeySymbol,
                IssueTagNumber = (int)(location.IssueTagNumber ?? 0),
                Track = (int?)location.Track ?? -1,
                MepsDocumentId = (int?)location.MepsDocumentId ?? 0,
                MediaType = mediaType,
            };
        }

        /// <summary>
        /// A null issue tag becomes 0.
        /// </summary>
        public static PublicationKey ToPublicationKey(this PublicationLocation location)
        {
            return new PublicationKey(
                mepsLanguage: (int)location.MepsLanguage,
                keySymbol: location.KeySymbol,
                issueTagNumber: (int?)location.IssueTagNumber ?? 0
            );
        }

        /// <summary>
        /// The reverse of ToPublicationKey: an issue tag of 0 or less becomes null, so issue 0
        /// round-trips to null and back to 0.
        /// </summary>
        public static PublicationLocation ToPublicationLocation(this IPublicationKey publicationKey)
        {
            return new PublicationLocation(
                mepsLanguage: (uint)publicationKey.MepsLanguage,
                keySymbol: publicationKey.KeySymbol,
                issueTagNumber: publicationKey.IssueTagNumber > 0 ? (uint)publicationKey.IssueTagNumber : default(uint?)
            );
        }

        /// <summary>
        /// Undoes the BuildMediaKey sentinels: language and track are kept from 0 upward (-1 means
        /// none), while issue tag and document id are kept only above 0. Track 0 therefore survives
        /// but document id 0 becomes null.
        /// </summary>
        public static MediatorLocation ToMediatorLocation(this MediaKey mediaKey)
        {
            return new MediatorLocation(
                mepsLanguage: mediaKey.MepsLanguage > -1 ? (uint)mediaKey.MepsLanguage : default(uint?),
                keySymbol: mediaKey.KeySymbol,
                issueTagNumber: mediaKey.IssueTagNumber > 0 ? (uint)mediaKey.IssueTagNumber : default(uint?),
                mepsDocumentId: mediaKey.MepsDocumentId > 0 ? (uint)mediaKey.MepsDocumentId : default(uint?),
                track: mediaKey.Track > -1 ? (uint)mediaKey.Track : default(uint?)
            );
        }

        /// <summary>
        /// The language symbol is resolved to its numeric id through the unit; the item's issue
        /// date is stored as the issue tag number.
        /// </summary>
        public static MediatorLocation ToMediatorLocation(this Bradano.Meps.Mediator.Entity.IMediaItem mediatorItem, Bradano.RenreRix.Meps.Unit.IMepsUnit mepsUnit)
        {

            return new MediatorLocation(
                mepsLanguage: (uint)mepsUnit.GetLanguage(mediatorItem.LanguageSymbol).Id,
                keySymbol: mediatorItem.PubSymbol,
                issueTagNumber: (uint?)mediatorItem.IssueDate,
                mepsDocumentId: (uint?)mediatorItem.DocumentId,
                track: (uint?)mediatorItem.Track
            );
        }

        /// <summary>
        /// Language, document id and track are optional on the source and stay null when absent;
        /// the issue tag is always set.
        /// </summary>
        public static MediatorLocation ToMediatorLocation(this Bradano.Meps.Jwpub.Entity.Multimedia multimedia)
        {
            return new MediatorLocation(
                mepsLanguage: (uint?)multimedia.MepsLanguageIndex?.Value,
                keySymbol: multimedia.KeySymbol,
                issueTagNumber: (uint)multimedia.IssueTagNumber,
                mepsDocumentId: (uint?)multimedia.MepsDocumentId?.Value,
                track: (uint?)multimedia.Track?.Value
            );
        }

        /// <summary>
        /// Only video, audio and image major types map; any other throws.
        /// </summary>
        public static PlaybackMediaType ToUserdataType(this Bradano.Meps.Jwpub.Entity.MultimediaType multimediaType)
        {
            return multimediaType.MajorType switch
            {
                Bradano.Meps.Jwpub.Entity.MajorMediaType.Video => PlaybackMediaType.Video,
                Bradano.Meps.Jwpub.Entity.MajorMediaType.Audio => PlaybackMediaType.Audio,
                Bradano.Meps.Jwpub.Entity.MajorMediaType.Image => PlaybackMediaType.Image,
                _ => throw new InvalidOperationException($"Cannot parse {multimediaType.MajorType} as {nameof(PlaybackMediaType)}."),
            };
        }

        /// <summary>
        /// Mediator media has no image case, so only audio and video map.
        /// </summary>
        public static PlaybackMediaType ToUserdataType(this Bradano.Meps.Mediator.Entity.MediaType mediatorType)
        {
            return mediatorType switch
            {
                Bradano.Meps.Mediator.Entity.MediaType.Audio => PlaybackMediaType.Audio,
                Bradano.Meps.Mediator.Entity.MediaType.Video => PlaybackMediaType.Video,
                _ => throw new InvalidOperationException($"Cannot parse {mediatorType} as {nameof(PlaybackMediaType)}."),
            };
        }


        /// <summary>
        /// Covers audio, video and image; any other value throws.
        /// </summary>
        public static PlaybackMediaType ToUserdataType(this MediaType mediaType)
        {
            return mediaType switch
            {
                MediaType.Audio => PlaybackMediaType.Audio,
                MediaType.Video => PlaybackMediaType.Video,
                MediaType.Image => PlaybackMediaType.Image,
                _ => throw new InvalidOperationException($"Cannot parse {mediaType} as {nameof(PlaybackMediaType)}."),
            };
        }

        /// <summary>
        /// Inverse of the app-type overload above, also throwing on unmapped values.
        /// </summary>
        public static MediaType ToAppType(this PlaybackMediaType mediaType)
        {
            return mediaType switch
            {
                PlaybackMediaType.Audio => MediaType.Audio,
                PlaybackMediaType.Video => MediaType.Video,
                PlaybackMediaType.Image => MediaType.Image,
                _ => throw new InvalidOperationException($"Cannot parse {mediaType} as {nameof(MediaType)}."),
            };
        }


        /// <summary>
        /// Input is nested by document, then paragraph, then markers. The output has one playback
        /// marker per distinct VideoMarkerId, covering every document and paragraph where it
        /// appears, ordered by start time.
        /// </summary>
        public static IOrderedEnumerable<ItemPlaybackMarker> ToPlaylistItemMarkers(this Bradano.Meps.Jwpub.Data.Query.DocumentVideoMarkerLookup markers)
        {
            return
                markers
                .SelectMany(docGroup => docGroup.Value
                    .SelectMany(paragraphGroup => paragraphGroup.Value
                        .Select(marker => (docId: docGroup.Key, paraIndex: paragraphGroup.Key, marker))))
                .GroupBy(entry => entry.marker.VideoMarkerId)
                .ToDictionary(entry => entry.First().marker, entry => entry
                    .GroupBy(docIdPara => docIdPara.docId, docIdPara => docIdPara.paraIndex)
                    .ToDictionary(docIdGroup => docIdGroup.Key, docIdGroup => docIdGroup.AsEnumerable()))
                .Select(markerEntry =>
                {
                    // Paragraphs in each document are merged into runs, e.g. 2,3,4,9 gives ranges
                    // (2,3) and (9,1).
                    var paragraphMarker =
                        new ItemPlaybackMarker(
                            paragraphRanges: markerEntry.Value.SelectMany(
                                locationEntry => locationEntry.Value.Select(para => para.Value)
                                .GroupContiguousParagraphs()
                                .Select(paraRange =>
                                    new ItemMarkerRange(
                                        mepsDocumentId: (uint)locationEntry.Key.Value,
                                        startParagraphIndex: (uint)paraRange.First,
                                        paragraphCount: (uint)paraRange.Count,
                                        markerIndexInFirstParagraph: (uint)markers[locationEntry.Key]
                                            .First(entry => (int)entry.Key == paraRange.First).Value
                                            .OrderBy(marker => marker.StartTimeTicks)
                                            .Select(marker => marker.VideoMarkerId).ToList()
                                            .IndexOf(markerEntry.Key.VideoMarkerId)
                                    )
                                )
                            ),
                            label: markerEntry.Key.Label,
                            markerStartTime: TimeSpan.FromTicks(markerEntry.Key.StartTimeTicks),
                            markerDuration: TimeSpan.FromTicks(markerEntry.Key.DurationTicks),
                            markerEndTransitionDuration: TimeSpan.FromTicks(markerEntry.Key.EndTransitionDurationTicks)
                        );

                    return paragraphMarker;
                })
                .OrderBy(marker => marker.MarkerStartTime);
        }

        /// <summary>
        /// Same conversion for one document: every range is stamped with the given document id, and
        /// the result is keyed by marker instead of ordered.
        /// </summary>
        public static IReadOnlyDictionary<IMarker, ItemPlaybackMarker> GetParagraphMarkers(
            this PubMediaMarkerLookup markerLookup, int mepsDocumentId)
        {
            // Each marker's paragraphs are turned into contiguous runs here, ready for building
            // ranges.
            var markerRangeGroups = markerLookup.ParagraphsByMarker
                .GroupBy(
                    markerGroup => markerGroup.Key,
                    markerGroup => markerGroup.Value
                        .Select(paragraph => paragraph.Value)
                        .GroupContiguousParagraphs()
                ).ToList();

            // Only paragraphs that start some run are kept, each with its markers ordered by start
            // time for the index lookup below.
            var markersByParagraph = markerLookup.MarkersByParagraph
                .Where(entry => markerRangeGroups.Any(
                    markerRangeGroup => markerRangeGroup.Any(
                        ranges => ranges.Any(
                            range => range.First == (int)entry.Key
                        )
                    )
                ))
                .ToDictionary(
                    entry => entry.Key.Value,
                    entry => entry.Value
                        .OrderBy(marker => marker.StartTime)
                        .ToList()
                );

            return markerRangeGroups.ToDictionary(
                markerRangeGroup => markerRangeGroup.Key,
                markerRangeGroup => new ItemPlaybackMarker(
                    paragraphRanges: markerRangeGroup
                        .SelectMany(ranges => ranges
                            .Select(range =>
                                new ItemMarkerRange(
                                    mepsDocumentId: (uint)mepsDocumentId,
                                    startParagraphIndex: (uint)range.First,
                                    paragraphCount: (uint)range.Count,
                                    markerIndexInFirstParagraph: (uint)
                                        markersByParagraph[range.First].IndexOf(
                                            markerRangeGroup.Key)
                                )
                            )
                        ),
                    label: markerRangeGroup.Key.Label,
                    markerStartTime: markerRangeGroup.Key.StartTime,
                    markerDuration: markerRangeGroup.Key.Duration,
                    markerEndTransitionDuration: markerRangeGroup.Key.EndTransitionDuration ?? TimeSpan.Zero
                )
            );
        }

        /// <summary>
        /// Inclusive test: a range starting at 4 with count 3 contains paragraphs 4, 5 and 6 of the
        /// same document only.
        /// </summary>
        public static bool Contains(this ItemMarkerRange range, uint mepsDocumentId, uint paragraphIndex)
        {
            return range.MepsDocumentId == mepsDocumentId
                && range.StartParagraphIndex <= paragraphIndex
                && (range.StartParagraphIndex + (range.ParagraphCount - 1)) >= paragraphIndex;
        }

        /// <summary>
        /// Sorts ascending, then extends the last run when the next value is exactly one past its
        /// end, else starts a new run. For 7,3,4,5 this gives (3,3) and (7,1); empty input gives an
        /// empty list.
        /// </summary>
        private static IReadOnlyList<ContiguousGroupAccumulator> GroupContiguousParagraphs(this IEnumerable<int> paragraphs)
        {
            return paragraphs.OrderBy(paragraph => paragraph).Aggregate(
                new List<ContiguousGroupAccumulator>(), (accumulator, next) =>
                {
                    // A repeated value is not one past the end, so duplicates such as 3,3 open a
                    // second run (3,1).
                    if (accumulator.Any() && next == (accumulator.Last().First + accumulator.Last().Count))
                    {
                        accumulator.Last().Count += 1;
                    }
                    else
                    {
                        accumulator.Add(new ContiguousGroupAccumulator()
                        {
                            First = next,
                            Count = 1
                        });
                    }

                    return accumulator;
                }
            );
        }

        /// <summary>
        /// Mutable run of consecutive paragraph indices, starting at First and spanning Count
        /// entries.
        /// </summary>
        private sealed class ContiguousGroupAccumulator
        {
            internal int First { get; set; }
            internal int Count { get; set; }

            /// <summary>
            /// Two runs are equal when both start and length match.
            /// </summary>
            public override bool Equals(object obj)
            {
                var accumulator = obj as ContiguousGroupAccumulator;

                return accumulator != null && First == accumulator.First && Count == accumulator.Count;
            }

            /// <summary>
            /// Combines start and length; because Count grows while runs are built, a run's hash is
            /// only stable once grouping has finished.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return -269139299
                        * (-1521134295 + First.GetHashCode())
                        * (-1521134295 + Count.GetHashCode());
                }
            }
        }
    }
}
