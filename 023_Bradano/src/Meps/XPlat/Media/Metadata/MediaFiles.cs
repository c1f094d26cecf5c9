using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TagLib;
using File = TagLib.File;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// Entry point for parsing the metadata of media files
    /// </summary>
    public static class MediaFiles
    {
        /// <summary>
        /// AsyncLocal scopes a substitute implementation to the current async flow, so parallel
        /// tests do not see each other's instance.
        /// </summary>
        private static readonly AsyncLocal<IMediaFiles> LocalTestInstance = new AsyncLocal<IMediaFiles>();

        public static IMediaFiles TestInstance
        {
            get => LocalTestInstance.Value;
            set => LocalTestInstance.Value = value;
        }

        /// <summary>
        /// Asynchronously parse a media file's generic metadata
        /// </summary>
        /// <param name="fileStream">The file to parse metadata from</param>
        /// <returns>The task with metadata if successfully parsed, else null</returns>
        public static Task<IMediaFileMetadata> GetGenericFileMetadataAsync(Stream fileStream, string filename)
        {
            // When a test instance is set, it receives the call, and no native parsing or file
            // abstraction is created.
            var testInstance = TestInstance;
            if (testInstance is {})
            {
                return testInstance.GetGenericFileMetadataAsync(fileStream, filename);
            }

            // The constructor validates the stream and name on the calling thread, so bad
            // arguments throw synchronously rather than inside the task.
            var fileAbstraction = new NativeFileAbstraction(fileStream, filename);

            // Parsing runs on the thread pool because TagLib reads the stream synchronously.
            return Task.Run<IMediaFileMetadata>(
                () => MediaFileMetadata.FromFileAbstraction(fileAbstraction));
        }

        /// <summary>
        /// Asynchronously parse a video file's metadata
        /// </summary>
        /// <param name="fileStream">The file to parse metadata from</param>
        /// <returns>The task with metadata if successfully parsed, else null</returns>
        public static Task<IVideoFileMetadata> GetVideoFileMetadataAsync(Stream fileStream, string filename)
        {
            var testInstance = TestInstance;
            if (testInstance is {})
            {
                return testInstance.GetVideoFileMetadataAsync(fileStream, filename);
            }

            var fileAbstraction = new NativeFileAbstraction(fileStream, filename);

            return Task.Run<IVideoFileMetadata>(
                () => VideoFileMetadata.FromFileAbstraction(fileAbstraction));
        }

        /// <summary>
        /// Asynchronously parse an audio file's metadata
        /// </summary>
        /// <param name="fileStream">The file to parse metadata from</param>
        /// <returns>The task with metadata if successfully parsed, else null</returns>
        public static Task<IAudioFileMetadata> GetAudioFileMetadataAsync(Stream fileStream, string filename)
        {
            var testInstance = TestInstance;
            if (testInstance is {})
            {
                return testInstance.GetAudioFileMetadataAsync(fileStream, filename);
            }
            
            var fileAbstraction = new NativeFileAbstraction(fileStream, filename);

            return Task.Run<IAudioFileMetadata>(
                () => AudioFileMetadata.FromFileAbstraction(fileAbstraction));
        }
    }
}
