/*
 * Builds a folder name from the key symbol and language symbol, and appends the trimmed issue tag
 * when it is non-zero. Example: symbol "w", language "E" and issue 0 give "w_E".
 */
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Services.Extensions
{
	public static class MediaKeyEx
	{
		public static string GetDestinationFolder(this MediaKey mediaKey, IMepsUnit mepsUnit)
		{
			var language = mepsUnit.GetLanguage(mediaKey.MepsLanguage);

			return mediaKey.IssueTagNumber == 0
				? $"{mediaKey.KeySymbol}_{language.Symbol}"
				: $"{mediaKey.KeySymbol}_{language.Symbol}_{mediaKey.IssueTagNumber.ToString().TrimSuperfluousZeros()}";
		}
	}
}
