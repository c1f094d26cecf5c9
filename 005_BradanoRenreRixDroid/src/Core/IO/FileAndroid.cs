/*
 * Wraps one file path with async file operations, each running on a thread-pool task through
 * Task.Run and mostly using Java.IO.File calls. Name and Path come from the constructor path and
 * change only when RenameAsync succeeds, so Equals, GetHashCode and ToString follow the renamed
 * path. The length and timestamp queries turn Java's zero results into FileNotFoundException when
 * the file is missing. GenerateUniqueFilename is a static helper that picks an unused sibling
 * path.
 */
using Java.Nio.Channels;
using System;
using System.IO;
using System.Threading.Tasks;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.Core;

namespace Bradano.RenreRix.Droid.Core.IO
{
    internal sealed class FileAndroid :
        IFile
    {
        public FileAndroid(string path)
        {
            Name = System.IO.Path.GetFileName(path);
            Path = path;
        }

        public string Name { get; private set; }

        public string Path { get; private set; }

        public Task CopyAsync(IFile destinationFile)
        {
            Validation.Requires.NotNull(destinationFile, nameof(destinationFile));

            return Task.Run(
                () =>
                    {
                        // The transfer copies the whole source from position 0. The output stream
                        // creates or truncates the destination, and both channels are disposed by
                        // the using blocks.
                        using (FileChannel source = new Java.IO.FileInputStream(new Java.IO.File(Path)).Channel)
                        using (FileChannel destination = new Java.IO.FileOutputStream(new Java.IO.File(destinationFile.Path)).Channel)
                        {
                            destination.TransferFrom(source, 0, source.Size());
                        }
                    });
        }

        public Task DeleteAsync()
        {
            // The boolean from Delete is discarded, so a failed or missing delete still completes
            // the task successfully.
            return Task.Run(() => new Java.IO.File(Path).Delete());
        }

        public Task<bool> GetExistsAsync()
        {
            return Task.Run(
                () =>
                    {
                        var file = new Java.IO.File(Path);
                        // IsFile makes a directory at this path count as not existing.
                        return file.Exists() && file.IsFile;
                    });
        }

        public Task<DateTimeOffset> GetLastModifiedAsync()
        {
            return Task.Run(
                () =>
                    {
                        var lastModified = new Java.IO.File(Path).LastModified();
                        // Java's LastModified returns 0 when the file is missing or unreadable, so
                        // 0 is reported as not found.
                        if (lastModified == 0)
                        {
                            throw new FileNotFoundException("GetLastModifiedAsync", Path);
                        }

                        return DateTimeOffset.FromUnixTimeMilliseconds(lastModified);
                    });
        }

        public Task<long> GetLengthAsync()
        {
            return Task.Run(
                () =>
                    {
                        var file = new Java.IO.File(Path);
                        var len = file.Length();
                        // Length() is also 0 for an empty file, so Exists is checked only in that
                        // case to tell an empty file from a missing one.
                        if (len == 0 && !file.Exists())
                        {
                            throw new FileNotFoundException("GetLengthAsync", Path);
                        }

                        return len;
                    });
        }

        public Task<Stream> OpenAsync(Bradano.RenreRix.Core.IO.FileAccess fileAccess)
        {
            // ReadAndWrite opens the existing file for read-write without creating it, and any
            // other access value opens it read-only. In both cases a missing file throws inside
            // the task.
            return Task.Run<Stream>(() => fileAccess == Bradano.RenreRix.Core.IO.FileAccess.ReadAndWrite
                ? System.IO.File.Open(
                    Path,
                    FileMode.Open,
                    System.IO.FileAccess.ReadWrite)
                : System.IO.File.OpenRead(Path));
        }

        public Task RenameAsync(string newName, CollisionOption collisionOption = CollisionOption.FailIfExists)
        {
            Validation.Requires.NotNullOrEmpty(newName, nameof(newName));
            // The comparison is on the bare file name and is case-sensitive, so a change of case
            // alone passes.
            Validation.Requires.Argument(newName != System.IO.Path.GetFileName(Path), nameof(newName), "New name and existing name must not be the same");

            return Task.Run(
                () =>
                    {
                        bool fileExistsWithNameInDirectory = false;

                        var newFile = new Java.IO.File(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), newName));
                        var existingFile = new Java.IO.File(Path);

                        // When the target name is taken, FailIfExists throws. RenameExisting
                        // deletes whatever is at the target so the rename can take that name. Any
                        // other option throws ArgumentOutOfRangeException.
                        if (new Java.IO.File(newFile.Path).Exists())
                        {
                            fileExistsWithNameInDirectory = false;

                            switch (collisionOption)
                            {
                                case CollisionOption.FailIfExists:
                                    throw new IOException($"{newFile} already exists.");
                                case CollisionOption.RenameExisting:
                                    newFile.Delete();
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException(nameof(collisionOption));
                            }
                        }

                        // RenameTo returns false instead of throwing, so its result alone decides
                        // whether Path and Name move to the new file or an IOException is raised.
                        if (existingFile.RenameTo(newFile))
                        {
                            fileExistsWithNameInDirectory = true;
                        }

                        if (fileExistsWithNameInDirectory)
                        {
                            Path = newFile.Path;
                            Name = System.IO.Path.GetFileName(newFile.Path);
                        }
                        else
                        {
                            throw new IOException(nameof(RenameAsync));
                        }
                    });
        }

        public override bool Equals(object obj)
        {
            var other = obj as IFile;
            // Equality is by exact path string against any IFile, so two different spellings of
            // the same file compare unequal.
            return other != null && other.Path == Path;
        }

        public override int GetHashCode()
        {
            return Path.GetHashCode();
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Tries name_1, name_2 and so on in the same folder until nothing exists at the path.
        /// </summary>
        internal static string GenerateUniqueFilename(string path)
        {
            var folder = System.IO.Path.GetDirectoryName(path);
            var baseName = System.IO.Path.GetFileNameWithoutExtension(path);
            var extension = System.IO.Path.GetExtension(path);
            var counter = 1;
            string filename;

            // Numbering starts at _1, and the original path itself is never checked. Example: for
            // /x/a.txt, when a_1.txt exists, the result is /x/a_2.txt.
            do
            {
                filename = System.IO.Path.Combine(folder, $"{baseName}_{counter}{extension}");
                counter++;
            }
            while (new Java.IO.File(filename).Exists());

            return filename;
        }
    }
}
