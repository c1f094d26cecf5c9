/*
 * Describes one timed marker in a media file, with optional transitions, paragraph or verse links,
 * a label and a caption, and supports equality comparison.
 */
using System;

namespace Bradano.Meps.PubMedia.Metadata
{
	public interface IMarker : IEquatable<IMarker>
	{
		TimeSpan StartTime { get; }

		TimeSpan Duration { get; }

		TimeSpan? BeginTransitionDuration { get; }

		TimeSpan? EndTransitionDuration { get; }

		int? MepsParagraphId { get; }

		int? VerseNumber { get; }

		string Label { get; }

		string Caption { get; }
	}
}
