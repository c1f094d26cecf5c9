// Stand-in for Java.IO (Mono.Android): File over System.IO, file streams and IO exceptions.
using System;
using System.IO;
using System.Linq;
using Java.Nio.Channels;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message = null) : base(message)
        {
        }
    }

    /// <summary>java.io.File: a path; every call asks the file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path);

        public bool IsFile => System.IO.File.Exists(Path);

        public bool IsDirectory => Directory.Exists(Path);

        /// <summary>
        /// Works on the absolute path, so a bare name still has a parent, where Java gives null.
        /// </summary>
        public File ParentFile => System.IO.Path.GetDirectoryName(AbsolutePath) is string parent ? new File(parent) : null;

        /// <summary>Free bytes on the volume holding the path, 0 when there is none.</summary>
        public long FreeSpace
        {
            get
            {
                try
                {
                    // Counts the space the user may use, as Java's getUsableSpace does; Java's
                    // getFreeSpace counts all unallocated bytes.
                    return new DriveInfo(AbsolutePath).AvailableFreeSpace;
                }
                catch (System.Exception)
                {
                    return 0;
                }
            }
        }

        public bool Exists() => IsFile || IsDirectory;

        public bool CanWrite() => Exists() && (IsDirectory || !new FileInfo(Path).IsReadOnly);

        public long Length() => IsFile ? new FileInfo(Path).Length : 0;

        public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(Path)).ToUnixTimeMilliseconds() : 0;

        public bool Mkdir()
        {
            if (Exists() || ParentFile?.IsDirectory != true)
            {
                return false;
            }

            Directory.CreateDirectory(Path);
            return true;
        }

        public bool Mkdirs()
        {
            if (Exists())
            {
                return false;
            }

            // Throws when the folder cannot be made, unlike Java, which returns false.
            Directory.CreateDirectory(Path);
            return true;
        }

        public bool CreateNewFile()
        {
            try
            {
                using (new FileStream(Path, FileMode.CreateNew))
                {
                }

                return true;
            }
            catch (System.IO.IOException) when (Exists())
            {
                return false;
            }
            catch (System.Exception ex)
            {
                throw new IOException(ex.Message, ex);
            }
        }

        /// <summary>Deletes a file or an empty folder.</summary>
        public bool Delete()
        {
            try
            {
                if (IsFile)
                {
                    System.IO.File.Delete(Path);
                    return true;
                }

                if (IsDirectory && !Directory.EnumerateFileSystemEntries(Path).Any())
                {
                    Directory.Delete(Path);
                    return true;
                }
            }
            catch (System.Exception)
            {
            }

            return false;
        }

        public bool RenameTo(File dest)
        {
            try
            {
                if (IsFile)
                {
                    // Fails when dest exists, unlike java.io.File on Android, where a rename
                    // replaces an existing file.
                    System.IO.File.Move(Path, dest.Path);
                }
                else
                {
                    Directory.Move(Path, dest.Path);
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>Children of a folder, null when the path is no folder.</summary>
        public File[] ListFiles() =>
            IsDirectory ? Directory.EnumerateFileSystemEntries(Path).Select(p => new File(p)).ToArray() : null;

        public override string ToString() => Path;
    }

    public class FileInputStream : Java.Lang.Object
    {
        public FileInputStream(File file)
        {
            if (!file.IsFile)
            {
                throw new FileNotFoundException(file.Path);
            }

            Channel = new FileChannel(new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        public FileChannel Channel { get; }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        public FileOutputStream(File file)
        {
            // Open failures throw .NET exceptions here, not the FileNotFoundException Java throws.
            Channel = new FileChannel(new FileStream(file.Path, FileMode.Create, FileAccess.Write));
        }

        public FileChannel Channel { get; }
    }
}
