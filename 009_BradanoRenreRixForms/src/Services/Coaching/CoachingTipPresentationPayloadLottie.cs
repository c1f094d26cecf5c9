/*
 * Immutable title, message and path used to build a modal coaching page. Only path is validated:
 * it must not be null, empty or whitespace, while title and message may be anything.
 */
using Validation;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public class CoachingTipPresentationPayloadLottie
    {
        public CoachingTipPresentationPayloadLottie(
            string title,
            string message,
            string path
        )
        {
            path.RequiresNotNullOrWhiteSpace(nameof(path));

            Title = title;
            Message = message;
            Path = path;
        }

        public string Title { get; }

        public string Message { get; }

        public string Path { get; }
    }
}
