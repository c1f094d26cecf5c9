/*
 * Opens a TagLib file from an abstraction and returns it in read mode, or null when TagLib flags
 * it as possibly corrupt or rejects it as corrupt or unsupported. A PNG-header failure gets one
 * retry, parsed as JPEG.
 */
using System;
using System.Linq;
using TagLib;

namespace Bradano.Meps.XPlat.Media.Metadata
{

    internal static class FileAbstractionEx
    {
        internal static TagLib.File ToValidatedTagLibFile(this TagLib.File.IFileAbstraction file)
        {
            try
            {
                var result = TagLib.File.Create(file);

                if (result.PossiblyCorrupt)
                {
                    return null;
                }

                result.Mode = TagLib.File.AccessMode.Read;

                return result;
            }
            catch (TagLib.CorruptFileException ex) when (ex.Message.ToLower().Contains("png header"))
            {
                // TagLibSharp can report some images as having a corrupt PNG header (a known issue with HEIF images,
                // https://github.com/mono/taglib-sharp/issues/211), so retry reading them as JPEG.
                file.ReadStream.Seek(0, System.IO.SeekOrigin.Begin);

                TagLib.File result;
                try
                {
                    result = TagLib.File.Create(file, "image/jpeg", ReadStyle.None);
                }
                catch (Exception retryEx) when (retryEx is TagLib.CorruptFileException || retryEx is TagLib.UnsupportedFormatException)
                {
                    return null;
                }

                if (result.PossiblyCorrupt)
                {
                    return null;
                }

                result.Mode = TagLib.File.AccessMode.Read;

                return result;
            }
            catch (Exception ex) when (ex is TagLib.CorruptFileException || ex is TagLib.UnsupportedFormatException)
            {
                return null;
            }
        }
    }
}
