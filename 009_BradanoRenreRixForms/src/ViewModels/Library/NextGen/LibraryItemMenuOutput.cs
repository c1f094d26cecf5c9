/*
 * Holds the result of a library item menu: which option was chosen, plus an optional payload. The
 * payload is stored untyped and read back by asking for a type. A dismissal is shown by the shared
 * Dismissed instance, which never has a payload.
 */
using System.Diagnostics.CodeAnalysis;
using Validation;

namespace Bradano.RenreRix.Forms.ViewModels.Library.NextGen
{
    public sealed class LibraryItemMenuOutput
    {
        public enum Type
        {
            Dismissed,
            LanguageSelected,
            ResolutionSelected,
            ImportFileSelected,
            AddToPlaylistSelected,
            DeleteSelected
        }

        /// <summary>
        /// This single instance is shared by every caller that reports a dismissed or cancelled
        /// menu.
        /// </summary>
        public static readonly LibraryItemMenuOutput Dismissed = new LibraryItemMenuOutput(Type.Dismissed);

        private object? _payload;

        private LibraryItemMenuOutput(Type outputType)
        {
            OutputType = outputType;
        }

        /// <summary>
        /// Creating an instance with a payload requires that payload to be non-null and the output
        /// type not to be Dismissed. Otherwise the Requires checks throw.
        /// </summary>
        private LibraryItemMenuOutput(Type outputType, object payload)
        {
            Requires.NotNull(payload, nameof(payload));
            Requires.Argument(outputType != Type.Dismissed, nameof(outputType), $"{nameof(Type.Dismissed)} means the menu was dismissed or cancelled. There cannot be a payload");

            OutputType = outputType;
            _payload = payload;
        }

        public Type OutputType { get; }

        public static LibraryItemMenuOutput CreateOption(Type optionType)
        {
            return new LibraryItemMenuOutput(optionType);
        }

        public static LibraryItemMenuOutput CreateOption<TPayload>(Type optionType, TPayload payload)
        {
            // The null-forgiving operator only quiets the compiler. A null payload still reaches
            // Requires.NotNull in the constructor and throws there.
            return new LibraryItemMenuOutput(optionType, payload!);
        }

        /// <summary>
        /// If no payload is stored, or the stored one is of another type, this returns default. For
        /// example, a stored int read as string gives null.
        /// </summary>
        public TPayload GetPayload<TPayload>()
        {
            if (_payload is TPayload payload)
            {
                return payload;
            }

            return default!;
        }

        /// <summary>
        /// Unlike the constructor, this sets the payload without any null or Dismissed check.
        /// </summary>
        public void SetPayload<TPayload>(TPayload payload)
        {
            _payload = payload;
        }
    }
}
