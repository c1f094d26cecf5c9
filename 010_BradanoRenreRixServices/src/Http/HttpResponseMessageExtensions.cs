using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Splat;
using Validation;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core.Primitives;

namespace Bradano.RenreRix.Services.Http
{
    /// <summary>
    /// Extension methods for working with http response messages.
    /// </summary>
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Gets response content and decompresses it if it's gzip also. Not SUPERDRY because the HttpClient decompresses GZip content along with the headers
        /// when making GZip requests.
        /// </summary>
        /// <param name="responseMessage">The response message.</param>
        /// <returns></returns>
        public static async Task<byte[]> GetAndExtractStaticGZipFileAsync(this HttpResponseMessage responseMessage)
        {
            Requires.NotNull(responseMessage, nameof(responseMessage));

            responseMessage.EnsureSuccessStatusCode();

            // A gzip content-encoding header usually means the client or server already handles
            // decompression, so only a warning is logged and the body is still unpacked here.
            if (responseMessage.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                LogHost.Default.Warn(@"Server response content headers show gzip. Consider using autodecompress built into HttpClient. 
                    This helper method is for gzipped files that are served by a static file server");
            }

            // The whole body is buffered in memory. A body that is not gzip makes GZipStream
            // throw.
            var byteArray = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            using (var compressedStream = new MemoryStream(byteArray))
            {
                using (var stream = new MemoryStream())
                {
                    // The gzip stream must be disposed before ToArray so that all decompressed
                    // bytes have been flushed into the output stream.
                    using (var gZipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        gZipStream.CopyTo(stream);
                    }

                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Saves to file async.
        /// </summary>
        /// <param name="responseMessage">The response message.</param>
        /// <param name="destinationFile">The destination file.</param>
        /// <param name="validatingSignature">The validating signature.</param>
        /// <param name="autoDecompress">if set to <c>true</c> [auto decompress].</param>
        /// <returns></returns>
        /// <exception cref="System.IO.InvalidDataException">The hashed content of the download does not match the expected signature</exception>
        public static async Task SaveToFileAsync(this HttpResponseMessage responseMessage, IFile destinationFile, string validatingSignature = null, bool autoDecompress = true)
        {
            Requires.NotNull(responseMessage, nameof(responseMessage));
            Requires.NotNull(destinationFile, nameof(destinationFile));

            // generic path. e.g. appName[...].jwpub.gz --> appName[...].jwpub
            if (autoDecompress && destinationFile.Name.EndsWith("gz", System.StringComparison.Ordinal))
            {
                 await destinationFile.RenameAsync(destinationFile.Name.Remove(destinationFile.Name.Length - 3), CollisionOption.ReplaceExisting).ConfigureAwait(false);
            }

            using (var fileStream = await destinationFile.OpenAsync(Bradano.RenreRix.Core.IO.FileAccess.ReadAndWrite).ConfigureAwait(false))
            {
                // Disposes the response message, so the caller cannot reuse it after this call.
                using (var response = responseMessage)
                {
                    response.EnsureSuccessStatusCode();
                    var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                    if (validatingSignature != null)
                    {
                        // Reading the whole body for hashing requires a seekable stream with a
                        // known Length, and the position is reset afterwards so the copy starts
                        // from the beginning.
                        var array = new byte[stream.Length];
                        stream.Read(array, 0, (int)stream.Length);
                        stream.Position = 0;

                        // The hex text is compared ordinally and with case sensitivity, so the
                        // signature must use the same letter case as ToHex produces.
                        if (!array.GetHash(SHA256.Create()).ToHex().Equals(validatingSignature))
                        {
                            throw new InvalidDataException("The hashed content of the download does not match the expected signature");
                        }
                    }

                    var wasDecompressed = false;

                    if (autoDecompress)
                    {
                        var decompressBuffer = new byte[2];
                        // The first two bytes are peeked to detect the gzip magic number, then the
                        // position is rewound for the copy.
                        stream.Read(decompressBuffer, 0, 2);
                        stream.Position = 0;

                        // This is how we're supposed to decompress an http response if the http client does not get the gzip header on autodecompress. 
                        if (decompressBuffer.HasGZipHeader())
                        {
                            using (var gZipStream = new GZipStream(stream, CompressionMode.Decompress))
                            {
                                gZipStream.CopyTo(fileStream);
                                wasDecompressed = true;
                            }  
                        }   
                    }

                    // When the content was not decompressed above, it is copied into the file as it is.
                    if (!wasDecompressed)
                    {
                        stream.CopyTo(fileStream);
                    }
                }
            }
        }
    }
}
