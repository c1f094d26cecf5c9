/*
 * Wraps FilenameInfo construction: a name that fails to parse returns false with a null result,
 * while a null or empty name throws ArgumentException instead.
 */
using System;

namespace Bradano.Meps.FilenameParsing
{
    public static class FilenameParser
    {
        public static bool TryParse(string filename, out FilenameInfo filenameInfo)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException(nameof(filename));
            }

            try
            {
                var localFilenameInfo = new FilenameInfo(filename);
                filenameInfo = localFilenameInfo;
                return true;
            }
            catch (ArgumentException)
            {
                filenameInfo = null;
                return false;
            }
        }
    }
}
