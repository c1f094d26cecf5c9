using System;

namespace Bradano.Meps.XPlat.Media.Utilities
{
    /// <summary>
    /// The exception that is thrown when an unsupported codec is used for creation, encoding or decoding.
    /// </summary>
    public class CodecUnsupportedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CodecUnsupportedException"/> class.
        /// </summary>
        /// <param name="codecName">The name of the unsupported codec.</param>
        public CodecUnsupportedException(string codecName = "Codec") :
            base($"{codecName} is unsupported on the platform.")
        {
        }
        
        /// <inheritdoc cref="CodecUnsupportedException(string)" />
        public CodecUnsupportedException(ImageCodec codec) :
            base($"{codec.ToString().ToUpper()} is unsupported on the platform.")
        {
        }
    }

    /// <summary>
    /// The exception that is thrown when a supported codec cannot be found for creation, encoding or decoding.
    /// </summary>
    public class CodecNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CodecNotFoundException"/> class.
        /// </summary>
        public CodecNotFoundException(ImageCodec codec) :
            base($"{codec.ToString().ToUpper()} codec was not found on the platform.")
        {
        }
        
        /// <inheritdoc cref="CodecNotFoundException(ImageCodec)"/>
        public CodecNotFoundException() :
            base("Codec was not found on the platform.")
        {
        }
    }
}
